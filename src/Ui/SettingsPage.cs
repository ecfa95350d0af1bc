/*
 * Lets the user edit alert switches and temperature and free-space limits, choose start at
 * sign-in, install counting and theme, and see facts about the installation. Shown copies the
 * stored settings into the controls and arms Save. Save checks all three numeric boxes before it
 * writes a new Settings and calls App.Invalidate. The start-at-sign-in and counting boxes take
 * effect on click, apart from Save. Update refreshes the About table only when at least 15 of
 * LiveData.Now's units have passed since its last refresh.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Spindle.Core;

namespace Spindle.Ui;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Per-user Run key. A value stored here starts the program at sign-in, and both AutostartOn
    /// and SetAutostart read and write this key.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Stays false until Shown has filled the controls, so a Save before that returns without
    /// writing empty boxes over the stored settings.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Time of the last About refresh. Shown resets it to 0 so the next Update rebuilds the table
    /// at once.
    /// </summary>
    private long _aboutAt;

    private readonly CheckBox _counters = Check(
        "A failure-predicting counter rises between two checks (reallocated, pending or uncorrectable sectors, CRC errors, media errors)");
    private readonly CheckBox _verdict = Check("A drive's verdict changes to watch or back up now");
    private readonly CheckBox _temp = Check("A drive runs hotter than its limit");
    private readonly CheckBox _space = Check("A volume falls below its free-space limit");
    private readonly TextBox _hdd = Box();
    private readonly TextBox _ssd = Box();
    private readonly TextBox _free = Box();
    private readonly CheckBox _autostart = Check("Start Spindle in the notification area when I sign in");
    private readonly CheckBox _counting = Check("Send an anonymous daily install count");
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, false, true);
    /// <summary>
    /// Two columns, label and value, with only the value column (index 1) wrapping.
    /// </summary>
    private readonly Table _about = new(("", 1, false), ("", 3, false)) { Wrap = [1] };

    public override string Title => "Settings";

    private static CheckBox Check(string text)
    {
        return new CheckBox
        {
            Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = Kit.Fg
            },
            Margin = new Thickness(0, 0, 0, 10),
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    private static TextBox Box() => new() { Width = 56 };

    /// <summary>
    /// Strings become dim 13-point text and elements are used as they are, each centred with an
    /// 8-unit gap after it. The (string) cast throws for any other part type.
    /// </summary>
    private static FrameworkElement Line(params object[] parts)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 0, 0, 12)
        };
        foreach (var part in parts)
        {
            var element = part as FrameworkElement ?? Kit.T((string)part, 13, Kit.Dim);
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(element);
        }
        return panel;
    }

    public SettingsPage()
    {
        var save = new Button
        {
            Content = "Save",
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 96
        };
        save.Click += (_, _) => Save();

        // These two apply as soon as they are clicked and are not part of Save.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _counting.Click += (_, _) => Licensing.Client.SetInstallCountingEnabled(
            _counting.IsChecked == true);

        // Their bottom margin is cleared because the Stack(8) that holds them already spaces its
        // children.
        _autostart.Margin = new Thickness(0);
        _counting.Margin = new Thickness(0);

        var privacy = new Hyperlink(new Run("Privacy policy"))
        { NavigateUri = new Uri("https://vendor.example/privacy"), Foreground = Kit.Accent };
        // Opens the link through the shell in the default browser, disposes the process handle at
        // once, and logs any failure instead of throwing.
        privacy.RequestNavigate += (_, e) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
        };
        var counting = new TextBlock
        {
            FontSize = 12,
            Foreground = Kit.Faint,
            TextWrapping = TextWrapping.Wrap
        };
        counting.Inlines.Add("It sends only a random ID, the app version and whether Spindle is on trial or licensed. ");
        counting.Inlines.Add(privacy);

        _saved.VerticalAlignment = VerticalAlignment.Center;

        // Stored "light" maps to pill 1 and "dark" to pill 2. Any other value selects pill 0, and
        // picking pill 0 stores "system".
        var theme = Kit.ThemeChoice;
        var themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)],
            theme == "light" ? 1 : theme == "dark" ? 2 : 0,
            i => Kit.ThemeChoice = i == 2 ? "dark" : i == 1 ? "light" : "system");

        Content = Kit.Stack(14,
            Kit.Titled("Windows notifications  ·  show one when",
                Kit.Stack(0, _counters, _verdict, _temp,
                    Line("Limit for hard disks", _hdd, "°C", "    for solid-state drives", _ssd, "°C"),
                    _space,
                    Line("Limit", _free, "% of the volume free"),
                    Kit.T("Every alert is recorded on the Alerts page whether or not its notification is on. The temperature limits also decide when a drive's verdict becomes \"watch\".",
                        12, Kit.Faint, false, true))),
            Kit.Row(14, [0.3, 2], save, _saved),
            Kit.Titled("Appearance", themes),
            Kit.Titled("Start-up", Kit.Stack(8,
                _autostart,
                Kit.T("Checks are made by Spindle's background service whether or not this is on. This window only needs to be running for notifications to appear.",
                    12, Kit.Faint, false, true))),
            Kit.Titled("Privacy", Kit.Stack(8, _counting, counting)),
            Kit.Titled("About this installation", _about));
    }

    public override void Shown()
    {
        // Runs on every display, so edits that were not saved are dropped. Format "0" rounds 55.6
        // to "56", while "0.#" shows a free-space limit of 12.5 as "12.5".
        var cfg = App.Data.LoadSettings();
        _counters.IsChecked = cfg.AlertCounters;
        _verdict.IsChecked = cfg.AlertVerdict;
        _temp.IsChecked = cfg.AlertTemp;
        _space.IsChecked = cfg.AlertSpace;
        _hdd.Text = cfg.TempLimitHdd.ToString("0");
        _ssd.Text = cfg.TempLimitSsd.ToString("0");
        _free.Text = cfg.FreeSpacePct.ToString("0.#");
        _autostart.IsChecked = AutostartOn();
        _counting.IsChecked = Licensing.Client.IsInstallCountingEnabled;
        _saved.Text = "";
        _loaded = true;
        _aboutAt = 0;
    }

    private void Save()
    {
        if (!_loaded) return;

        // Check every value before anything is written.
        var limits = new (TextBox box, double min, double max)[]
        {
            (_hdd, 30, 80), (_ssd, 30, 100), (_free, 1, 50)
        };
        // Filled in table order: 0 is the hard-disk limit, 1 the solid-state limit and 2 the
        // free-space percentage. Entering "85" for hard disks fails the 30–80 range, shows "Enter
        // a number from 30 to 80", focuses that box and returns before any write. Parsing uses the
        // current culture.
        var values = new double[limits.Length];
        for (var i = 0; i < limits.Length; i++)
        {
            if (!double.TryParse(limits[i].box.Text.Trim(), out values[i]) ||
                values[i] < limits[i].min || values[i] > limits[i].max)
            {
                _saved.Foreground = Kit.Bad;
                _saved.Text = $"\"{limits[i].box.Text}\" is not valid. Enter a number from {limits[i].min:0} to {limits[i].max:0}.";
                limits[i].box.Focus();
                return;
            }
        }

        App.Data.SaveSettings(new Settings
        {
            AlertCounters = _counters.IsChecked == true,
            AlertVerdict = _verdict.IsChecked == true,
            AlertTemp = _temp.IsChecked == true,
            AlertSpace = _space.IsChecked == true,
            TempLimitHdd = values[0],
            TempLimitSsd = values[1],
            FreeSpacePct = values[2]
        });
        App.Invalidate();
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved. Verdicts use the new limits straight away; alerts use them from the next check.";
    }

    public override void Update(LiveData d)
    {
        // Throttle: the table is rebuilt only when at least 15 units have passed since the last
        // rebuild.
        if (d.Now - _aboutAt < 15) return;
        _aboutAt = d.Now;

        var snap = d.Snap;
        // Shows "Not checking" when not recording or when there is no snapshot. Mode "service"
        // gets the hourly text. Any other mode reads as window-only, and the SATA note is added
        // only when the process is not elevated.
        var recording = d.Recording
            ? snap == null ? "Not checking" :
              snap.Mode == "service" ? "Background service: checks every hour and at start-up, even when nobody is signed in" :
              "This window only: checks stop when Spindle is closed" +
              (snap.Elevated ? "." : ", and SATA drives cannot be read without the service.") +
              " Install with the setup program for round-the-clock checks."
            : "Not checking";

        // A first reading of 0 means nothing has been recorded. In that case the History row shows
        // "No readings yet" in place of a count and date.
        var first = App.Data.FirstReading();
        _about.SetRows(
        [
            ["Version", Licensing.Version],
            ["Licence", Licensing.ShortLabel(Licensing.Status)],
            ["Checking", recording],
            ["History", first == 0 ? "No readings yet" :
                $"{App.Data.ReadingCount():#,0} readings since {Fmt.Local(first):d MMM yyyy}, kept permanently"],
            ["Data file", Paths.DbFile],
            ["Data size", Fmt.Size(Db.FileSize())]
        ],
            (_, c) => c == 0 ? Kit.Dim : Kit.Fg,
            "Nothing to show yet.");
    }

    public static bool AutostartOn()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Counts as on whenever the value exists, whatever its content. A missing key gives null,
        // so the result is false.
        return key?.GetValue("Spindle") != null;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that spaces in it survive, and --tray is passed on.
            // DeleteValue with false does not throw when the value is absent. Errors are only
            // logged, so the checkbox can show a state that was not applied until Shown reads the
            // registry again.
            if (on) key.SetValue("Spindle", $"\"{Environment.ProcessPath}\" --tray");
            else key.DeleteValue("Spindle", false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>
    /// Turns start at sign-in on once for installed copies; the choice is recorded,
    /// so turning it off later is kept.
    /// </summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // The copy counts as installed only when an uninstaller file sits next to the
            // executable.
            var installed = File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));
            if (!installed) return;

            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Spindle");
            // The marker makes this run once. It is written before autostart is enabled, so a
            // later opt-out is never undone. Any exception is swallowed silently.
            if (key.GetValue("AutostartSet") != null) return;
            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
