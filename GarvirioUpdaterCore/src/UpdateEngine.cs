using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garvirio.Updater.Core;

/// <summary>
/// Fraction is null when progress cannot be measured.
/// </summary>
public sealed record UpdateStatus(string Message, double? Fraction = null, string? Detail = null);
public sealed record UpdateResult(int Updated, int Deleted, long Bytes);

/// <summary>
/// Brings a client folder to the published manifest: verifies, downloads by sha256, replaces,
/// deletes. Its own state (the verification record, downloads in flight) lives in _updater/.
/// </summary>
public sealed class UpdateEngine : IDisposable
{
    private readonly Uri _base;
    private readonly IProgress<UpdateStatus> _progress;
    private readonly HttpClient _http = Downloader.CreateClient();

    /// <summary>What the last verification found of a file, so an unchanged file is not hashed again.</summary>
    private sealed record Verified(long Size, DateTime Time, string Sha256);

    public UpdateEngine(string clientDir, Uri baseUri, IProgress<UpdateStatus> progress)
    {
        ClientDir = clientDir;
        _base = baseUri;
        _progress = progress;
    }

    public string ClientDir { get; }

    /// <summary>Patterns such as system_en/*.ini, matched case-insensitively with * and ? as wildcards.</summary>
    public HashSet<string> Ignore { get; } = new();

    public bool IsClientInstalled => File.Exists(InClient("system_en/l2.exe"));

    private string StateDir => Path.Combine(ClientDir, "_updater");
    private string RecordFile => Path.Combine(StateDir, "verified.json");

