using Garvirio.Updater.Core;

namespace Garvirio.Updater.Tests;

public class CliTests
{
    /// <summary>
    /// Output and errors go to one writer, so assertions see both in order. The finally restores
    /// the console even when RunAsync throws.
    /// </summary>
    private static async Task<(int Code, string Output)> Run(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var text = new StringWriter();
        Console.SetOut(text);
        Console.SetError(text);
        try
        {
            return (await Cli.RunAsync(args), text.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    [Fact]
    public async Task Update_FetchesMissingAndChangedFilesAndRemovesDeletedOnes()
    {
        using var site = new Site();
        await site.Install();
        File.Delete(site.InGame("system_en/l2.ini"));
        File.WriteAllText(site.InGame("data/a.txt"), "changed");
        File.WriteAllText(site.InGame("data/old.dat"), "old");
        site.Put("manifest.base.json", "{\"version\":8,\"deleted\":[\"data/old.dat\",\"data/never.dat\"]}");
        site.Publish();

        var (code, output) = await Run(site.Args);
        Assert.Equal(0, code);
        // l2.ini "ini" (3 B) plus a.txt "alpha" (5 B) make 2 files and 8 B. never.dat does not
        // exist, so it is not deleted.
        Assert.Contains("Updated: 2 file(s), 8 B.", output);
        Assert.Equal("ini", File.ReadAllText(site.InGame("system_en/l2.ini")));
        Assert.Equal("alpha", File.ReadAllText(site.InGame("data/a.txt")));
        Assert.False(File.Exists(site.InGame("data/old.dat")));
        Assert.Contains("Your client is up to date.", (await Run(site.Args)).Output);
    }

    [Fact]
    public async Task LineMode_InstallsAndPlaysWithExitCodes()
    {
        using var site = new Site();
        var (code, output) = await Run(site.Args);
        // Exit code 3 when no client is installed and --install is not given.
        Assert.Equal(3, code);
        Assert.Contains("--install", output);

        (code, output) = await Run([.. site.Args, "--install", "--play"]);
        Assert.Equal(0, code);
        Assert.Contains("Updated: 3 file(s)", output);
        await Ui.Until(() => File.Exists(site.InGame("system_en/started.txt")));

        (code, output) = await Run("--dir", site.Game);
        Assert.Equal(1, code);
        Assert.Contains("ERROR: " + Loc.Get("err_nourl"), output);
    }
}
