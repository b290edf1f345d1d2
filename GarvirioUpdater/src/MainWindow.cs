/*
 * Builds the updater's fixed-size, borderless main window in Avalonia and runs the check, update
 * and play cycle from it. When the window opens, CheckAsync fetches the manifest on a worker
 * thread and may hand off to a self-update and relaunch. Otherwise it fills the server card and
 * news from the manifest's launcher info, then either updates the installed client or offers a
 * full install. The PLAY emblem's action follows _mode, which SetMode sets and OnPlay dispatches
 * on; _busy blocks overlapping runs. Language-dependent text registers a refresh action in
 * _relabel, so SetLanguage can retranslate the window in place.
 */
using Avalonia;

using Avalonia.Collections;

using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


using Avalonia.Controls.Primitives;

using Avalonia.Input;

using Avalonia.Layout;

using Avalonia.Media;

using Avalonia.Media.Imaging;

using Avalonia.Platform;

using Avalonia.Threading;

using Avalonia.VisualTree;


using Garvirio.Updater.Core;





namespace Garvirio.Updater;





public sealed class MainWindow : Window

{

    private static readonly IBrush Gold = Brush.Parse("#DCC089");

    private static readonly IBrush GoldDim = Brush.Parse("#7E6A47");


    private static readonly IBrush TextMain = Brush.Parse("#ECE4CF");

    private static readonly IBrush TextMuted = Brush.Parse("#A89F89");

    /// <summary>
    /// Shared palette, parsed once. PanelBg has eight hex digits with the alpha byte first, so
    /// panels drawn with it let the background image show through.
    /// </summary>
    private static readonly IBrush PanelBg = Brush.Parse("#C20A0E18");


    private static readonly IBrush Green = Brush.Parse("#8FD18A");


    private static readonly IBrush Red = Brush.Parse("#E07A6A");







    /// <summary>
    /// The title font comes from the embedded assets; Body is a fallback list of installed serif
    /// faces, so text still renders if the first family is missing.
    /// </summary>
    private static readonly FontFamily Serif = new FontFamily("avares://L2GarvirioUpdater/Assets/Fonts#Cinzel");

    private static readonly FontFamily Body = new FontFamily("Georgia, Palatino Linotype, Book Antiqua, Times New Roman, serif");





    /// <summary>
    /// Settings passed in by the caller. Their ClientDir is used for language prefs, the engine,
    /// the log file and the settings panel.
    /// </summary>
    private readonly UpdaterConfig _cfg;

    private readonly HttpClient _http;

    /// <summary>
    /// Replaced at the start of every check or install, so the Closing handler cancels only the run
    /// in progress.
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    /// Stays null until the first manifest fetch succeeds. Until then, InstallAsync does nothing
    /// and the community button and status poll have no launcher info to use.
    /// </summary>
    private Manifest _manifest;

    /// <summary>
    /// Mirrors mode == Mode.Busy and is written only in SetMode. CheckAsync and InstallAsync use it
    /// to refuse a second run while one is going.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set once news has been requested for the current language, so later checks do not reload the
    /// cards. SetLanguage clears it.
    /// </summary>
    private bool _newsLoaded;

    // Counts news loads; a load whose number is no longer the latest drops its result.
    private int _newsLoad;



    /// <summary>
    /// Left at its default until the first SetMode call, and Busy is the first member of Mode.
    /// OnPlay therefore ignores taps before the first check finishes.
    /// </summary>
    private Mode _mode;


    /// <summary>
    /// Gold-to-light-to-gold sheen. An angle of 0 runs it left to right, and any other value runs
    /// it top to bottom.
    /// </summary>
    private static IBrush GoldGradient(double angle = 0) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = angle == 0 ? new RelativePoint(1, 0, RelativeUnit.Relative) : new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =

