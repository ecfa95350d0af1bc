using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Spindle.Core;
using Spindle.Ui;

namespace Spindle;

public partial class App : Application
{
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    MainWindow _window;
    System.Windows.Forms.NotifyIcon _tray;
    Mutex _single;
    CancellationTokenSource _recorderStop;
    Thread _recorderThread;
    bool _polling;
    int _polls;
    string _balloonPage = "Alerts";
    public static Db Data { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing the settings window must not quit the app: the tray owns the lifetime.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // A bad page is skipped with a note in the log, not allowed to take the app down.
        DispatcherUnhandledException += (_, ex) => { Log.Write("UI: " + ex.Exception); ex.Handled = true; };
        _single = new Mutex(true, @"Local\Spindle.Dashboard", out bool first);
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Spindle.Dashboard.Show");
        // The index is used below to read the folder that follows the flag. A trailing --shot with
        // no folder falls through to a normal start.
        int shotArg = Array.IndexOf(e.Args, "--shot");    // Only for screenshots: show even with --tray.
        // A second copy started with --shot does not defer to the running one. It goes on to take
        // its own screenshots.
        if (!first && shotArg < 0) { show.Set(); Shutdown(); return; }   // Already running: bring it forward.
        // Only the first instance listens. The event is AutoReset, so each Set from a second
        // launch wakes this loop once. The loop thread is a background thread, so it does not keep
        // the process alive.
        if (first) new Thread(() => { while (show.WaitOne()) Dispatcher.BeginInvoke((Action)ShowWindow); }) { IsBackground = true }.Start();
        Data = new Db();
        Licensing.Reload();
        if (e.Args.Contains("--light")) Kit.ThemeOverride = "light";   // Screenshots in either theme.
        if (e.Args.Contains("--dark")) Kit.ThemeOverride = "dark";
        Kit.ApplyTheme();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, a) =>
        { if (a.Category == Microsoft.Win32.UserPreferenceCategory.General) Dispatcher.BeginInvoke((Action)Kit.ApplyTheme); };
        _window = new MainWindow();
        // Screenshot mode returns before the tray, the poll timer and the autostart setup, so none
        // of them run in that mode.
        if (shotArg >= 0 && shotArg + 1 < e.Args.Length) { Screenshots(e.Args[shotArg + 1]); return; }
        SetupTray();
        SettingsPage.AutostartFirstRun();

        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        Poll();
        if (!e.Args.Contains("--tray")) ShowWindow();
        _ = LicenceBackground();
    }

    /// <summary>Silent licence refresh and update check. Never shows an error dialog: no network,
    /// Mint down or a bad key must leave Spindle exactly as it was.</summary>
    async Task LicenceBackground()
    {
        try
        {
            var mint = await Licensing.Client.RefreshAsync();
            Licensing.Set(mint.Status);
            // The 20-second wait spaces the update check after the refresh, away from startup.
            await Task.Delay(TimeSpan.FromSeconds(20));
            var ch = await Licensing.Client.CheckForUpdateAsync();
            if (ch.Update is { } u)
            {
                Licensing.PendingUpdate = u;
                // A click on the balloon should open the Licence page, not Alerts. A later alert
                // balloon switches it back.
                _balloonPage = "Licence";
                _tray?.ShowBalloonTip(10000, "Spindle " + u.Version + " is available",
                    "Open Spindle and go to Licence to install it.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (Mint.Client.MintUnreachableException) { }
        catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }
    }

    /// <summary>The running update asks for this before it replaces the files: goodbye, normally.</summary>
    public static void QuitForUpdate() => ((App)Current).Quit();

    void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>Tell the scanner to check now instead of waiting out its sleep; the next heartbeat leads.</summary>
    public static void RequestCheck()
    {
        // Only a paying app commands the service to check: a trial or expired Spindle must not tell a licensed
        // machine's recorder to change. Licensing was already read on the UI thread at startup.
        if (Licensing.Full)
            Data.SetState("check_request", new CheckRequest { Ts = Fmt.Now });
    }

    void SetupTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open Spindle", null, (_, _) => ShowWindow());
        menu.Items.Add("Check drives now", null, (_, _) => RequestCheck());
        menu.Items.Add("Exit", null, (_, _) => Quit());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "Spindle",
            Visible = true,
            ContextMenuStrip = menu
        };
        try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath); }
        catch { _tray.Icon = System.Drawing.SystemIcons.Application; }
        _tray.MouseClick += (_, a) => { if (a.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow(); };
        // The page comes from whichever balloon was shown last, either alerts or the update
        // notice.
        _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window.Go(_balloonPage); };
    }

    void Quit()
    {
        // The timer stops first so that no poll can start a new recorder while this one is
        // shutting down.
        _timer.Stop();
        _recorderStop?.Cancel();
        // The join waits at most three seconds. The thread is a background thread, so Shutdown
        // still ends the process if it has not finished.
        _recorderThread?.Join(3000);
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        // Quitting is set before Close so the window closes for real.
        _window.Quitting = true;
        _window.Close();
        Shutdown();
    }

    static volatile bool _stale;          // A page just saved its settings: fetch fresh, not from the cache.
    static LiveData _cache;
    static long _cacheCheck, _cacheAt;

    /// <summary>The settings just changed on a page: the next data read must not come from the cache.</summary>
    public static void Invalidate() => _stale = true;

    /// <summary>The heartbeat is read fresh on every call, so the recording status stays live. The drive model
    /// is rebuilt only when the scanner finished a new check, the settings changed, or five minutes passed;
    /// otherwise the cached one is reused.</summary>
    static LiveData Read()
    {
        long now = Fmt.Now;
        var snap = Data.GetState<Snapshot>("live");
        // The heartbeat counts as live for 20 seconds. With the timer at 3 seconds, several polls
        // in a row see the same snapshot before it goes stale.
        bool recording = snap is not null && now - snap.Ts < 20;    // Recording, not merely the service being up.
        long check = snap?.LastCheck ?? 0;
        var prev = _cache;
        // The fast path rebuilds LiveData around the cached model so that Snap, Recording and Now
        // stay current. Stamp stays the same, which tells the window that the drive model did not
        // change.
        if (prev is not null && !_stale && check == _cacheCheck && now - _cacheAt < 300)
            return new LiveData { Snap = snap, Recording = recording, Now = now, Stamp = prev.Stamp, Cfg = prev.Cfg,
                                  Drives = prev.Drives, Volumes = prev.Volumes };
        // This is cleared before the settings are loaded. If a page saves again during the
        // rebuild, the flag is set again, and the next read still comes back fresh.
        _stale = false;
        var cfg = Data.LoadSettings();
        var vols = Data.LatestVolumes();                     // One indexed query, grouped by drive below.
        var allDrives = Data.Drives();
        // Presence is measured against the newest LastSeen of any drive, not the clock. So when
        // nothing has recorded for a day, the drives seen in the last run still count as present.
        long liveSince = allDrives.Count == 0 ? 0 : allDrives.Max(d => d.LastSeen);
        var views = new List<DriveView>();
        foreach (var d in allDrives)
        {
            var latest = Data.Latest(d.Id);
            if (latest is null) continue;
            var v = new DriveView { D = d, Latest = latest, Previous = Data.Before(d.Id, latest.Ts),
                Present = d.LastSeen >= liveSince - 7200 };   // Seen within two hours of the newest drive still counts.
            v.Volumes = v.Present ? vols.Where(x => x.DriveId == d.Id).ToList()
                                  : new List<VolumeRow>();    // A stale volume from last week is misleading.
            v.Recent = Data.Readings(d.Id, latest.Ts - 31 * 86400, latest.Ts);   // 31 days: the trend needs a comparison from before the window.
            v.V = Health.Evaluate(d, latest, v.Recent, cfg);
            views.Add(v);
        }
        // These are recorded only after a full rebuild, so a cache hit never moves the five-minute
        // window forward.
        _cacheCheck = check; _cacheAt = now;
        // Present drives first, then by disk number.
        _cache = new LiveData
        { Snap = snap, Recording = recording, Now = now, Stamp = (prev?.Stamp ?? 0) + 1, Cfg = cfg,
          Volumes = vols,
          Drives = views.OrderByDescending(v => v.Present).ThenBy(v => v.D.DiskNumber).ToList() };
        return _cache;
    }

    /// <summary>Which alert types are switched on for this person; any other kind always is.</summary>
    static bool Enabled(Settings cfg, string kind) => kind switch
    {
        "counter" => cfg.AlertCounters,
        "verdict" => cfg.AlertVerdict,
        "temp" => cfg.AlertTemp,
        "space" => cfg.AlertSpace,
        _ => true
    };

    async void Poll()
    {
        // A slow read must never start a second one on top: that is just reads nobody uses.
        if (_polling) return;
        _polling = true;
        try
        {
            // Reading blocks on disk, so it runs off the UI thread; the alert queue is drained there too.
            var (data, raised) = await Task.Run(() => (Read(), Data.TakeUnshownAlerts()));
            _polls++;
            // Waiting for three polls, about six seconds after the first, gives a running scanner
            // time to write its heartbeat before a second recorder is started. The IsAlive test
            // keeps the app to one recorder thread of its own.
            if (!data.Recording && _polls >= 3 && Licensing.Full && (_recorderThread is null || !_recorderThread.IsAlive))
                StartRecorder();   // The scanner might be disabled or uninstalled: keep the app's own recording alive.
            _window.OnData(data);
            if (_tray is not null)
            {
                var present = data.Drives.Where(v => v.Present).ToList();
                // This is -1 when no drive is present, and that case takes the plain "Spindle"
                // text. A worst level of 0 means every present drive is at level 0.
                int worst = present.Count == 0 ? -1 : present.Max(v => v.V.Level);
                string tip = !Licensing.Full ? "Spindle  ·  licence needed"
                    : present.Count == 0 ? "Spindle"
                    : worst > Verdict.Healthy ? "Spindle  ·  " + Verdict.Name(worst) + ": " + present.First(v => v.V.Level == worst).D.Model
                                : $"Spindle  ·  {present.Count} drive{(present.Count == 1 ? "" : "s")}, {(present.All(v => v.V.Level == Verdict.Healthy) ? "all healthy" : "some not readable")}";
                // The cut at 120 leaves a margin under the limit.
                _tray.Text = tip.Length > 120 ? tip[..120] : tip;   // NotifyIcon text is limited to 127 characters.
            }
            // Alerts that are switched off, unlicensed, or more than six hours old (21600 seconds)
            // are discarded, not kept for later. The worst alert goes in the balloon, and ties are
            // broken by Id.
            var alerts = raised
                .Where(a => Licensing.Full && Enabled(data.Cfg, a.Kind) && data.Now - a.Ts < 21600)
                .OrderByDescending(a => a.Severity).ThenBy(a => a.Id).ToList();
            if (alerts.Count > 0)
            {
                var a = alerts[0];
                string more = alerts.Count == 1 ? ""
                    : $" (And {alerts.Count - 1} more alert{(alerts.Count == 2 ? "" : "s")}; open Spindle to see them.)";
                _balloonPage = "Alerts";
                Log.Write($"Notification: {a.Title} | {a.Message}{more}");
                _tray?.ShowBalloonTip(15000, a.Title, a.Message + more,
                    a.Severity >= 2 ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Warning);
            }
        }
        catch (Exception ex) { Log.Write("Poll: " + ex.Message); }
        finally { _polling = false; }
    }

    /// <summary>Either the scanner service is not installed or it does not write the heartbeat right now.</summary>
    void StartRecorder()
    {
        _recorderStop = new CancellationTokenSource();
        var token = _recorderStop.Token;
        _recorderThread = new Thread(() => new Recorder("app").Run(token))
        { IsBackground = true, Name = "Spindle recorder" };
        _recorderThread.Start();
    }

    /// <summary>Development only: walk every page saving a window capture. Pages that scroll are captured twice.</summary>
    async void Screenshots(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            _window.Show();
            if (!Read().Recording)
            {
                StartRecorder();
                // This waits up to 20 seconds. The first four passes, 2 seconds, skip the check,
                // so an earlier snapshot cannot end the wait before the new recorder has started.
                for (int i = 0; i < 40; i++)        // The first reading makes it healthy; do not photograph Busy.
                {
                    if (i >= 4)
                    {
                        var s = Data.GetState<Snapshot>("live");
                        if (s is { Checking: false, LastCheck: > 0 }) break;
                    }
                    await Task.Delay(500);
                }
            }
            // Recording may have started during the wait, so the first page must not use a model
            // cached before it.
            Invalidate();
            // ToList takes a copy of the keys before the loop starts going through the pages.
            foreach (var key in _window.PageKeys.ToList())
            {
                _window.Go(key);
                var data = Read();
                _window.OnData(data);
                if (key == "Drive")
                {
                    for (int i = 0; i < data.Drives.Count; i++)
                    {
                        DrivePage.Selected = data.Drives[i].D.Id;
                        Invalidate();               // Cached data was built for the old selection.
                        _window.OnData(Read());
                        await Task.Delay(500);
                        Capture(Path.Combine(folder, $"Drive-{i + 1}.png"));
                    }
                    continue;
                }
                // The Space page needs longer to settle than the rest.
                await Task.Delay(key == "Space" ? 7000 : 500);
                Capture(Path.Combine(folder, key + ".png"));
            }
        }
        catch (Exception e) { Log.Write("Screenshots: " + e); }
        // Cleanup runs even after a failed capture, so the recorder is stopped before the process
        // ends.
        _recorderStop?.Cancel();
        _recorderThread?.Join(3000);
        _window.Quitting = true;
        Shutdown();
    }

    void Capture(string file)
    {
        // The first shot is the window content as laid out on screen.
        var root = (FrameworkElement)_window.Content;
        root.UpdateLayout();
        static void Shot(System.Windows.Media.Visual visual, double width, double height, string path, FrameworkElement root)
        {
            // The bitmap size is in device pixels. At 150% scaling, an 800-wide window renders
            // 1200 pixels wide.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(root);
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(width * dpi.DpiScaleX), (int)(height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(visual);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var fs = File.Create(path);
            png.Save(fs);
        }
        Shot(root, root.ActualWidth, root.ActualHeight, file, root);
        var content = _window.PageContent;
        // The extra 1 gives tolerance for rounding in layout, so a page that just fits is not
        // captured twice.
        if (content is not null && content.ActualHeight > _window.ViewportHeight + 1)
        {
            // Tall page: also the whole-content image, so review does not need a scroll per page.
            var full = new System.Windows.Media.DrawingVisual();
            using (var dc = full.RenderOpen())
            {
                // The background is painted first so the margins match the theme. The content is
                // drawn at offset (20,10), which leaves 20 on each side and 10 above and below.
                dc.DrawRectangle(Kit.Bg, null, new Rect(0, 0, content.ActualWidth + 40, content.ActualHeight + 20));
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(content)
                    { Stretch = System.Windows.Media.Stretch.None }, null,
                    new Rect(20, 10, content.ActualWidth, content.ActualHeight));
            }
            Shot(full, content.ActualWidth + 40, content.ActualHeight + 20,
                Path.ChangeExtension(file, null) + "-full.png", root);
        }
    }
}