    public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        _progress.Report(new UpdateStatus(Loc.Get("checking")));
        return Manifest.Parse(await _http.GetStringAsync(new Uri(_base, "manifest.json"), ct));
    }

    public async Task<UpdateResult> UpdateAsync(Manifest m, CancellationToken ct, bool fullCheck)
    {
        // Verify. The normal check trusts the record for a file whose size and time are
        // unchanged; the full check hashes every file, which repairs a file damaged in place.
        var old = LoadRecord();
        var record = new Dictionary<string, Verified>();
        var files = m.Files.Where(f => !IsIgnored(f.Path)).ToList();
        var wanted = new List<ManifestFile>();
        for (var i = 0; i < files.Count; i++)
        {
            _progress.Report(new UpdateStatus(Loc.Get("verifying"), (double)i / files.Count));
            var f = files[i];
            var info = new FileInfo(InClient(f.Path));
            if (!info.Exists || info.Length != f.Size) { wanted.Add(f); continue; }
            var v = !fullCheck && old.TryGetValue(f.Path, out var r) && r.Size == info.Length && r.Time == info.LastWriteTimeUtc
                ? r
                : new Verified(info.Length, info.LastWriteTimeUtc, await HashAsync(info.FullName, ct));
            record[f.Path] = v;
            if (v.Sha256 != f.Sha256) wanted.Add(f);
        }

        // Space.
        var total = wanted.Sum(f => f.Size);
        Directory.CreateDirectory(StateDir);
        EnsureSpace(total);

        // Download each object, then move it over its target.
        var meter = new SpeedMeter();
        long done = 0;
        for (var i = 0; i < wanted.Count; i++)
        {
            var f = wanted[i];
            var message = Loc.Get("downloading", i + 1, wanted.Count);
            var tmp = Path.Combine(StateDir, f.Sha256 + ".tmp");
            await DownloadAsync(Manifest.ObjectPath(f.Sha256), f.Path, tmp, f.Sha256, n =>
            {
                meter.Add(done + n);
                _progress.Report(new UpdateStatus(message, (double)(done + n) / Math.Max(1, total), f.Path + meter.Describe(total - done - n)));
            }, ct);
            done += f.Size;
            var target = InClient(f.Path);
            Replace(f.Path, () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(tmp, target, overwrite: true);
            });
            record[f.Path] = new Verified(f.Size, File.GetLastWriteTimeUtc(target), f.Sha256);
        }

        // Deleted paths.
        var deleted = 0;
        foreach (var d in m.Deleted.Where(d => !IsIgnored(d) && File.Exists(InClient(d))))
        {
            Replace(d, () => File.Delete(InClient(d)));
            deleted++;
        }

        // Record what was verified and written.
        File.WriteAllText(RecordFile, JsonSerializer.Serialize(record, Manifest.Json));
        _progress.Report(new UpdateStatus(Loc.Get("ready"), 1));
        return new UpdateResult(wanted.Count, deleted, total);
    }

    public async Task<UpdateResult> InstallFullAsync(Manifest m, CancellationToken ct)
    {
        var full = m.Full ?? throw new InvalidOperationException(Loc.Get("err_nofull"));
        Directory.CreateDirectory(StateDir);
        EnsureSpace(full.Size + full.InstalledSize);
        var zip = Path.Combine(StateDir, "full.zip");
        var meter = new SpeedMeter();
        var message = Loc.Get("dl_full");
        await DownloadAsync(full.Url, full.Url, zip, full.Sha256, n =>
        {
            meter.Add(n);
            _progress.Report(new UpdateStatus(message, (double)n / Math.Max(1, full.Size), meter.Describe(full.Size - n)));
        }, ct, Loc.Get("verify_dl"));

        _progress.Report(new UpdateStatus(Loc.Get("installing")));
        int extracted;
        using (var archive = ZipFile.OpenRead(zip))
        {
            extracted = archive.Entries.Count(e => e.Name != "");
            archive.ExtractToDirectory(ClientDir, overwriteFiles: true);
        }
        File.Delete(zip);

        // A full build older than the manifest is brought up to it.
        var r = await UpdateAsync(m, ct, false);
        return new UpdateResult(extracted + r.Updated, r.Deleted, full.Size + r.Bytes);
    }

    /// <summary>
    /// Puts a newer updater in place of exe, keeping the old one as exe.old; the caller relaunches.
    /// </summary>
    public async Task<bool> SelfUpdateAsync(Manifest m, string exe, Version current, CancellationToken ct)
    {
        if (m.Updater is not { } u || Version.Parse(u.Version) <= current) return false;
        _progress.Report(new UpdateStatus(Loc.Get("self_update", u.Version)));
        var tmp = exe + ".new";
        await DownloadAsync(Manifest.ObjectPath(u.Sha256), Path.GetFileName(exe), tmp, u.Sha256, _ => { }, ct);
        // The new file keeps the old one's mode, so that it can still be started.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, File.GetUnixFileMode(exe));
        File.Move(exe, exe + ".old", overwrite: true);
        File.Move(tmp, exe);
        return true;
    }

    /// <summary>A running file cannot be deleted on Windows, so the old updater goes on the next start.</summary>
    public static void CleanupOldUpdater(string? exe)
    {
        try
        {
            if (exe is not null) File.Delete(exe + ".old");
        }
        catch { /* left for the next start */ }
    }

    /// <summary>Steps of 1024 in the invariant culture: 512 B, 1.5 KB, 12.0 MB, 2.8 GB.</summary>
    public static string Fmt(long bytes)
    {
        if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes / 1024.0;
        var i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[i];
    }

    public void Dispose() => _http.Dispose();

    private string InClient(string path) => Path.Combine(ClientDir, path);

    private bool IsIgnored(string path) => Ignore.Any(p =>
        Regex.IsMatch(path, "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));

    private Dictionary<string, Verified> LoadRecord()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, Verified>>(File.ReadAllText(RecordFile), Manifest.Json) ?? new();
        }
        catch
        {
            // No record, or a broken one: every file is hashed.
            return new();
        }
    }

    private void EnsureSpace(long needed)
    {
        var free = new DriveInfo(Path.GetFullPath(ClientDir)).AvailableFreeSpace;
        if (needed > free) throw new IOException(Loc.Get("err_space", Fmt(needed), Fmt(free)));
    }

    /// <summary>Downloads an object into tmp and checks its sha256; any failure is err_dl for name.</summary>
    private async Task DownloadAsync(string relative, string name, string tmp, string sha256, Action<long> onBytes, CancellationToken ct, string? verifying = null)
    {
        try
        {
            await Downloader.DownloadAsync(_http, new Uri(_base, relative), tmp, onBytes, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new IOException(Loc.Get("err_dl", name, ex.Message), ex);
        }
        // A large download says that it is being checked, since hashing it takes a while.
        if (verifying is not null) _progress.Report(new UpdateStatus(verifying));
        if (await HashAsync(tmp, ct) != sha256)
        {
            File.Delete(tmp);
            throw new InvalidDataException(Loc.Get("err_dl", name, "sha256 incorrecto"));
        }
    }

    private static async Task<string> HashAsync(string file, CancellationToken ct)
    {
        await using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }

    /// <summary>A file in use gives err_locked, a refused write err_perm.</summary>
    private static void Replace(string path, Action act)
    {
        try
        {
            act();
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new UnauthorizedAccessException(Loc.Get("err_perm", path, ex.Message), ex);
        }
        catch (IOException ex)
        {
            throw new IOException(Loc.Get("err_locked", path, ex.Message), ex);
        }
    }
}