        {
            new GradientStop(Color.Parse("#6B5530"), 0),
            new GradientStop(Color.Parse("#E8CF95"), 0.5),
            new GradientStop(Color.Parse("#6B5530"), 1),
        },
    };

    /// <summary>
    /// Refresh actions from every localized label and language picker, run in insertion order by
    /// SetLanguage. Controls are built once, so the list grows only during layout.
    /// </summary>
    private readonly List<Action> _relabel = new();


    /// <summary>
    /// Produces the current status text in the current language. Final sets it and Show clears it,
    /// so only the final outcome lines are retranslated.
    /// </summary>
    private Func<string> _statusFn;



    /// <summary>
    /// Fixed window size in device-independent pixels. The window cannot be resized, so the
    /// absolute widths and margins in the layout assume this size.
    /// </summary>
    private const double W = 1100, H = 640;

    private const double FrameChamfer = 28;


    private readonly TextBlock _status = new()
    {
        FontStyle = FontStyle.Italic,
        FontSize = 14,
        Foreground = TextMain,
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontFamily = Body,
    };

    private readonly TextBlock _version = new()
    {
        FontStyle = FontStyle.Italic,
        FontSize = 12,
        Foreground = TextMuted,
        HorizontalAlignment = HorizontalAlignment.Right,
        FontFamily = Body,
    };

    private readonly TextBlock _detail = new()
    {
        FontSize = 11,
        Foreground = TextMuted,
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontFamily = Body,
    };

    private readonly TextBlock _percent = new()
    {
        FontSize = 24,
        Foreground = Gold,
        VerticalAlignment = VerticalAlignment.Center,
        Width = 74,
        TextAlignment = TextAlignment.Right,
    };

    /// <summary>
    /// Fill of the progress bar. It is never resized; Show scales it horizontally from its left
    /// edge, because the transform origin sits at x = 0.
    /// </summary>
    private readonly Border _barFill = new()
    {
        RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative),
        CornerRadius = new CornerRadius(2),
    };

    /// <summary>
    /// Values on the server card. They show a dash until ApplyLauncherInfo or RefreshStatusAsync
    /// fills them in.
    /// </summary>
    private readonly TextBlock _chronicle = Value("—");

    private readonly TextBlock _rates = Value("—");

    private readonly TextBlock _online = Value("...");

    /// <summary>
    /// Status light next to the online text. RefreshStatusAsync turns it muted, green or red.
    /// </summary>
    private readonly Avalonia.Controls.Shapes.Ellipse _dot = new()
    {
        Width = 9,
        Height = 9,
        Fill = TextMuted,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(2, 0, 8, 0),
    };

    /// <summary>
    /// Holds at most three news cards or a single placeholder. LoadNewsAsync clears and refills it.
    /// </summary>
    private readonly UniformGrid _news = new() { Columns = 3, Height = 120, Margin = new Thickness(-5, 0) };

    /// <summary>
    /// The large emblem built by PlayButton. Its tap is routed through OnPlay, so its action
    /// depends on _mode rather than being fixed here.
    /// </summary>
    private readonly Control _play;

    private readonly TextBlock _playText = new()
    {
        Text = "PLAY",

        FontSize = 34,

        LetterSpacing = 8,

        Foreground = Brush.Parse("#FBEFD0"),

        HorizontalAlignment = HorizontalAlignment.Center,

        VerticalAlignment = VerticalAlignment.Center,

        Margin = new Thickness(0, 0, 0, 2),

        Effect = new DropShadowEffect { BlurRadius = 6, OffsetX = 0, OffsetY = 2, Color = Color.Parse("#2A1A05"), Opacity = 0.9 },

    };

    private readonly Control _fullCheck;
    private readonly Control _community;
    private readonly Control _settings;
    /// <summary>
    /// Modal settings layer. It is added as the last child of the root grid, so when visible its
    /// translucent black covers and intercepts the whole window.
    /// </summary>
    private readonly Grid _overlay = new() { IsVisible = false, Background = Brush.Parse("#B0000000") };


    /// <summary>
    /// Builds the window and its controls, then hooks the events that drive it. The first check
    /// waits for Opened, so the window is on screen before any network work begins.
    /// </summary>
    public MainWindow(UpdaterConfig cfg)

    {

        _cfg = cfg;

        // One HTTP client serves news and thumbnail downloads for the window's whole life.
        _http = Downloader.CreateClient();

        _cts = new CancellationTokenSource();



        // The language is device-local, so it is read before anything is drawn.

        Loc.LoadPrefs(cfg.ClientDir);



        Title = "L2Garvirio";

        Width = W;

        Height = H;

        CanResize = false;

        SystemDecorations = SystemDecorations.None;

        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Background = Brush.Parse("#0A0E18");

        FontFamily = Serif;

        // Bitmaps here and elsewhere load from the embedded assets through Asset.
        Icon = new WindowIcon(Asset("icon.png"));



        _barFill.Background = new LinearGradientBrush

        {

            // Shaded as if lit from the top.

            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),

            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),

            GradientStops =

            {

                new GradientStop(Color.Parse("#F3E2B0"), 0),

                new GradientStop(Color.Parse("#C9A660"), 0.55),

                new GradientStop(Color.Parse("#8E713C"), 1),

            },

        };

        // Starts the progress bar empty: zero horizontal scale and full height.
        _barFill.RenderTransform = new ScaleTransform(0, 1);



        _play = PlayButton();

        // The handler is async and awaits OnPlay, so exceptions it does not catch surface on the
        // UI thread.
        _play.Tapped += async (_, _) => await OnPlay();

        // The settings button only shows the overlay; BuildSettings has already built the
        // overlay's contents.
        _settings = SmallButton("⚙  ", "settings", () => _overlay.IsVisible = true);


        // The check is fire-and-forget; CheckAsync returns at once if a run is already busy.
        _fullCheck = SmallButton("↻  ", "fullcheck", () => _ = CheckAsync(fullCheck: true));

        // Reads _manifest when tapped, not when built. Before a manifest arrives the URL is null,
        // and OpenUrl ignores it.
        _community = SmallButton("☰  ", "community", () => OpenUrl(_manifest?.Launcher?.CommunityUrl));

        Content = BuildLayout();



        // Given the running executable's path, which a previous self-update may have left a stale
        // copy beside.
        UpdateEngine.CleanupOldUpdater(Environment.ProcessPath);



        // The first check runs when the window opens. After that, checks run only from the
        // full-check button or a Retry tap.
        Opened += async (_, _) => await CheckAsync();

        // Cancels only a run in progress. The engine sees the token, and the resulting
        // OperationCanceledException is handled in CheckAsync or InstallAsync.
        Closing += (_, _) => { if (_busy) _cts.Cancel(); };



        // Re-polls the server status every 60 seconds. Each tick reads _manifest afresh, so it
        // shows a dash until a manifest with a status host exists.
        var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };

        poll.Tick += async (_, _) => await RefreshStatusAsync();

        poll.Start();

    }



    /// <summary>
    /// Stacks the layers in one grid. Later children draw on top, so the order is image, wash,
    /// frame, ornaments, corners, content, then the settings overlay over everything.
    /// </summary>
    private Control BuildLayout()

    {

        var root = new Grid { Background = Brush.Parse("#0A0E18") };





        // Background art scaled to cover the whole window; the excess is cropped.
        root.Children.Add(new Image
        {

            Source = Asset("fondo.jpg"),

            Stretch = Stretch.UniformToFill,

        });



        // Scene wash over the background image, so HUD text stays legible.

        root.Children.Add(new Border
        {

            Background = Vertical(

                ("#550A0E18", 0),

                ("#000A0E18", 0.18),

                ("#200A0E18", 0.50),

                ("#E60A0E18", 0.72),

                ("#FA080B13", 1)),

        });



        // Outer frame with a hairline line inside it.

        root.Children.Add(new ChamferShape { Chamfer = 0, Stroke = GoldGradient(angle: 1), StrokeThickness = 3, InnerInset = 7, InnerStroke = Brush.Parse("#997E6A47"),InnerThickness = 1,
            IsHitTestVisible = false,
        });



        // Star ornaments centred on the top and bottom edges.

        root.Children.Add(Ornament(width: 220, VerticalAlignment.Top, new Thickness(0, -3, 0, 0), star: 22));

        root.Children.Add(Ornament(width: 220, VerticalAlignment.Bottom, new Thickness(0, 0, 0, -3), star: 22));



        // The four corner pieces, each mirrored into its corner.

        root.Children.Add(CornerPiece(HorizontalAlignment.Left, VerticalAlignment.Top));

        root.Children.Add(CornerPiece(HorizontalAlignment.Right, VerticalAlignment.Top));

        root.Children.Add(CornerPiece(HorizontalAlignment.Left, VerticalAlignment.Bottom));

        root.Children.Add(CornerPiece(HorizontalAlignment.Right, VerticalAlignment.Bottom));



        // Content rows: a 44-pixel title bar, the hero taking all remaining height, then news and
        // the bottom bar at their natural heights.
        var col = new Grid

        {

            Margin = new Thickness(32, 14, 32, 24),

            RowDefinitions = new RowDefinitions("44,*,Auto,Auto"),

        };



        Control titleBar = TitleBar();

        Grid.SetRow(titleBar, 0);

        col.Children.Add(titleBar);



        Control hero = Hero();

        Grid.SetRow(hero, 1);

        col.Children.Add(hero);



        Control news = NewsSection();

        Grid.SetRow(news, 2);

        col.Children.Add(news);



        Control bottom = Bottom();

        Grid.SetRow(bottom, 3);

        col.Children.Add(bottom);



        root.Children.Add(col);



        // Fills _overlay before it joins the tree, so the overlay is complete the first time it is
        // shown.
        BuildSettings();

        root.Children.Add(_overlay);



        return root;

    }



    /// <summary>
    /// Custom title bar, since the window has no system decorations. The bar doubles as the drag
    /// handle for moving the window.
    /// </summary>
    private Control TitleBar()

    {

        var bar = new DockPanel

        {

            // A transparent hit-target for window dragging; it paints nothing.

            Background = Brushes.Transparent,

            LastChildFill = false,

        };



        bar.PointerPressed += (_, e) =>

        {

            // Only a left-button press starts a drag; other buttons fall through untouched.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;



            // Walks up from the pressed element to the bar. A control tagged "click" (the language
            // picker entries and the window buttons) cancels the drag, so its tap still reaches
            // it.
            for (var v = e.Source as Visual; v is not null && v != bar; v = v.GetVisualParent())

            {

                if (v is Control c && c.Tag as string == "click") return;

            }



            // Hands the press to the platform to move the borderless window.
            BeginMoveDrag(e);

        };



        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };

        brand.Children.Add(new Image

        {

            Source = Asset("logo.png"),

            Width = 34,

            Height = 34,

        });

        brand.Children.Add(new TextBlock

        {

            Text = "L2GARVIRIO",

            FontSize = 17,

            LetterSpacing = 5,

            Foreground = TextMain,

            VerticalAlignment = VerticalAlignment.Center,

        });



        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

        // One of two pickers; the other is in the settings panel. Both register refreshes, so
        // either one updates the other.
        right.Children.Add(LanguagePicker(13));

        right.Children.Add(new Avalonia.Controls.Shapes.Rectangle { Width = 1, Height = 16, Fill = GoldDim, Margin = new Thickness(10, 0, 6, 0) });

        right.Children.Add(WinButton("—", () => WindowState = WindowState.Minimized));

        // Close raises Closing, which cancels any running update before the window goes.
        right.Children.Add(WinButton("✕", Close));



        DockPanel.SetDock(brand, Dock.Left);

        DockPanel.SetDock(right, Dock.Right);

        bar.Children.Add(brand);

        bar.Children.Add(right);

        return bar;

    }



    /// <summary>
    /// Hero row: the logo and name on the left, and the server card in a fixed 250-pixel right
    /// column.
    /// </summary>
    private Control Hero()

    {

        // The first column takes what the 250-pixel card column leaves over.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,250") };



        var left = new StackPanel

        {

            HorizontalAlignment = HorizontalAlignment.Left,

            VerticalAlignment = VerticalAlignment.Center,

            Margin = new Thickness(170, 0, 0, 10),

            Spacing = 0,

        };

        left.Children.Add(new Image { Source = Asset("logo.png"), Height = 170, HorizontalAlignment = HorizontalAlignment.Center });

        left.Children.Add(new TextBlock
        {

            Text = "L2GARVIRIO",

            FontSize = 40,

            LetterSpacing = 12,

            Foreground = TextMain,

            HorizontalAlignment = HorizontalAlignment.Center,



            Effect = new DropShadowEffect { BlurRadius = 12, Color = Color.Parse("#000000"), OffsetX = 0, OffsetY = 2, Opacity = 0.9 },

        });



        // A 300-pixel ornament under the name, using the default 14-pixel star.
        left.Children.Add(Ornament(300, VerticalAlignment.Center, new Thickness(0, 6, 0, 0)));
        grid.Children.Add(left);

        // The server-status card on a chamfered plate.

        var box = new StackPanel { Spacing = 0 };

        box.Children.Add(Label("chronicle"));

        box.Children.Add(_chronicle);

        box.Children.Add(Separator());

        box.Children.Add(Label("rates"));

        box.Children.Add(_rates);

        box.Children.Add(Separator());

        box.Children.Add(Label("status"));

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal };

        statusRow.Children.Add(_dot);

        statusRow.Children.Add(_online);

        box.Children.Add(statusRow);



        // Card pinned to the top of its column. The shape and the text stack share the grid cell,
        // so the plate draws behind the text.
        var card = new Grid { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 16, 0, 0) };

        card.Children.Add(new ChamferShape
        {

            Chamfer = 12,

            Fill = PanelBg,

            Stroke = GoldGradient(angle: 1), StrokeThickness = 1.5,

            InnerInset = 4, InnerStroke = Brush.Parse("#667E6A47"),

        });

        // Padding between the chamfered plate and the card's text.
        box.Margin = new Thickness(22, 16);

        card.Children.Add(box);

        Grid.SetColumn(card, 1);

        grid.Children.Add(card);



        return grid;

    }



    /// <summary>
    /// News header and card strip. The strip starts with a loading placeholder that LoadNewsAsync
    /// replaces.
    /// </summary>
    private Control NewsSection()

    {

        var section = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 12) };



        var head = new DockPanel();

        var title = Localized(new TextBlock { FontSize = 13, LetterSpacing = 3, Foreground = TextMain, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) }, "news", "");

        DockPanel.SetDock(title, Dock.Left);

        head.Children.Add(title);

        head.Children.Add(new Avalonia.Controls.Shapes.Rectangle { Height = 1, Fill = GoldDim, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 });



        section.Children.Add(head);

        section.Children.Add(_news);

        // This placeholder text is fixed at build time and is not registered for relabeling;
        // LoadNewsAsync replaces it.
        _news.Children.Add(Placeholder(Loc.Get("news_loading")));

        return section;

    }



    /// <summary>
    /// Bottom bar: status, progress and shortcuts on the left, and the play emblem in a fixed
    /// 320-pixel right column.
    /// </summary>
    private Control Bottom()

    {

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,320") };



        var left = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };

        // The 80-pixel right margin keeps the version text clear of the play column.
        var statusRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 80, 0) };

        statusRow.Children.Add(_status);

        Grid.SetColumn(_version, 1);

        statusRow.Children.Add(_version);

        left.Children.Add(statusRow);

        var barRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        // Track of the progress bar; its 2-pixel padding leaves a dark rim around the scaled fill.
        var bar = new Border

        {

            Height = 16,

            CornerRadius = new CornerRadius(3),

            Background = Brush.Parse("#CC05070C"),

            BorderBrush = GoldDim,

            BorderThickness = new Thickness(1),

            Padding = new Thickness(2),

            Child = _barFill,

        };

        barRow.Children.Add(bar);

        // Percent text sits in an Auto column to the right of the bar, with a fixed 74-pixel width
        // so the bar does not shift as digits change.
        Grid.SetColumn(_percent, 1);

        barRow.Children.Add(_percent);

        left.Children.Add(barRow);

        left.Children.Add(_detail);



        // Shortcuts are text-only, with the icon as a small glyph prefix.

        var shortcuts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 6, 0, 0) };

        shortcuts.Children.Add(_settings);
        shortcuts.Children.Add(_fullCheck);

        shortcuts.Children.Add(_community);


        left.Children.Add(shortcuts);



        grid.Children.Add(left);



        // The play emblem sits in the right-hand column.
        Grid.SetColumn(_play, 1);

        grid.Children.Add(_play);



        return grid;

    }



    /// <summary>
    /// Fills the settings overlay with the client folder, help, language choice, version and
    /// buttons, and wires outside taps to close it.
    /// </summary>
    private void BuildSettings()

    {

        var panel = new StackPanel { Spacing = 10 };

        panel.Children.Add(Localized(new TextBlock { FontSize = 20, LetterSpacing = 4, Foreground = Gold }, "settings", ""));

        panel.Children.Add(Label("s_folder"));

        // Shows the folder as selectable, unlocalized text taken from the config when the window
        // is built.
        panel.Children.Add(new SelectableTextBlock { Text = _cfg.ClientDir, Foreground = TextMain, TextWrapping = TextWrapping.Wrap, FontFamily = Body });

        panel.Children.Add(Localized(new TextBlock { Foreground = TextMuted, FontSize = 12, TextWrapping = TextWrapping.Wrap, FontFamily = Body }, "s_help", ""));

        panel.Children.Add(Label("s_language"));

        panel.Children.Add(LanguagePicker(15));

        // ToString(3) gives major.minor.build. If the assembly has no version, the line reads just
        // "Updater v".
        panel.Children.Add(new TextBlock

        {

            Text = "Updater v" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3),

            Foreground = TextMuted,

            FontSize = 11,

            FontFamily = Body,

        });



        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };

        // An empty icon string means these labels get no glyph prefix.
        buttons.Children.Add(SmallButton("", "s_open", () => OpenFolder()));

        buttons.Children.Add(SmallButton("", "s_close", () => _overlay.IsVisible = false));

        panel.Children.Add(buttons);



        _overlay.Children.Add(new Border

        {

            Width = 520,

            HorizontalAlignment = HorizontalAlignment.Center,

            VerticalAlignment = VerticalAlignment.Center,

            Background = Brush.Parse("#F20A0E18"),

            BorderBrush = GoldGradient(angle: 1), BorderThickness = new Thickness(1.5),

            CornerRadius = new CornerRadius(4),

            Padding = new Thickness(24),

            Child = panel,

        });



        // A tap outside the panel closes it.

        _overlay.Tapped += (_, e) => { if (ReferenceEquals(e.Source, _overlay)) _overlay.IsVisible = false; };

    }



    /// <summary>
    /// Opens a resource embedded under the app's Assets folder and decodes it. A missing resource
    /// throws from AssetLoader.Open.
    /// </summary>
    private static Bitmap Asset(string name)

    {

        return new Bitmap(AssetLoader.Open(new Uri($"avares://L2GarvirioUpdater/Assets/{name}")));

    }



    // A label whose text can be swapped when the language changes.

    private TextBlock Label(string key)

    {

        var tb = new TextBlock { FontSize = 11, LetterSpacing = 2, Foreground = TextMuted, Margin = new Thickness(0, 0, 0, 2) };

        return Localized(tb, key);

    }



    /// <summary>
    /// Sets the label's text now and records the same setter in _relabel. SetLanguage can then
    /// rewrite it with the same key and prefix, such as a glyph before a button label.
    /// </summary>
    private TextBlock Localized(TextBlock tb, string key, string prefix = "")

    {

        // Looks up the key on every call, so the text follows Loc.Lang at the time it runs.
        void refresh() => tb.Text = prefix + Loc.Get(key);

        refresh();

        _relabel.Add(refresh);

        return tb;

    }



    /// <summary>
    /// Builds one tappable name per entry in Loc.Languages, pairing each code with the
    /// LanguageNames entry at the same index.
    /// </summary>
    private Control LanguagePicker(double size)

    {

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };

        for (var i = 0; i < Loc.Languages.Length; i++)

        {

            var code = Loc.Languages[i];

            // The transparent background makes the whole padded box hit-testable, and the "click"
            // tag keeps the title bar from starting a drag on it.
            var tb = new TextBlock { Text = Loc.LanguageNames[i], FontSize = size, LetterSpacing = 1, Cursor = new Cursor(StandardCursorType.Hand), Padding = new Thickness(2),
                Background = Brushes.Transparent,

            Tag = "click", };

            // The active language is drawn in gold and underlined, and the others muted. This runs
            // again from _relabel after every change, so only one entry stays highlighted.
            void refresh()

            {

                var current = Loc.Lang == code;

                tb.Foreground = current ? Gold : TextMuted;

                tb.TextDecorations = current ? TextDecorations.Underline : null;

            }

            refresh();

            _relabel.Add(refresh);

            // code is declared inside the loop, so each handler captures its own language code.
            tb.Tapped += (_, _) => SetLanguage(code);

            row.Children.Add(tb);

        }

        return row;

    }



    /// <summary>
    /// Switches the language, saves it, and retranslates the window in place without rebuilding
    /// controls.
    /// </summary>
    private void SetLanguage(string code)

    {

        // Choosing the current language does nothing, so no prefs write and no news reload.
        if (Loc.Lang == code) return;



        Loc.Lang = code;

        // Saved beside the client, matching the LoadPrefs call in the constructor.
        Loc.SavePrefs(_cfg.ClientDir);



        // Runs every registered refresh: label texts and picker highlights.
        foreach (var refresh in _relabel) refresh();

        // Re-applies the current mode, so the play emblem text is looked up again in the new
        // language.
        SetMode(_mode);



        // The current status line is recomputed from the client's own state, so it changes language too.

        if (_statusFn is not null) _status.Text = _statusFn();



        // News is language-specific. Without a manifest, the flag stays clear so ApplyLauncherInfo
        // loads news in the new language later; with one, it reloads now.
        _newsLoaded = false;

        if (_manifest is not null)

        {

            _newsLoaded = true;

            _ = LoadNewsAsync(_manifest.Launcher?.NewsUrl);

        }

    }



    /// <summary>
    /// Large value text used on the server card.
    /// </summary>
    private static TextBlock Value(string t) => new() { Text = t, FontSize = 22, Foreground = Brush.Parse("#F1E3BF") };



    /// <summary>
    /// Thin gold divider between card entries, with 10 pixels of space above and below.
    /// </summary>
    private static Control Separator() => new Avalonia.Controls.Shapes.Rectangle { Height = 1, Fill = GoldDim, Opacity = 0.6, Margin = new Thickness(0, 10, 0, 10) };







    /// <summary>A gold star with a fading horizontal rule through it.</summary>

    private static Control Ornament(double width, VerticalAlignment va, Thickness margin, double star = 14) => new Grid
    {

        Width = width,

        Height = star,

        VerticalAlignment = va,

        HorizontalAlignment = HorizontalAlignment.Center,

        Margin = margin,

        IsHitTestVisible = false,

        Children =

        {

            new Avalonia.Controls.Shapes.Rectangle

            {

                // One-pixel rule whose gold fades to transparent at both ends, centred on the
                // star.
                Height = 1,

                Fill = new LinearGradientBrush

                {

                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),

                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),

                    GradientStops =

                    {

                        new GradientStop(Color.Parse("#00DCC089"), 0),

                        new GradientStop(Color.Parse("#FFDCC089"), 0.5),

                        new GradientStop(Color.Parse("#00DCC089"), 1),

                    },

                },

                VerticalAlignment = VerticalAlignment.Center,

            },

            Star(star, HorizontalAlignment.Center, VerticalAlignment.Center, default),
        },

    };



    /// <summary>
    /// One 70-by-70 bronze corner ornament. The shapes are drawn in top-left coordinates.
    /// </summary>
    private static Control CornerPiece(HorizontalAlignment h, VerticalAlignment v)
    {

        var bronze = new LinearGradientBrush
        {

            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),

            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),

            GradientStops =

            {

                new GradientStop(Color.Parse("#FFF4D2"), 0),

                new GradientStop(Color.Parse("#D8B66E"), 0.35),

                new GradientStop(Color.Parse("#7C5F2E"), 1),

            },

        };



        // Drawn for the top-left corner and mirrored into the others.

        return new Grid

        {

            Width = 70,

            Height = 70,

            HorizontalAlignment = h,

            VerticalAlignment = v,

            IsHitTestVisible = false,

            RenderTransformOrigin = RelativePoint.Center,

            RenderTransform = new ScaleTransform(h == HorizontalAlignment.Right ? -1 : 1, v == VerticalAlignment.Bottom ? -1 : 1),

            Children =

            {

                new Avalonia.Controls.Shapes.Path
                {

                    // The scale transform flips around the centre (origin Center): x by -1 for a
                    // right corner and y by -1 for a bottom one. For the bottom-right corner both
                    // are -1, which is a half turn.
                    Data = Geometry.Parse("M 0,0 L 62,0 L 52,4.5 L 4.5,4.5 L 4.5,52 L 0,62 Z"),

                    Fill = bronze,

                    Stroke = Brush.Parse("#5A4220"),

                    StrokeThickness = 0.6,

                    Effect = new DropShadowEffect { BlurRadius = 8, OffsetX = 0, OffsetY = 0, Color = Color.Parse("#000000"), Opacity = 0.8 },

                },

                new Avalonia.Controls.Shapes.Path
                {

                    Data = Geometry.Parse("M 9,9 L 34,9 L 30,11 L 11,11 L 11,30 L 9,34 Z"),

                    Fill = bronze,

                },

                new Avalonia.Controls.Shapes.Path
                {

                    Data = Geometry.Parse("M 4.5,4.5 L 17,17"),

                    Stroke = bronze,

                    StrokeThickness = 1.5,

                },

                new Avalonia.Controls.Shapes.Path
                {

                    Data = Geometry.Parse("M 0,-10 L 6,0 L 0,10 L -6,0 Z"),

                    Fill = bronze,

                    Width = 6,

                    Height = 11,

                    Stretch = Stretch.Fill,

                    HorizontalAlignment = HorizontalAlignment.Left,

                    VerticalAlignment = VerticalAlignment.Top,

                    Margin = new Thickness(16.5, 14, 0, 0),

                    RenderTransform = new RotateTransform(-45),

                },
                Star(11, HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-1, -1, 0, 0)),

            },

        };

    }






    /// <summary>
    /// The star path is drawn in a 14-by-14 box, and Stretch.Fill scales it to size by size. The
    /// default margin is used where it is centred in an ornament.
    /// </summary>
    private static Control Star(double size, HorizontalAlignment h, VerticalAlignment v, Thickness margin) => new Avalonia.Controls.Shapes.Path
    {

        // A four-point star outline.

        Data = Geometry.Parse("M 7,0 L 8.6,5.4 L 14,7 L 8.6,8.6 L 7,14 L 5.4,8.6 L 0,7 L 5.4,5.4 Z"),

        Fill = Brush.Parse("#F6E4B0"),

        Width = size,

        Height = size,

        Stretch = Stretch.Fill,

        HorizontalAlignment = h,

        VerticalAlignment = v,

        Margin = margin,

        IsHitTestVisible = false,

        Effect = new DropShadowEffect { BlurRadius = 10, Color = Color.Parse("#E6B866"), OffsetX = 0, OffsetY = 0, Opacity = 0.95 },

    };



    /// <summary>
    /// Builds a top-to-bottom gradient from (colour string, offset) pairs, with offsets from 0 at
    /// the top to 1 at the bottom. Colours are parsed here, so a bad string throws while the layout
    /// is built.
    /// </summary>
    private static LinearGradientBrush Vertical(params (string, double)[] stops)

    {

        var brush = new LinearGradientBrush
        {

            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),

            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };

        foreach (var (color, offset) in stops)
            brush.GradientStops.Add(new GradientStop(Color.Parse(color), offset));



        return brush;

    }



    /// <summary>
    /// The large pointed emblem. Its label text belongs to _playText and is set by SetMode; this
    /// method only builds the shape and the hover and disabled looks.
    /// </summary>
    private Control PlayButton()

    {

        // The bright top-lit face gives way to a much darker underside, so the emblem reads as raised.

        var normal = Vertical(

            ("#B08A47", 0),

            ("#7A5B2A", 0.46),

            ("#4E3817", 0.54),

            ("#86642F", 1));

        // Same stops as normal but lighter, swapped in while the pointer is over an enabled
        // emblem.
        var hover = Vertical(

            ("#D0A85E", 0),

            ("#96713A", 0.46),

            ("#634821", 0.54),

            ("#A47D3E", 1));



        // A symmetric gold glow around the emblem, brightened on hover.

        var glow = new DropShadowEffect
        {

            BlurRadius = 26,

            OffsetX = 0,

            OffsetY = 0,

            Color = Color.Parse("#E8B85C"),

            Opacity = 0.45,

        };

        // The glow object is shared with the hover handlers, which change its opacity in place
        // rather than replacing the effect.
        var shape = new ChamferShape
        {

            Pointed = true,

            Chamfer = 34,

            Fill = normal,

            Stroke = Vertical(("#FFF3CF", 0), ("#D9B66E", 0.5), ("#8C6B33", 1)), StrokeThickness = 2.5,

            // A second pointed line inset from the outer one.

            InnerInset = 5,

            InnerStroke = Brush.Parse("#99F3DFA8"),

            InnerThickness = 1,

            Effect = glow,

        };



        // The transparent background makes the whole 300-by-84 box hit-testable, not just the
        // painted shape.
        var content = new Grid
        {

            Width = 300,

            Height = 84,

            Background = Brushes.Transparent,

            Cursor = new Cursor(StandardCursorType.Hand),

            HorizontalAlignment = HorizontalAlignment.Right,

            VerticalAlignment = VerticalAlignment.Center,

            Children =

            {

                shape, _playText,
            },

        };

        // Hover only brightens when enabled, so a Busy emblem does not invite a click.
        content.PointerEntered += (_, _) => { if (content.IsEnabled) { shape.Fill = hover; glow.Opacity = 0.85; } };

        // Leaving always restores the normal look, even when disabled, so no hover state is left
        // behind.
        content.PointerExited += (_, _) => { shape.Fill = normal; glow.Opacity = 0.45; };



        // Disabled (Busy) dims the emblem to half opacity, and re-enabling restores it.
        content.PropertyChanged += (_, e) => { if (e.Property == InputElement.IsEnabledProperty) content.Opacity = content.IsEnabled ? 1 : 0.5; };



        return content;

    }



    /// <summary>
    /// Small pointed button with a localized label. The icon is used as a prefix, so it survives
    /// relabeling.
    /// </summary>
    private Control SmallButton(string icon, string key, Action onClick)

    {

        var shape = new ChamferShape
        {

            Pointed = true,

            Chamfer = 12,

            Fill = Brush.Parse("#D90B0F19"),

            Stroke = GoldDim, StrokeThickness = 1.2,

        };



        // The icon is passed as Localized's prefix, so a language change keeps the glyph in front
        // of the new text.
        var label = Localized(new TextBlock { FontSize = 12, LetterSpacing = 2, Foreground = TextMain, VerticalAlignment = VerticalAlignment.Center
        }, key, icon);



        label.Margin = new Thickness(26, 0);



        var content = new Grid
        {

            Background = Brushes.Transparent,

            Cursor = new Cursor(StandardCursorType.Hand),

            Height = 38,

            Children =

            {

                shape, label,
            },

        };



        // Hover colours are parsed on each event; leaving restores exactly the starting fill and
        // stroke.
        content.PointerEntered += (_, _) => { shape.Stroke = Gold; shape.Fill = Brush.Parse("#E6141A28"); };

        content.PointerExited += (_, _) => { shape.Stroke = GoldDim; shape.Fill = Brush.Parse("#D90B0F19"); };

        // Disabled buttons fade to 0.4 opacity. The full-check button is disabled while busy.
        content.PropertyChanged += (_, e) => { if (e.Property == InputElement.IsEnabledProperty) content.Opacity = content.IsEnabled ? 1 : 0.4; };

        content.Tapped += (_, _) => onClick();

        return content;

    }



    /// <summary>
    /// Title-bar window button. Its "click" tag stops the title bar from treating a press on it as
    /// a drag.
    /// </summary>
    private static Border WinButton(string glyph, Action onClick)

    {

        var b = new Border
        {

            Width = 36,

            Height = 30,

            Background = Brushes.Transparent,

            Cursor = new Cursor(StandardCursorType.Hand),

            Tag = "click",
            Child = new TextBlock { Text = glyph, FontSize = 16, Foreground = TextMain, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontFamily = Body },

        };

        // A faint gold wash while hovered.
        b.PointerEntered += (_, _) => b.Background = Brush.Parse("#33DCC089");

        b.PointerExited += (_, _) => b.Background = Brushes.Transparent;

        b.Tapped += (_, _) => onClick();

        return b;

    }



    /// <summary>Stands in for the news cards while they load, when there are none, or when loading failed.</summary>

    private static Control Placeholder(string text) => new Border
    {

        Background = PanelBg,

        BorderBrush = GoldDim,

        BorderThickness = new Thickness(1),

        CornerRadius = new CornerRadius(3),

        Margin = new Thickness(5, 0),

        Child = new TextBlock { Text = text, Foreground = TextMuted, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0) },
    };




    /// <summary>
    /// Builds one news card: a 128-pixel thumbnail on the left, then the title and an optional
    /// summary. It becomes clickable only when the item has a web URL.
    /// </summary>
    private Control NewsCard(NewsItem item)

    {

        var image = new Image { Stretch = Stretch.UniformToFill, Width = 128 };

        var thumb = new Border
        {

            Width = 128,

            ClipToBounds = true,

            CornerRadius = new CornerRadius(3, 0, 0, 3),

            Background = Brush.Parse("#141B2A"),

            Child = image,

        };

        // The remote thumbnail loads in the background; the card appears right away and the image
        // fills in when it arrives.
        if (item.Image is not null) _ = LoadImageAsync(image, item.Image);

        else image.Source = Asset("logo.png");



        var text = new StackPanel { Spacing = 4, Margin = new Thickness(14, 10, 12, 8) };

        text.Children.Add(new TextBlock { Text = item.Title, FontSize = 15, Foreground = Brush.Parse("#F1E3BF"), TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });

        if (!string.IsNullOrWhiteSpace(item.Summary))

            text.Children.Add(new TextBlock { Text = item.Summary, FontSize = 12.5, Foreground = TextMuted, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = new FontFamily("Georgia, Palatino Linotype, serif") });



        var inner = new DockPanel();

        DockPanel.SetDock(thumb, Dock.Left);

        inner.Children.Add(thumb);

        inner.Children.Add(text);



        var card = new Border
        {

            Background = PanelBg,

            BorderBrush = GoldDim,

            BorderThickness = new Thickness(1),

            CornerRadius = new CornerRadius(3),

            Margin = new Thickness(5, 0),

            Child = inner,

        };



        // Only URLs that LauncherInfo.IsWebUrl accepts get a hand cursor, hover border and tap.
        // Other cards stay inert.
        if (LauncherInfo.IsWebUrl(item.Url))

        {

            card.Cursor = new Cursor(StandardCursorType.Hand);

            card.PointerEntered += (_, _) => card.BorderBrush = Gold;

            card.PointerExited += (_, _) => card.BorderBrush = GoldDim;

            card.Tapped += (_, _) => OpenUrl(item.Url);

        }



        return card;

    }





    /// <summary>
    /// Downloads one thumbnail into the given image. Any failure, including a timeout, swaps in the
    /// logo instead of throwing.
    /// </summary>
    private async Task LoadImageAsync(Image target, string url)

    {

        try

        {

            // Each thumbnail gets its own 15-second limit, separate from the window's
            // cancellation.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var bytes = await _http.GetByteArrayAsync(url, timeout.Token);

            // The whole response is read into memory before decoding; a bad image throws here and
            // lands in the catch.
            target.Source = new Bitmap(new MemoryStream(bytes));

        }

        catch

        {

            // Same placeholder as a card with no image: a broken-image icon reads as an error.

            target.Source = Asset("logo.png");

            // Uniform shows the whole logo, where the card's UniformToFill would crop it.
            target.Stretch = Stretch.Uniform;

        }

    }





    /// <summary>
    /// Central state switch. It records the mode, derives _busy, sets the emblem's text, and
    /// enables or disables the emblem and full-check button together.
    /// </summary>
    private void SetMode(Mode mode)

    {

        _mode = mode;

        // _busy is derived only here, so it always matches the mode.
        _busy = mode == Mode.Busy;

        // Maps modes to text keys. Play and any unlisted mode fall to "play".
        _playText.Text = Loc.Get(mode switch
        {


            Mode.Install => "install",
            

            Mode.Retry => "retry",
            
            
            
            Mode.Busy => "wait",

            _ => "play",

        });

        // Shrinks long labels: a text of six characters or fewer gets size 34, and seven or more
        // gets 24, so longer translations still fit.
        _playText.FontSize = _playText.Text.Length <= 6 ? 34 : 24;

        // Busy disables both controls. Cancellation is not offered here; only closing the window
        // cancels.
        _play.IsEnabled = mode != Mode.Busy;

        _fullCheck.IsEnabled = mode != Mode.Busy;

    }


    /// <summary>Sets the status line from a text function, remembered so a language change can restate it.</summary>
    private void Final(Func<string> text, double? fraction, string detail, bool error = false)

    {

        // Show clears _statusFn, so it is set again after Show returns. Without that second
        // assignment, a language change could not restate the final line.
        _statusFn = text;

        Show(new UpdateStatus(text(), fraction, detail));

        _statusFn = text;

        // Show resets the colour to the main colour, so the error red is applied last.
        _status.Foreground = error ? Red : TextMain;

    }


    /// <summary>
    /// Shows one status report. Final calls it directly, and the engine calls it through Progress.
    /// </summary>
    private void Show(UpdateStatus s)

    {

        // The engine's own progress lines are not restated on a language change.

        _statusFn = null;

        _status.Foreground = TextMain;

        _status.Text = s.Message;

        _detail.Text = s.Detail ?? "";

        // A null fraction leaves the bar and percent as they were. For example, Fail passes null,
        // so an error keeps the last progress shown.
        if (s.Fraction is { } f)

        {

            ((ScaleTransform)_barFill.RenderTransform).ScaleX = f;

            // The fraction runs from 0 to 1: 0.42 scales the fill to 42% width and shows "42%".
            _percent.Text = $"{f * 100:0}%";

        }

    }



    /// <summary>
    /// Both the engine and news URLs resolve against this base.
    /// </summary>
    private Uri BaseUri() => _cfg.GetBaseUri();



    /// <summary>
    /// Creates a fresh engine for one run. Callers dispose it with using.
    /// </summary>
    private UpdateEngine NewEngine()

    {

        // The Progress object is created on the UI thread, so reports the engine makes from
        // Task.Run are posted back to that thread before Show runs.
        var engine = new UpdateEngine(_cfg.ClientDir, BaseUri(), new Progress<UpdateStatus>(Show));

        // Adds the configured ignore entries to the engine's own set.
        engine.Ignore.UnionWith(_cfg.Ignore);

        return engine;

    }



    /// <summary>Applies a self-update for this updater, then relaunches.</summary>

    /// <returns><c>true</c> when the updater is about to exit; <c>false</c> when nothing was done.</returns>

    private async Task<bool> TrySelfUpdateAsync(UpdateEngine engine, Manifest m)

    {

        // Version and path of the running updater, compared and replaced by the engine.
        var exe = Environment.ProcessPath;

        var current = typeof(MainWindow).Assembly.GetName().Version;

        // Skips self-update when it is turned off in config or when the path or version cannot be
        // found.
        if (!_cfg.SelfUpdate || exe is null || current is null) return false;



        // Runs on the thread pool under the current run's token; a cancellation here propagates to
        // CheckAsync's catch.
        var ready = await Task.Run(() => engine.SelfUpdateAsync(m, exe, current, _cts.Token));

        if (!ready) return false;



        // Carry the same arguments forward so a relaunched updater acts like the original run.

        var args = Environment.GetCommandLineArgs().Skip(1);

        // Starts the executable directly, not through the shell, with its own folder as the
        // working directory.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };

        foreach (var a in args) psi.ArgumentList.Add(a);

        Process.Start(psi);

        // Closes after starting the new process. The mode is never set out of Busy, so the Closing
        // handler cancels this run's token.
        Close();

        return true;

    }



    /// <summary>
    /// One full check: fetch the manifest, self-update if needed, fill in the launcher info, then
    /// update the client or offer an install. Every path ends in a new mode, unless a self-update
    /// closes the window.
    /// </summary>
    private async Task CheckAsync(bool fullCheck = false)

    {

        // A second call while one is running returns at once.
        if (_busy) return;

        SetMode(Mode.Busy);

        // A new source for this run. The Closing handler and every engine call read the field, so
        // they use this one.
        _cts = new CancellationTokenSource();

        try

        {

            using var engine = NewEngine();

            // _manifest is replaced only when the fetch succeeds. If it throws, the previous
            // manifest stays for Install and the buttons.
            _manifest = await Task.Run(() => engine.FetchManifestAsync(_cts.Token));



            // The updater cannot replace itself while it is running, so this happens before

            // anything else, and exits when it succeeds.

            if (await TrySelfUpdateAsync(engine, _manifest)) return;



            ApplyLauncherInfo(_manifest);

            // The version line is not cleared on later failures, so it keeps showing the last
            // fetched manifest.
            _version.Text = $"v{_manifest.Version} · {_manifest.Published}";



            // With no client installed, the run stops after setting the mode. No update is
            // attempted.
            if (!engine.IsClientInstalled)

            {

                if (_manifest.Full is { } full)

                {

                    // No client here: offer the full build rather than a dead PLAY button.

                    Final(() => Loc.Get("no_client_full", UpdateEngine.Fmt(full.Size), UpdateEngine.Fmt(full.InstalledSize)), 0, engine.ClientDir);

                    SetMode(Mode.Install);

                }

                else

                {

                    Final(() => Loc.Get("no_client"), 0, engine.ClientDir, error: true);

                    SetMode(Mode.Retry);

                }

                return;

            }



            // fullCheck is passed through from the full-check button; the normal open-time check
            // passes false.
            var result = await Task.Run(() => engine.UpdateAsync(_manifest, _cts.Token, fullCheck));

            Done(result);

        }

        catch (OperationCanceledException)

        {

            // A cancelled check offers Retry, so the next tap runs CheckAsync again.
            SetMode(Mode.Retry);
        }

        catch (Exception ex)

        {

            Fail(ex);

        }

    }



    /// <summary>
    /// Downloads and installs the full build from the manifest already fetched. It reports through
    /// the same Done and Fail paths as a check.
    /// </summary>
    private async Task InstallAsync()

    {

        // Needs a fetched manifest and an idle window.
        if (_manifest is null || _busy) return;

        SetMode(Mode.Busy);

        _cts = new CancellationTokenSource();

        try

        {

            using var engine = NewEngine();

            // A cancelled install returns to Install mode rather than Retry, so the next tap
            // resumes installing.
            var result = await Task.Run(() => engine.InstallFullAsync(_manifest, _cts.Token));

            Done(result);

        }

        catch (OperationCanceledException) { SetMode(Mode.Install); }

        catch (Exception ex) { Fail(ex); }

    }



    /// <summary>
    /// Dispatches the emblem tap on the current mode: launch, install or recheck.
    /// </summary>
    private async Task OnPlay()

    {

        switch (_mode)

        {

            case Mode.Play:

                try

                {

                    // Launches the game and closes the updater. If the launch throws, the window
                    // stays open with the error and Retry.
                    GameLauncher.Launch(_cfg);

                    Close();

                }

                catch (Exception ex)

                {

                    Fail(ex);

                }
                break;
            case Mode.Install:
                await InstallAsync();
                break;
            case Mode.Retry:
                await CheckAsync();
                break;
            // Busy taps do nothing; the emblem is also disabled while busy.
            default:
                break;

        }

    }



    /// <summary>
    /// Reports a finished update or install and switches to Play.
    /// </summary>
    private void Done(UpdateResult r)

    {

        // Up to date only when nothing was updated or deleted. Otherwise the count and the byte
        // total, formatted by UpdateEngine.Fmt, go into the "updated" text.
        Final(
            () => r.Updated == 0 && r.Deleted == 0
                ? Loc.Get("uptodate")
                : Loc.Get("updated", r.Updated, UpdateEngine.Fmt(r.Bytes)),

            fraction: 1, detail: "");

        SetMode(Mode.Play);

    }



    /// <summary>
    /// Shows the error in red, offers Retry, and appends the full exception to a log beside the
    /// client.
    /// </summary>
    private void Fail(Exception ex)

    {

        // The text function captures the exception, so a later language change rebuilds the
        // message around the same ex.Message.
        Final(() => Loc.Get("error", ex.Message), null, null, error: true);

        SetMode(Mode.Retry);



        try

        {

            // The log goes to _updater/updater.log under the client folder; the folder is created
            // first.
            var log = Path.Combine(_cfg.ClientDir, "_updater", "updater.log");

            Directory.CreateDirectory(Path.GetDirectoryName(log)!);

            File.AppendAllText(log, $"[{DateTime.Now:s}] {ex}\n");

        }

        catch

        {

        }

    }





    /// <summary>
    /// Copies the manifest's launcher info onto the server card and buttons, then starts status and
    /// news loading without awaiting them.
    /// </summary>
    private void ApplyLauncherInfo(Manifest m)

    {

        var li = m.Launcher;

        // A manifest without launcher info falls back to "Interlude" and a dash.
        _chronicle.Text = li?.Chronicle ?? "Interlude";

        _rates.Text = li?.Rates ?? "—";

        // The community button is hidden unless the manifest gives a URL that IsWebUrl accepts.
        _community.IsVisible = LauncherInfo.IsWebUrl(li?.CommunityUrl);

        // Not awaited, so the check goes on while the server is polled.
        _ = RefreshStatusAsync();



        // News loads once per language; a later check leaves the cards as they are.
        if (!_newsLoaded)

        {

            _newsLoaded = true;

            _ = LoadNewsAsync(li?.NewsUrl);

        }

    }



    /// <summary>
    /// Polls the game server from the manifest's status host and port. It runs after each manifest
    /// fetch and on each 60-second tick.
    /// </summary>
    private async Task RefreshStatusAsync()

    {

        var li = _manifest?.Launcher;

        var host = li?.StatusHost;

        // With no host, the card shows a dash and a muted dot and skips the network.
        if (string.IsNullOrEmpty(host)) { _online.Text = "—"; _dot.Fill = TextMuted; return; }



        // A non-empty host could only come from a non-null li, so the null-forgiving operator
        // holds here.
        var up = await ServerStatus.IsOnlineAsync(host, li!.StatusPort);

        _online.Text = up ? "Online" : "Offline";

        _online.Foreground = up ? Green : Red;

        _dot.Fill = up ? Green : Red;

    }



    /// <summary>
    /// Fills the news strip from the feed URL. Only the most recent call may write cards, so a slow
    /// older load cannot overwrite a newer language.
    /// </summary>
    private async Task LoadNewsAsync(string newsUrl)

    {

        // Claims the newest load number; any earlier call still waiting now sees a mismatch.
        var load = ++_newsLoad;

        // Clears the grid at once, before any await. The strip is empty until this load or a newer
        // one fills it.
        _news.Children.Clear();

        // A missing URL shows "none" at once, with no request.
        if (string.IsNullOrWhiteSpace(newsUrl)) { _news.Children.Add(Placeholder(Loc.Get("news_none"))); return; }



        try

        {

            // Every {lang} becomes the current code before resolving against the base. With code
            // "en", "news/{lang}.json" becomes "news/en.json" under the base; an absolute URL
            // replaces the base entirely.
            var url = new Uri(BaseUri(), newsUrl.Replace("{lang}", Loc.Lang)).ToString();

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            // The feed request has a 10-second limit of its own.
            var feed = await NewsFeed.FetchAsync(_http, url, timeout.Token);

            // A newer load (a language change) started meanwhile and owns the grid now.
            if (load != _newsLoad) return;

            // Takes the first three items, matching the grid's three columns.
            foreach (var item in feed.Items.Take(3)) _news.Children.Add(NewsCard(item));

            // An empty feed shows the "none" placeholder instead of a blank strip.
            if (_news.Children.Count == 0) _news.Children.Add(Placeholder(Loc.Get("news_none")));

        }

        catch

        {

            // A failed stale load also leaves the grid to the newer one; only the current load
            // shows the error.
            if (load != _newsLoad) return;

            _news.Children.Clear();

            _news.Children.Add(Placeholder(Loc.Get("news_error")));
        }

    }



    /// <summary>
    /// Opens a web link in the default browser. Anything IsWebUrl rejects, including null, is
    /// ignored.
    /// </summary>
    private void OpenUrl(string url)

    {

        if (!LauncherInfo.IsWebUrl(url)) return;

        // Shell execution hands the URL to the system's default handler. Failures are swallowed,
        // so a bad link does nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }

    }



    /// <summary>
    /// Opens the client folder in Windows Explorer from the settings panel; any failure to start it
    /// is ignored.
    /// </summary>
    private void OpenFolder()

    {

        try

        {

            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };

            // ArgumentList passes the path as one argument, so spaces in the folder name need no
            // quoting.
            psi.ArgumentList.Add(_cfg.ClientDir);

            Process.Start(psi);

        }

        catch { }

    }



    /// <summary>
    /// States of the play emblem. Busy is the first member, so it is the value a new window starts
    /// in.
    /// </summary>
    private enum Mode
    {

        Busy,

        Play,

        Install,

        Retry,

    }
}
