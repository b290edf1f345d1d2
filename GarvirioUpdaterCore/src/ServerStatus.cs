using System.Net.Sockets;

namespace Garvirio.Updater.Core;

public static class ServerStatus
{
    /// <summary>Online when a TCP connection opens within 3 s; refusal, time-out or any error is offline.</summary>
    public static async Task<bool> IsOnlineAsync(string host, int port)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, timeout.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
