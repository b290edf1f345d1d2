using System.Net.Http;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Garvirio.Updater.Core;

namespace Garvirio.Updater;

public static class Program
{
    // ¿Estamos bajo Wine/Proton? (amigos corriendo el launcher en Linux).
    // Detectado fuera de Avalonia para elegir el backend ANTES del init (tema nativo).
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int pid);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string name);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string name);

    /// <summary>
    /// This is computed in the static initializer, before Main builds the AppBuilder, so the render
    /// mode can be chosen before Avalonia starts.
    /// </summary>
    public static readonly bool IsWine = DetectWine();

    [STAThread]
    public static int Main(string[] args)
    {
        // Sin --cli es el modo GUI (como siempre). Con --cli es el modo línea, para las
        // pantallas que no tienen escritorio. En un exe GUI Windows
        // no asigna consola, así que se adjunta la del proceso padre (cmd.exe).
        if (args.Contains("--cli"))
        {
            // -1 attaches to the parent process's console. If there is none, the call fails and
            // the output goes nowhere, but the run goes on. Only Windows has kernel32; elsewhere
            // the console is already there.
            if (OperatingSystem.IsWindows()) AttachConsole(-1);
            return Cli.RunAsync(args).GetAwaiter().GetResult();
        }
        var builder = AppBuilder.Configure(() => new App(args)).UsePlatformDetect().LogToTrace();
        if (IsWine)
        {
            // Avalonia 11.3 en Wine/Proton: el backend con GPU (Skia/OpenGL, por defecto
            // incluso vía XWayland) deja de responder al segundo frame — la ventana queda
            // "congelada/no responde". El render por SOFTWARE (pintado en memoria, sin GL)
            // renderiza fiablemente en Wine; el launcher es una pantalla estática, así que
            // perder la aceleración no se nota.
            builder = builder.With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] });
        }
        builder.StartWithClassicDesktopLifetime(args);
        return 0;
    }

    private static bool DetectWine()
    {
        // On platforms without kernel32 the P/Invoke throws, and that counts as not running under
        // Wine.
        try
        {
            var ntdll = GetModuleHandle("ntdll.dll");
            // Both checks are needed: ntdll is loaded on real Windows too, and only Wine's ntdll
            // exports wine_get_version.
            return ntdll != nint.Zero && GetProcAddress(ntdll, "wine_get_version") != nint.Zero;
        }
        catch { return false; }
    }
}

public sealed class App(string[] args) : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow(Options.From(args));
            desktop.MainWindow = window;

            // Modo snapshot (CI): renderiza la ventana a PNG y sale (ver --snapshot).
            var snap = Array.IndexOf(args, "--snapshot");
            // The flag needs a following argument with the output path; a trailing --snapshot with
            // no path is ignored.
            if (snap >= 0 && snap + 1 < args.Length)
            {
                var file = args[snap + 1];
                window.Opened += async (_, _) =>
                {
                    await Task.Delay(6000); // deja que termine el escaneo de disco
                    // Window.Width and Height are truncated to whole pixels for the bitmap size.
                    using (var bmp = new RenderTargetBitmap(new PixelSize((int)window.Width, (int)window.Height)))
                    {
                        bmp.Render(window);
                        bmp.Save(file);
                        window.Close();
                    }
                };
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}

