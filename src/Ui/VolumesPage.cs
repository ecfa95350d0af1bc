/*
 * Shows every volume as a card with a usage meter, size figures, a fill-up estimate and, when the
 * period is not restricted, a free-space history chart. Update stores the latest LiveData and
 * rebuilds only when its stamp or the licence state has changed. Period pills and licence changes
 * force a rebuild. Export writes the full recorded history of the shown volumes to CSV. AlertsPage
 * lists the recorded alerts with a note on which notifications are on, refreshed at most once
 * every 15 units.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Spindle.Core;

namespace Spindle.Ui;

/// <summary>Free space of every volume, with its recorded history and a CSV export.</summary>
public sealed class VolumesPage : PageBase
{
    /// <summary>
    /// A day count of 0 means all recorded history.
    /// </summary>
    private static readonly (string label, int days)[] Periods =
        [("7 days", 7), ("30 days", 30), ("1 year", 365), ("All", 0)];

    private readonly StackPanel _body = new();
    private readonly WrapPanel _pills;
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good);
    /// <summary>
    /// Set to -1 to force the next Update to rebuild.
    /// </summary>
    private long _stamp = -1;
    private int _days = 30;
    /// <summary>
    /// Licence state at the last rebuild, so a licence change rebuilds even when the data stamp is
    /// the same.
    /// </summary>
    private bool _full;
    /// <summary>
    /// The last data seen, kept so that a pill click or an export can work between updates. While
    /// it is null, a pill click only stores the period.
    /// </summary>
    private LiveData? _data;

    public override string Title => "Volumes";

    public VolumesPage()
    {
        var export = Kit.Quiet("Export to CSV", () =>
        {
            // Without a full licence the button opens the Licence page instead of exporting.
            if (Licensing.Full) Export();
            else Kit.Navigate?.Invoke("Licence");
        });
        export.HorizontalAlignment = HorizontalAlignment.Right;

        _pills = Kit.Pills(Periods, _days, days =>
        {
            _days = days;
            if (_data != null) Rebuild(_data);
        });

        _saved.VerticalAlignment = VerticalAlignment.Center;
        _saved.Margin = new Thickness(0, 0, 14, 0);

        var header = new DockPanel();
        // Export is added first and so sits rightmost, with the status text left of it and the
        // pills filling the rest.
        DockPanel.SetDock(export, Dock.Right);
        DockPanel.SetDock(_saved, Dock.Right);
        header.Children.Add(export);
        header.Children.Add(_saved);
        header.Children.Add(_pills);

        Content = Kit.Stack(10, header, _body);

        Licensing.Changed += () => _stamp = -1;
    }

    public override void Shown()
    {
        _stamp = -1;
        _saved.Text = "";

        // An unlicensed user with a period longer than 7 days, or All, is moved back to the first
        // pill, which is 7 days.
        if (!Licensing.Full && (_days == 0 || _days > 7) &&
            _pills.Children[0] is RadioButton week) week.IsChecked = true;
    }

    public override void Update(LiveData d)
    {
        _data = d;
        if (d.Stamp == _stamp && _full == Licensing.Full) return;
        Rebuild(d);
    }

    private void Rebuild(LiveData d)
    {
        _stamp = d.Stamp;
        _full = Licensing.Full;
        _body.Children.Clear();

        if (d.Volumes.Count == 0)
        {
            _body.Children.Add(Kit.Card(Kit.T("No volumes have been read yet.",
                13, Kit.Dim), 16));
            return;
        }

        // In this restricted case a lock banner is shown, every chart is left out and the estimate
        // text is replaced.
        var trial = !Licensing.Full && (_days == 0 || _days > 7);
        if (trial) _body.Children.Add(Kit.Locked(
            "History beyond 7 days is"));

        var now = d.Now;
        var first = App.Data.FirstReading();
        // With All, the range starts at the first reading but reaches back at least one day, or
        // exactly one day when there are no readings. With 30 days, from is now − 2,592,000.
        var from = _days == 0 ? Math.Min(first == 0 ? now - 86400 : first, now - 86400)
            : now - _days * 86400L;
        foreach (var v in d.Volumes)
        {
            var free = v.FreePct;
            // The drive can be missing, and then the detail line shows only the file system.
            var drive = d.Drives.FirstOrDefault(x => x.D.Id == v.DriveId);

            var name = Kit.T(v.Name + (v.Label == "" ? "" : "  " + v.Label), 16, null, true, false);
            var detail = Kit.T(string.Join("  ·  ", new[]
                    { v.Fs, drive == null ? "" : "on " + drive.D.Model }
                .Where(s => s != "")), 12, Kit.Dim);

            // The meter shows the percentage used. With a limit of 10%, free space of 8% shows as
            // bad, 15% as watch and 25% as accent.
            var meter = new Meter(10).Set(100 - free,
                free < d.Cfg.FreeSpacePct ? Kit.Bad :
                free < d.Cfg.FreeSpacePct * 2 ? Kit.Watch : Kit.Accent);
            meter.Margin = new Thickness(0, 12, 0, 0);

            var line = Kit.T($"{Fmt.Size(v.Free)} free of {Fmt.Size(v.Size)}  ·  {free:0.#}% free",
                13.5, free < d.Cfg.FreeSpacePct ? Kit.Bad : null);
            line.Margin = new Thickness(0, 8, 0, 0);

            // Fetches at least 30 days of history so the estimate has a month of data even for the
            // 7-day view. The chart below trims it to from.
            var fill = App.Data.VolumeHistory(v.Name, Math.Min(from, now - 30 * 86400L));
            var estimate = Kit.T(Licensing.Full ? Health.Fill(fill).Text :
                "The estimate of when this volume fills up is part of the full version.",
                12.5, Kit.Dim, false, true);
            estimate.Margin = new Thickness(0, 4, 0, 0);

            var stack = new StackPanel();
            stack.Children.Add(name);
            stack.Children.Add(detail);
            stack.Children.Add(meter);
            stack.Children.Add(line);
            stack.Children.Add(estimate);

            if (!trial)
            {
                var series = fill.Where(x => x.Ts >= from).ToList();
                var chart = new LineChart
                {
                    Height = 170, FloatMin = true, Format = Fmt.Size,
                    Margin = new Thickness(0, 14, 0, 0)
                };
                chart.Set(series.Select(x => x.Ts).ToArray(), from, now,
                    [new ChartSeries { Name = "Free space", Stroke = Kit.Accent,
                        Values = series.Select(x => (double)x.Free).ToArray() }]);
                stack.Children.Add(chart);
            }

            var card = Kit.Card(stack, 18);
            // Every card after the first child, including one that follows the lock banner, gets a
            // top gap.
            if (_body.Children.Count > 0) card.Margin = new Thickness(0, 14, 0, 0);
            _body.Children.Add(card);
        }
    }

    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"spindle-volumes-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Exports every recorded reading (from 0) for the volumes in the last data, whatever
            // the period. With no data the file has no readings. It is written as UTF-8 with a
            // byte-order mark.
            var rows = (_data?.Volumes ?? []).SelectMany(v =>
                App.Data.VolumeHistory(v.Name, 0)).ToList();
            File.WriteAllText(dialog.FileName, Report.VolumesCsv(rows),
                new UTF8Encoding(true));
            _saved.Foreground = Kit.Good;
            _saved.Text = $"Saved {rows.Count:#,0} readings.";
        }
        catch (Exception e)
        {
            _saved.Foreground = Kit.Bad;
            _saved.Text = "Could not save: " + e.Message;
        }
    }
}

/// <summary>The alert history: every event, whether or not a notification was shown.</summary>
public sealed class AlertsPage : PageBase
{
    private readonly Table _table = new(
        ("When", 1.1, false), ("Alert", 2.2, false), ("Details", 4, false))
    { Wrap = [1, 2] };
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, false, true);
    /// <summary>
    /// Time of the last refresh. Shown resets it to 0 so the next Update rebuilds at once.
    /// </summary>
    private long _loadedAt;

    public override string Title => "Alerts";

    public AlertsPage()
    {
        Content = Kit.Stack(14,
            Kit.Card(_note, 16),
            Kit.Titled("Alert history  ·  kept permanently", _table));
    }

    public override void Shown() => _loadedAt = 0;

    public override void Update(LiveData d)
    {
        if (d.Now - _loadedAt < 15) return;
        _loadedAt = d.Now;

        var cfg = d.Cfg;
        var on = new List<string>();
        if (cfg.AlertCounters) on.Add("rising failure counters");
        if (cfg.AlertVerdict) on.Add("verdict changes");
        if (cfg.AlertTemp) on.Add("temperature above the limit");
        if (cfg.AlertSpace) on.Add("low free space");
        // Without a full licence the licence message replaces the list of enabled alert types.
        _note.Text = !Licensing.Full
            ? "Alerts are recorded here, but Windows notifications for them are part of the full version."
            : on.Count == 0
                ? "All Windows notifications are switched off in Settings. Alerts are still recorded here."
                : "Windows notifications are on for: " + string.Join(", ", on) +
                  ". They appear while Spindle is running in the notification area; change them in Settings.";

        // The colour callback looks up rows by row index, so the table rows must keep the same
        // order as this list.
        var rows = App.Data.Alerts(200);
        _table.SetRows(rows.Select(a => new[]
        {
            Fmt.Local(a.Ts).ToString("ddd d MMM yyyy, HH:mm"), a.Title, a.Message
        }).ToList(),
            (r, c) => c == 1
                ? rows[r].Severity >= 2 ? Kit.Bad : Kit.Watch
                : Kit.Dim,
            "No alerts so far. One is recorded when a failure-predicting counter rises, a verdict changes to watch or back up now, a drive runs hotter than its limit, or a volume runs low on space.");
    }
}
