using System.Net.Http;
using System.Text.Json;

namespace Garvirio.Updater.Core;

/// <summary>The launcher's news: {"items":[{"title":…,"summary":…,"image":…,"url":…}]}.</summary>
public sealed class NewsFeed
{
    public List<NewsItem> Items { get; set; } = new();

    public static async Task<NewsFeed> FetchAsync(HttpClient http, string url, CancellationToken ct) =>
        JsonSerializer.Deserialize<NewsFeed>(await http.GetStringAsync(url, ct), Manifest.Json) ?? new();
}

public sealed class NewsItem
{
    public string Title { get; set; } = "";
    public string? Summary { get; set; }
    /// <summary>An absolute URL, or null for a card that shows the logo.</summary>
    public string? Image { get; set; }
    public string? Url { get; set; }
}
