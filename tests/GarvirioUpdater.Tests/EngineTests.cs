using Garvirio.Updater.Core;

namespace Garvirio.Updater.Tests;

public class EngineTests
{
    [Fact]
    public async Task SelfUpdate_ReplacesTheFileKeepingItsModeAndCleansUpLater()
    {
        using var site = new Site();
        site.Put("updater.bin", "new updater");
        site.Put("manifest.base.json", "{\"version\":7,\"updater\":{\"version\":\"1.0.1\"}}");
        var m = site.Publish();
        var exe = site.InGame("L2GarvirioUpdater");
        File.WriteAllText(exe, "old updater");
        // 0b111_101_000 is rwxr-x--- (octal 750). It must survive the replacement.
        File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_000);
        using var engine = site.Engine();

        // An equal version is not newer, so nothing is downloaded.
        Assert.False(await engine.SelfUpdateAsync(m, exe, new Version(1, 0, 1), default));
        Assert.True(await engine.SelfUpdateAsync(m, exe, new Version(1, 0, 0), default));
        Assert.Equal("new updater", File.ReadAllText(exe));
        Assert.Equal((UnixFileMode)0b111_101_000, File.GetUnixFileMode(exe));
        Assert.Equal("old updater", File.ReadAllText(exe + ".old"));
        UpdateEngine.CleanupOldUpdater(exe);
        Assert.False(File.Exists(exe + ".old"));
        Assert.False(Options.From(["--no-self-update"]).SelfUpdate);
    }

    [Fact]
    public async Task Ignore_PatternsLeaveFilesAndDeletionsAlone()
    {
        using var site = new Site();
        await site.Install();
        File.WriteAllText(site.InGame("system_en/l2.ini"), "mine");
        File.WriteAllText(site.InGame("data/x.log"), "log");
        var m = site.Publish();
        m.Deleted.Add("data/x.log");
        using var engine = site.Engine();
        // The patterns match case-insensitively, and ? stands for exactly one character, as in
        // x.log.
        engine.Ignore.UnionWith(["SYSTEM_EN/*.INI", "data/?.log"]);

        // Even the full check neither fetches nor deletes ignored paths, so every count is zero.
        Assert.Equal(new UpdateResult(0, 0, 0), await engine.UpdateAsync(m, default, true));
        Assert.Equal("mine", File.ReadAllText(site.InGame("system_en/l2.ini")));
        Assert.True(File.Exists(site.InGame("data/x.log")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Download_WrongHashOrMissingObjectIsErrDl(bool corrupt)
    {
        using var site = new Site();
        await site.Install();
        File.Delete(site.InGame("data/a.txt"));
        var m = site.Publish();
        var obj = Path.Combine(site.Root, Manifest.ObjectPath(m.Files.Single(f => f.Path == "data/a.txt").Sha256));
        // A wrong hash gives InvalidDataException, a missing object an HTTP error wrapped as
        // IOException. Both carry err_dl, hence ThrowsAnyAsync.
        if (corrupt) File.WriteAllText(obj, "wrong");
        else File.Delete(obj);
        using var engine = site.Engine();

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => engine.UpdateAsync(m, default, false));
        Assert.StartsWith("Could not download data/a.txt: ", ex.Message);
        // A failed download is never moved onto its target.
        Assert.False(File.Exists(site.InGame("data/a.txt")));
    }

    [Fact]
    public async Task Errors_NoSpaceLockedTargetAndNoFullClient()
    {
        using var site = new Site();
        await site.Install();
        var m = site.Publish();
        using var engine = site.Engine();

        var noFull = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.InstallFullAsync(new Manifest(), default));
        Assert.Equal(Loc.Get("err_nofull"), noFull.Message);

        File.Delete(site.InGame("data/a.txt"));
        // A directory at the target path makes the move fail with an IOException.
        Directory.CreateDirectory(site.InGame("data/a.txt/in-use"));
        var locked = await Assert.ThrowsAsync<IOException>(() => engine.UpdateAsync(m, default, false));
        Assert.StartsWith("Could not replace data/a.txt.", locked.Message);

        // This size exceeds any disk. The space check runs before any download, so this made-up
        // hash is never requested.
        m.Files.Add(new ManifestFile { Path = "huge.pak", Sha256 = new string('a', 64), Size = long.MaxValue / 2 });
        var space = await Assert.ThrowsAsync<IOException>(() => engine.UpdateAsync(m, default, false));
        Assert.StartsWith("Not enough disk space: 4194304.0 TB needed", space.Message);
    }
}