public static class Options
{
    public static UpdaterConfig From(string[] args)
    {
        // Command-line values are applied after loading, so they override the saved configuration.
        var cfg = UpdaterConfig.Load(AppContext.BaseDirectory);
        var dir = Value("--dir");
        if (dir is not null)
        {
            // A relative --dir is resolved against the current working directory, not the
            // executable's folder.
            cfg.ClientDir = Path.GetFullPath(dir);
        }
        var url = Value("--url");
        if (url is not null)
        {
            cfg.BaseUrl = url;
        }
        if (args.Contains("--no-self-update"))
        {
            cfg.SelfUpdate = false;
        }
        return cfg;

        string? Value(string n)
        {
            var i = Array.IndexOf(args, n);
            // A flag given as the last argument has no value and counts as absent. Only the first
            // occurrence of a flag is used.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}

/// <summary>
/// Actualización en línea de comandos, sin escritorio. Existe para las pantallas que no
/// tienen escritorio. El mismo motor que la GUI, en una sola pasada bloqueante.
///
/// Uso:   L2GarvirioUpdater.exe --cli [--dir DIR] [--url URL] [--install] [--play]
///
/// Progreso a stdout.
/// </summary>
public static class Cli
{
    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var cfg = Options.From(args);
            Loc.LoadPrefs(cfg.ClientDir);
            Console.WriteLine("Cliente: " + cfg.ClientDir);

            string? lastMsg = null;
            // True while the console line holds in-place progress with no newline after it.
            var inPlace = false;
            var progress = new SyncProgress(s =>
            {
                // Fraction runs 0 to 1 and is shown as a percentage with one decimal, padded to
                // width 5: 0.4237 prints as " 42.4% ". With no Fraction the prefix is empty.
                var pct = s.Fraction is { } f ? $"{f * 100,5:0.0}% " : "";
                // A new message, an unknown fraction or a finished step (Fraction 1) gets its own
                // line. Repeated reports of the same running step overwrite the current line with
                // a carriage return.
                if (s.Message != lastMsg || s.Fraction is null or 1)
                {
                    // An open in-place line is ended first, so this one starts on its own.
                    if (inPlace) Console.WriteLine();
                    Console.WriteLine($"{pct}{s.Message} {s.Detail}");
                    inPlace = false;
                }
                else
                {
                    // The padding to 100 columns blanks out leftovers from a longer previous line
                    // that would otherwise remain after the carriage return.
                    Console.Write($"\r{pct}{s.Message} {Trunc(s.Detail)}".PadRight(100));
                    inPlace = true;
                }
                lastMsg = s.Message;
            });

            using var engine = new UpdateEngine(cfg.ClientDir, cfg.GetBaseUri(), progress);
            engine.Ignore.UnionWith(cfg.Ignore);
            using var cts = new CancellationTokenSource();
            // Setting e.Cancel stops Ctrl+C from killing the process at once; the token cancels
            // the running download instead, which then ends in the catch block with exit code 1.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

            var manifest = await engine.FetchManifestAsync(cts.Token);
            Console.WriteLine($"Versión publicada: {manifest.Version} ({manifest.Published})");

            UpdateResult result;
            if (!engine.IsClientInstalled)
            {
                if (!args.Contains("--install"))
                {
                    Console.WriteLine("No hay cliente en esta carpeta (falta system_en/l2.exe). Usa --install para bajar el cliente completo" +
                        (manifest.Full is not null ? $" ({UpdateEngine.Fmt(manifest.Full.Size)})." : "."));
                    // Exit code 3 means no client installed and no --install given; 0 is success
                    // and 1 is any exception.
                    return 3;
                }
                result = await engine.InstallFullAsync(manifest, cts.Token);
            }
            else
            {
                result = await engine.UpdateAsync(manifest, cts.Token, false);
            }

            Console.WriteLine();
            Console.WriteLine(result.Updated == 0 && result.Deleted == 0
                ? Loc.Get("uptodate")
                : Loc.Get("updated", result.Updated, UpdateEngine.Fmt(result.Bytes)));

            if (args.Contains("--play"))
            {
                GameLauncher.Launch(cfg);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.Error.WriteLine("ERROR: " + ex.Message);
            return 1;
        }
    }

    private static string Trunc(string? s) =>
        s is { Length: > 70 } ? "…" + s[^69..] : s ?? "";

    /// <summary>Progreso síncrono: <see cref="Progress{T}"/> y una consola no combinan
    /// bien (notificaciones a destiempo y la barra en la consola del padre).</summary>
    private sealed class SyncProgress(Action<UpdateStatus> onReport) : IProgress<UpdateStatus>
    {
        private readonly Lock _lock = new();
        public void Report(UpdateStatus value)
        {
            // The lock keeps reports from several threads from interleaving their writes and
            // guards the shared lastMsg from concurrent use.
            lock (_lock)
            {
                onReport(value);
            }
        }
    }
}
