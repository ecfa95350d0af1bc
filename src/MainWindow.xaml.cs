using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Mint.Client;
using Spindle.Core;
using Spindle.Ui;

namespace Spindle;

/// <summary>
/// The whole window is built in code. Pages, nav buttons and the side bar are plain elements, so
/// the order they are added in is their layout order.
/// </summary>
public sealed class MainWindow : Window
{
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(26, 0, 14, 0) };
    readonly TextBlock _title = Kit.T("", 22, bold: true);
    readonly TextBlock _machine = Kit.T("", 12.5, Kit.Dim);
    readonly TextBlock _status = Kit.T("Starting…", 12, Kit.Dim, wrap: true);
    readonly Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, bold: true);
    PageBase? _current;
    LiveData? _last;
    public bool Quitting;

    public MainWindow()
    {
        // The minimum width keeps the fixed 212px side column from crowding the page column.
        Title = "Spindle"; Width = 1180; Height = 800; MinWidth = 940; MinHeight = 600;
        Background = Kit.Bg; FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        Page("Overview", "\uE80F", new OverviewPage());
        Page("Drive", "\uEDA2", new DrivePage());
        Page("Volumes", "\uE8B7", new VolumesPage());
        Page("Space", "\uE8AB", new SpacePage());
        Page("Alerts", "\uEA8F", new AlertsPage());
        Page("Settings", "\uE713", new SettingsPage());
        Page("Licence", "\uE8D7", new LicencePage());
        // Pages navigate through Kit.Navigate, so their navigation also passes through Go and the
        // licence lock.
        Kit.Navigate = Go;

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo());
        var name = Kit.T("Spindle", 19, bold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);

        var nav = new StackPanel();
        foreach (var b in _nav.Values) nav.Children.Add(b);

        var status = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        status.Children.Add(_statusDot); status.Children.Add(_status);

        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        // ShowLicence calls ApplyLock, which reads _nav, so every page must be registered before
        // this line.
        Licensing.Changed += ShowLicence; ShowLicence();

        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        // In a DockPanel the last child fills the remaining space. The nav has to be added after
        // the bottom-docked status and licence label so it takes what is left.
        side.Children.Add(brand); side.Children.Add(status); side.Children.Add(_licence); side.Children.Add(nav);

        var head = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        _machine.VerticalAlignment = VerticalAlignment.Bottom;
        _machine.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(_machine, Dock.Right);
        // The right-docked machine label goes in before the title so the title fills the rest.
        head.Children.Add(_machine); head.Children.Add(_title);
        var main = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        main.Children.Add(head); main.Children.Add(_scroll);

        var grid = new Grid { Background = Kit.Bg };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var divider = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        grid.Children.Add(side);
        grid.Children.Add(divider);
        Grid.SetColumn(main, 1);
        grid.Children.Add(main);
        Content = grid;

        // Checking the button raises Checked, which calls Show and sets the first page.
        _nav["Overview"].IsChecked = true;
        // When unlicensed, ApplyLock redirects from Overview to Licence, so the window opens on
        // Licence.
        ApplyLock();

        // Windows paints its own title bar. Telling it we are dark stops it drawing a
        // light-grey strip across the top of a deliberately dark window.
        SourceInitialized += (_, _) => TitleBar();
        Kit.ThemeChanged += TitleBar;
        // Closing only hides the window. The app keeps running until Quitting is set.
        Closing += (_, e) => { if (!Quitting) { e.Cancel = true; Hide(); } };
        try
        {
            // The window takes its icon from the executable. A failure just leaves the default
            // icon.
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ico != null) Icon = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    /// <summary>The product mark, drawn at 30px, so it sits in line with the wordmark.</summary>
    static UIElement Logo()
    {
        var img = new Image
        {
            Width = 30, Height = 30,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/spindle.png")),
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    void ShowLicence()
    {
        var s = Licensing.Status;
        // The chevron marks a status that needs action and hints that the label can be clicked.
        _licence.Text = Licensing.ShortLabel(s) + (s.CanRun ? "" : "  ›");
        _licence.Foreground = s.State == LicenceState.Licensed ? Kit.Dim : s.CanRun ? Kit.Accent : Kit.Watch;
        ApplyLock();
        // Redraws the current page with the last data so it reflects the new licence state.
        if (_last != null && IsVisible) _current?.Update(_last);
    }

    /// <summary>Without a licence there is only one thing to do, so that is the only thing
    /// the window offers.</summary>
    bool _locked;

    void ApplyLock()
    {
        _locked = !Licensing.Full;
        foreach (var (key, b) in _nav)
        {
            if (key == "Licence") continue;
            b.IsEnabled = !_locked;
            b.Opacity = _locked ? 0.4 : 1;
        }
        // Skipped while _current is null, which is during construction. The first Show happens
        // afterwards.
        if (_locked && _current != null && _current != _pages["Licence"]) Go("Licence");
    }

    public IEnumerable<string> PageKeys => _pages.Keys;
    public FrameworkElement? PageContent => _scroll.Content as FrameworkElement;
    public double ViewportHeight => _scroll.ViewportHeight;

    /// <summary>
    /// When the button is already checked, setting IsChecked raises no event, so Show is called
    /// directly.
    /// </summary>
    public void Go(string key) { if (_locked) key = "Licence"; if (_nav.TryGetValue(key, out var b)) { if (b.IsChecked == true) Show(key); else b.IsChecked = true; } }

    void Show(string key)
    {
        _current = _pages[key];
        _title.Text = _current.Title;
        // A page that sits flush with the window reads as having been knocked over by the
        // scroll bar, so it keeps clear of the edge on the side the bar is on.
        var clear = new Border { Padding = new Thickness(0, 0, 12, 26) };
        // A page is kept between visits, and WPF allows only one parent. It has to be detached
        // from its old wrapper before it is re-wrapped.
        if (_current.Parent is Border b) b.Child = null;
        clear.Child = _current;
        _scroll.Content = clear;
        _scroll.ScrollToTop();
        _current.Shown();
        if (_last != null) _current.Update(_last);
    }

    public void OnData(LiveData d)
    {
        _last = d;
        var s = d.Snap;
        _machine.Text = $"{Environment.MachineName}  ·  {DateTime.Now:ddd d MMM, HH:mm}";
        // What is driving it only when Spindle is actually checking. Behind a trial the
        // dot would say a background process was running when nothing was.
        _statusDot.Fill = _locked || !d.Recording ? Kit.Watch : s.Mode == "service" ? Kit.Good : Kit.Watch;
        _status.Text = _locked ? "A licence is needed to use Spindle"
            : !d.Recording ? "Not checking"
            : s.Checking ? "Reading the drives…"
            : (s.Mode == "service" ? "Checking in the background" : "Checking while Spindle is open")
            + (s.LastCheck > 0 ? "\nLast check " + Fmt.Ago(d.Now - s.LastCheck) : "");
        // A trial ending is reached on a clock, not through anything this window did,
        // so the label stops being right without a single event telling it so.
        var label = Licensing.ShortLabel(Licensing.Status);
        // A prefix test, because the label may carry a trailing "  ›". When the label has changed,
        // ShowLicence redraws the page instead.
        if (!_licence.Text.StartsWith(label)) { ShowLicence(); return; }
        if (IsVisible) _current?.Update(d);
    }

    /// <summary>
    /// Sends the dark or light title bar to the OS for the theme in force, so the caption matches
    /// the window rather than keeping whatever it was when the window opened. Called when the
    /// window is realised and again on every theme change.
    /// </summary>
    void TitleBar()
    {
        try
        {
            var h = new WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;
            int dark = Kit.Dark ? 1 : 0;
            // Attribute 20 is tried first. A nonzero result falls back to 19, for systems that
            // only accept the older attribute number.
            if (DwmSetWindowAttribute(h, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(h, 19, ref dark, sizeof(int));
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    void Page(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        var b = new RadioButton { Content = page.Title, Tag = glyph,
            Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        // The buttons share one group, so checking one unchecks the rest, and only the newly
        // checked button runs Show.
        b.Checked += (_, _) => Show(key);
        _nav[key] = b;
    }
}
