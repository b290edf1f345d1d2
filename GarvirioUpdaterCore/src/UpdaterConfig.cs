using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvirio.Updater.Core;

/// <summary>
/// updater.json beside the updater: where the server is, whether the updater may replace itself,
/// and which client paths it leaves alone.
/// </summary>
public sealed class UpdaterConfig
{
    public string? BaseUrl { get; set; }
    public bool SelfUpdate { get; set; } = true;
    public List<string> Ignore { get; set; } = new();

    /// <summary>The updater's own folder, since it is copied into the game folder, unless --dir sets it.</summary>
    [JsonIgnore]
    public string ClientDir { get; set; } = "";

    /// <summary>A missing file gives the defaults.</summary>
    public static UpdaterConfig Load(string dir)
    {
        var p = Path.Combine(dir, "updater.json");
        var cfg = File.Exists(p) ? JsonSerializer.Deserialize<UpdaterConfig>(File.ReadAllText(p), Manifest.Json) ?? new() : new();
        cfg.ClientDir = dir;
        return cfg;
    }

    /// <summary>
    /// The base URL always ends in '/', so manifest.json and the objects resolve under it rather
    /// than beside its last segment.
    /// </summary>
    public Uri GetBaseUri()
    {
        if (string.IsNullOrWhiteSpace(BaseUrl)) throw new InvalidOperationException(Loc.Get("err_nourl"));
        return new Uri(BaseUrl.EndsWith('/') ? BaseUrl : BaseUrl + "/");
    }
}
