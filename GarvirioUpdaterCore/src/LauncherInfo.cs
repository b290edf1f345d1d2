namespace Garvirio.Updater.Core;

/// <summary>
/// The manifest's launcher object: what the window shows beside the update itself.
/// </summary>
public sealed class LauncherInfo
{
    public string? Chronicle { get; set; }
    public string? Rates { get; set; }
    public string? NewsUrl { get; set; }
    public string? CommunityUrl { get; set; }
    public string? StatusHost { get; set; }
    public int StatusPort { get; set; }

    /// <summary>Only absolute http and https URLs are opened, never a file or another scheme.</summary>
    public static bool IsWebUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
}
