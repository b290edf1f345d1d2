using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Garvirio.Updater.Core;
using static Garvirio.Updater.Tests.Ui;

namespace Garvirio.Updater.Tests;

public class WindowTests
{
    private const string Card = "{\"chronicle\":\"High Five\",\"rates\":\"x7\",\"statusHost\":\"127.0.0.1\",\"statusPort\":PORT}";

    [AvaloniaFact]
    public async Task Start_ChecksTheServerAndShowsItsCardThenPlay()
    {
        using var site = new Site(Card);
        await site.Install();
        var w = Open(site.Args);
        await UntilShows(w, "Your client is up to date.");
        await UntilShows(w, "Online");
        Assert.True(Shows(w, "PLAY") && Shows(w, "High Five") && Shows(w, "x7"));
        Assert.True(Shows(w, $"v7 · {DateTime.Today:yyyy-MM-dd}"));
    }

    [AvaloniaFact]
    public async Task Server_ClosedPortIsOffline()
    {
        using var site = new Site(Card.Replace("PORT", Site.FreePort().ToString()));
        var w = Open(site.Args);
        await UntilShows(w, "Offline");
    }

    [AvaloniaFact]
    public async Task FullCheck_RepairsWhatTheNormalCheckTrusts()
    {
        using var site = new Site();
        await site.Install();
        var file = site.InGame("data/a.txt");
        var time = File.GetLastWriteTimeUtc(file);
        File.WriteAllText(file, "ALPHA");
        File.SetLastWriteTimeUtc(file, time);

        var w = Open(site.Args);
        await UntilShows(w, "Your client is up to date.");
        Click(w, "FULL CHECK");
        await UntilShows(w, "Updated: 1 file(s), 5 B.");
        Assert.Equal("alpha", File.ReadAllText(file));
    }

    [AvaloniaFact]
    public async Task Install_EmptyFolderOffersTheFullClient()
    {
        using var site = new Site();
        var w = Open(site.Args);
        await Until(() => Shows(w, "INSTALL"));
        Assert.StartsWith("No client in this folder.", Texts(w).First(t => t.Text!.StartsWith("No client")).Text);
        Click(w, "INSTALL");
        await UntilShows(w, "PLAY");
        Assert.StartsWith("Updated: 3 file(s)", Texts(w).First(t => t.Text!.StartsWith("Updated")).Text);
        Assert.Equal("alpha", File.ReadAllText(site.InGame("data/a.txt")));
        Assert.False(File.Exists(site.InGame("_updater/full.zip")));
    }

    [AvaloniaFact]
    public async Task Install_NoFullClientPublishedOffersRetry()
    {
        using var site = new Site();
        var m = Manifest.Parse(File.ReadAllText(Path.Combine(site.Root, "manifest.json")));
        m.Full = null;
        site.Put("manifest.json", m.ToJson());
        var w = Open(site.Args);
        await UntilShows(w, "RETRY");
        Assert.True(Shows(w, Loc.Get("no_client")));
    }

    [AvaloniaFact]
    public async Task Play_StartsTheClientAndCloses()
    {
        using var site = new Site();
        await site.Install();
        var w = Open(site.Args);
        await UntilShows(w, "PLAY");
        Click(w, "PLAY");
        await Until(() => File.Exists(site.InGame("system_en/started.txt")));
        Assert.False(w.IsVisible);
    }

    [AvaloniaTheory]
    [InlineData("{\"items\":[{\"title\":\"N1\"},{\"title\":\"N2\"},{\"title\":\"N3\"},{\"title\":\"N4\"}]}", "N3")]
    [InlineData("{\"items\":[]}", "No news yet.")]
    [InlineData(null, "Could not load the news.")]
    public async Task News_UpToThreeCardsOrAPlaceholder(string? feed, string shown)
    {
        using var site = new Site("{\"newsUrl\":\"news/{lang}.json\"}");
        if (feed is not null) site.Put("news/en.json", feed);
        var w = Open(site.Args);
        await UntilShows(w, shown);
        Assert.False(Shows(w, "N4"));
    }

    [AvaloniaFact]
    public async Task News_CardShowsItsImage()
    {
        using var site = new Site("{\"newsUrl\":\"news.json\"}");
        new RenderTargetBitmap(new Avalonia.PixelSize(128, 120)).Save(Path.Combine(site.Root, "1.png"));
        site.Put("news.json", $"{{\"items\":[{{\"title\":\"N1\",\"image\":\"{site.Url}1.png\"}}]}}");
        var w = Open(site.Args);
        await UntilShows(w, "N1");
        await Until(() => w.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any(i => i.Source is Bitmap { PixelSize.Width: 128 }));
    }

    [AvaloniaFact]
    public async Task Language_RelabelsAndIsReadAtTheNextStart()
    {
        using var site = new Site();
        await site.Install();
        var w = Open(site.Args);
        await UntilShows(w, "Your client is up to date.");
        Click(w, "PT");
        Assert.True(Shows(w, "JOGAR") && Shows(w, "Seu cliente está atualizado."));
        w.Close();
        Loc.Lang = "en";

        var again = Open(site.Args);
        await UntilShows(again, "Seu cliente está atualizado.");
        Loc.Lang = "en";
    }

    [AvaloniaFact]
    public async Task Settings_ShowsFolderAndVersionAndCloses()
    {
        using var site = new Site("{\"communityUrl\":\"https://example.org/\"}");
        await site.Install();
        var w = Open(site.Args);
        await UntilShows(w, "PLAY");
        Assert.True(Shows(w, "☰  COMMUNITY"));
        Assert.False(Shows(w, "Updater v1.0.0"));
        Click(w, "SETTINGS");
        Assert.True(Shows(w, "Updater v1.0.0") && Texts(w).Any(t => t is Avalonia.Controls.SelectableTextBlock { Text: var d } && d == site.Game));
        Click(w, "CLOSE");
        Assert.False(Shows(w, "Updater v1.0.0"));
    }

    [AvaloniaFact]
    public async Task Snapshot_WritesAPngAndCloses()
    {
        using var site = new Site();
        var file = Path.Combine(site.Game, "snap.png");
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        new App([.. site.Args, "--snapshot", file]) { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        lifetime.MainWindow!.Show();
        await Until(() => !lifetime.MainWindow.IsVisible, 30);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(file)[..4]);
    }

    [AvaloniaFact]
    public async Task Errors_NoBaseUrlIsRedWithRetryAndLogged()
    {
        using var site = new Site();
        var w = Open("--dir", site.Game);
        await UntilShows(w, "RETRY");
        var status = Texts(w).Single(t => t.Text == "Error: " + Loc.Get("err_nourl"));
        Assert.Equal(Avalonia.Media.Color.Parse("#E07A6A"), ((Avalonia.Media.ISolidColorBrush)status.Foreground!).Color);
        Assert.Contains("updater.json", File.ReadAllText(site.InGame("_updater/updater.log")));
    }
}
