using System.IO;
using System.Net.Http;

namespace Garvirio.Updater.Core;

public static class Downloader
{
    /// <summary>
    /// No overall timeout: a full client takes long. Callers that want a limit pass a token.
    /// </summary>
    public static HttpClient CreateClient() => new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Streams url into file, reporting the bytes written so far. An HTTP error status throws
    /// HttpRequestException.
    /// </summary>
    public static async Task DownloadAsync(HttpClient http, Uri url, string file, Action<long> onBytes, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(file);
        var buffer = new byte[81920];
        long total = 0;
        int n;
        while ((n = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            total += n;
            onBytes(total);
        }
    }
}
