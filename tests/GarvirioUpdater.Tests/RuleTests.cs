using Garvirio.Updater.Core;

namespace Garvirio.Updater.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/game/l2.exe")]
    [InlineData("system_en\\l2.exe")]
    [InlineData("system_en//l2.exe")]
    [InlineData("./l2.exe")]
    [InlineData("system_en/../../l2.exe")]
    public void ClientPaths_RefuseWhatCouldLeaveTheFolder(string path)
    {
        Assert.Throws<InvalidDataException>(() => ClientPaths.Validate(path));
        // A valid path must pass in every case, so the theory cannot pass by refusing everything.
        ClientPaths.Validate("system_en/l2.exe");
    }

    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData("{\"schema\":2}")]
    [InlineData("{\"files\":[{\"path\":\"../l2.exe\",\"sha256\":\"" + Hash + "\"}]}")]
    [InlineData("{\"files\":[{\"path\":\"l2.exe\",\"sha256\":\"" + "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF" + "\"}]}")]
    [InlineData("{\"files\":[{\"path\":\"l2.exe\",\"sha256\":\"" + Hash + "\",\"size\":-1}]}")]
    [InlineData("{\"deleted\":[\"/etc/passwd\"]}")]
    [InlineData("{\"full\":{\"url\":\"http://elsewhere/client.zip\",\"sha256\":\"" + Hash + "\"}}")]
    [InlineData("{\"updater\":{\"version\":\"2.0.0\",\"sha256\":\"x\"}}")]
    public void Manifest_RefusesTheWholeFileOnOneBadEntry(string json) =>
        Assert.Throws<InvalidDataException>(() => Manifest.Parse(json));

    [Fact]
    public void Config_ReadsUpdaterJsonAndNeedsABaseUrl()
    {
        var dir = Site.Temp();
        Loc.Lang = "en";
        Assert.Equal(Loc.Get("err_nourl"), Assert.Throws<InvalidOperationException>(() => UpdaterConfig.Load(dir).GetBaseUri()).Message);
        Assert.True(UpdaterConfig.Load(dir).SelfUpdate);

        File.WriteAllText(Path.Combine(dir, "updater.json"), "{\"baseUrl\":\"http://127.0.0.1:1/game\",\"selfUpdate\":false,\"ignore\":[\"*.ini\"]}");
        var cfg = UpdaterConfig.Load(dir);
        Assert.Equal(new Uri("http://127.0.0.1:1/game/manifest.json"), new Uri(cfg.GetBaseUri(), "manifest.json"));
        Assert.False(cfg.SelfUpdate);
        Assert.Equal(["*.ini"], cfg.Ignore);
        Assert.Equal(dir, cfg.ClientDir);
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData(512, "512 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(12L << 20, "12.0 MB")]
    [InlineData(3006477107, "2.8 GB")]
    public void Fmt_StepsOf1024(long bytes, string text) => Assert.Equal(text, UpdateEngine.Fmt(bytes));

    [Fact]
    public void Play_MissingClientIsErrNoexe()
    {
        Loc.Lang = "en";
        var cfg = new UpdaterConfig { ClientDir = Site.Temp() };
        Assert.Equal("system_en/l2.exe not found", Assert.Throws<FileNotFoundException>(() => GameLauncher.Launch(cfg)).Message);
    }

    [Theory]
    [InlineData("https://example.org/news", true)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("news/1", false)]
    [InlineData(null, false)]
    public void Links_OnlyWebUrlsOpen(string? url, bool web) => Assert.Equal(web, LauncherInfo.IsWebUrl(url));

    [Fact]
    public void Loc_FallsBackToEnglishAndToTheKey()
    {
        Loc.Lang = "xx";
        // An unknown language falls back to English.
        Assert.Equal("en", Loc.Lang);
        Assert.Equal("no_such_key", Loc.Get("no_such_key"));
        Assert.Equal("Downloading 2/5", Loc.Get("downloading", 2, 5));
    }

    [Fact]
    public void SpeedMeter_DescribesOnlyWithHistory()
    {
        var meter = new SpeedMeter();
        meter.Add(0);
        Assert.Equal("", meter.Describe(1000));
        // A single sample gives no rate. The second one, 300 ms later, gives 1 MiB in about 0.3 s.
        Thread.Sleep(300);
        meter.Add(1 << 20);
        Assert.Matches(@"^  ·  \d+\.\d MB/s  ·  ~\d+ s$", meter.Describe(1 << 20));
    }
}
