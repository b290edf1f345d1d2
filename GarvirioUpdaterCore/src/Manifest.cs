using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvirio.Updater.Core;

/// <summary>
/// The manifest describes one published build of the client: the exact set of
/// files (path, size, sha256) plus paths to delete. Every path is checked
/// before the manifest is accepted.
/// </summary>
public sealed class Manifest
{
    public int Schema { get; set; } = 1;
    public int Version { get; set; }
    public string Published { get; set; } = "";
    public string? Notes { get; set; }
    public FullClient? Full { get; set; }
    public LauncherInfo? Launcher { get; set; }
    public UpdaterInfo? Updater { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
    public List<string> Deleted { get; set; } = new();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null members are left out
    /// when writing, and non-ASCII text such as notes is written unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Rejects the whole manifest on the first bad entry, so a caller never acts on a partly
    /// checked file list.
    /// </summary>
    public static Manifest Parse(string json)
    {
        var m = JsonSerializer.Deserialize<Manifest>(json, Json)
                ?? throw new InvalidDataException("manifest vacío");
        // Only schema 1 is understood. A manifest that omits the field keeps the default of 1 and
        // passes.
        if (m.Schema != 1) throw new InvalidDataException($"versión de manifiesto no soportada: {m.Schema}");
        foreach (var f in m.Files)
        {
            // Every listed path and deleted path goes through ClientPaths.Validate before any of
            // it is returned.
            ClientPaths.Validate(f.Path);
            if (!Sha.IsValid(f.Sha256)) throw new InvalidDataException("hash inválido para " + f.Path);
            // A negative size is refused, since sizes are later summed and compared against disk
            // space.
            if (f.Size < 0) throw new InvalidDataException("tamaño inválido para " + f.Path);
        }
        foreach (var d in m.Deleted) ClientPaths.Validate(d);
        if (m.Full is not null)
        {
            if (!Sha.IsValid(m.Full.Sha256)) throw new InvalidDataException("hash inválido del cliente completo");
            // The full-client URL is checked with the same path rule, since it is relative to the
            // base URL.
            ClientPaths.Validate(m.Full.Url);
        }
        if (m.Updater is not null && !Sha.IsValid(m.Updater.Sha256))
            throw new InvalidDataException("hash inválido del updater");
        return m;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Objects are sharded by the first two hex characters, so for example abcd… maps to
    /// files/ab/abcd…. This needs a hash of at least two characters, which IsValid guarantees.
    /// </summary>
    public static string ObjectPath(string sha256) => "files/" + sha256[..2] + "/" + sha256;
}

public sealed class FullClient
{
    public int Version { get; set; }          // client version this build corresponds to
    public string Url { get; set; } = "";     // relative to the update base url
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }            // download size (large, so 32-bit would truncate)
    public long InstalledSize { get; set; }   // bytes needed on disk to work, not just to download
}

public sealed class UpdaterInfo
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public static partial class Sha
{
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial System.Text.RegularExpressions.Regex HexRegex();
    /// <summary>
    /// Only 64 lowercase hex characters are accepted. Uppercase hex or a null value is rejected.
    /// </summary>
    public static bool IsValid(string s) => s is not null && HexRegex().IsMatch(s);
}
