using System.Diagnostics;
using System.IO;

namespace Garvirio.Updater.Core;

public static class GameLauncher
{
    /// <summary>The client expects system_en as its working folder.</summary>
    public static void Launch(UpdaterConfig cfg)
    {
        var dir = Path.Combine(cfg.ClientDir, "system_en");
        var exe = Path.Combine(dir, "l2.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException(Loc.Get("err_noexe"), exe);
        // UseShellExecute false starts the exe directly. The handle is disposed at once, and the
        // game is never waited on.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false })?.Dispose();
    }
}
