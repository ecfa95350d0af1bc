/*
 * Renders one drive's health as a stack of cards: a verdict card with export buttons, the current
 * health values with change columns, wear figures for SSDs, history charts over a chosen period,
 * the drive's raw SMART table and the verdict rules. Update receives each LiveData snapshot and
 * rebuilds everything only when the snapshot stamp, the selected drive or the licence state
 * differs from the last build. Resetting _stamp to -1 forces the next Update to rebuild, which
 * happens on licence change and whenever the page is shown. Chart period pills refill only the
 * chart panel, while drive pills rebuild the whole page from the last stored snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Spindle.Core;

namespace Spindle.Ui;

public sealed class DrivePage : PageBase
{
  /// <summary>
  /// Id of the drive to show; it is static and public, so it outlives page instances. When no drive
  /// matches it, Rebuild falls back to the first drive and writes that Id back here.
  /// </summary>
  public static long Selected;

  public override string Title => "Drive details";
  readonly StackPanel _body = new();
  /// <summary>
  /// _stamp is the Stamp of the last rendered snapshot, set to -1 to force a rebuild; _shown is the
  /// drive Id last rendered.
  /// </summary>
  long _stamp = -1, _shown;
  bool _full;
  /// <summary>
  /// Chart period in days, where 0 means all stored history.
  /// </summary>
  int _days = 30;

  static readonly (string Label, int Days)[] Periods = new[] { ("7 days", 7), ("30 days", 30), ("1 year", 365), ("All", 0) };

  public DrivePage()
  {
    Content = _body;
    Licensing.Changed += () => _stamp = -1;
  }

  public override void Shown()
  {
    _stamp = -1;
    // The limited version allows at most 7 days of history, so "All" (0), 30 and 365 are pulled
    // back to 7.
    if (!Licensing.Full && (_days == 0 || _days > 7)) _days = 7;
  }

  LiveData _data;

  public override void Update(LiveData d)
  {
    // Kept so a drive pill click can rebuild from the latest snapshot rather than the one captured
    // when the pills were made.
    _data = d;
    if (d.Stamp == _stamp && Selected == _shown && _full == Licensing.Full) return;
    Rebuild(d);
  }

  void Rebuild(LiveData d)
  {
    _stamp = d.Stamp;
    _full = Licensing.Full;
    _body.Children.Clear();
    // Falls back to the first drive when Selected matches none, and shows the empty-state card
    // when there are no drives or that drive has no reading.
    var v = d.Drives.FirstOrDefault(x => x.D.Id == Selected) ?? d.Drives.FirstOrDefault();
    if (v is null || v.Latest is null)
    {
      Add(Kit.Card(Kit.T("No drives have been read yet.", 13, Kit.Dim), 16)); return;
    }
    // Writing the shown Id back keeps Selected equal to _shown, so the check in Update does not
    // trigger another rebuild on the next snapshot.
    _shown = Selected = v.D.Id;
    var r = v.Latest;

    if (d.Drives.Count > 1)
      Add(Kit.Pills(d.Drives.Select((x, i) => (x.Name + (x.Present ? "" : " (not connected)"), i)).ToArray(),
        d.Drives.IndexOf(v), i => { Selected = d.Drives[i].D.Id; if (_data is not null) Rebuild(_data); }));

    SolidColorBrush c = Kit.VerdictColor(v.V.Level);
    var dot = Kit.Dot(c);
    dot.Margin = new Thickness(0, 0, 10, 0);
    var head = new StackPanel();
    head.Children.Add(Kit.Inline(dot, Kit.T(v.V.Label, 26, c, true)));
    // The first finding, when present, takes the reason's place as the main line; the remaining
    // findings follow as bullets.
    var reason = Kit.T(v.V.Findings.Count > 0 ? v.V.Findings[0].Text : v.V.Reason, 14, null, false, true);
    reason.Margin = new Thickness(0, 8, 0, 0);
    head.Children.Add(reason);
    foreach (var f in v.V.Findings.Skip(1))
    {
      var finding = Kit.T("•  " + f.Text, 13, Kit.Dim, false, true);
      finding.Margin = new Thickness(0, 5, 0, 0);
      head.Children.Add(finding);
    }
    // Parts that come out empty, such as a missing serial or firmware, are dropped before joining,
    // so no stray separators appear.
    var facts = Kit.T(string.Join("  ·  ", new[]
    {
      v.D.Model, v.Subtitle,
      v.D.Serial == "" ? "" : "serial " + v.D.Serial,
      v.D.Firmware == "" ? "" : "firmware " + v.D.Firmware,
    }.Where(s => s != "")), 12, Kit.Dim, false, true);
    facts.Margin = new Thickness(0, 12, 0, 0);
    head.Children.Add(facts);

    // Both exports need the full version; otherwise the button navigates to the Licence page
    // instead.
    var csv = Kit.Quiet("Export to CSV", () => { if (Licensing.Full) ExportCsv(v); else Kit.Navigate?.Invoke("Licence"); });
    var pdf = Kit.Quiet("Save report as PDF", () => { if (Licensing.Full) ExportPdf(v, d); else Kit.Navigate?.Invoke("Licence"); });
    pdf.Margin = new Thickness(0, 8, 0, 0);
    // Recreated on each rebuild, so an earlier save message disappears when the page rebuilds, and
    // Say writes to the current block.
    _saved = Kit.T("", 12, Kit.Good, false, true);
    _saved.Margin = new Thickness(0, 8, 0, 0);
    _saved.MaxWidth = 190;
    var side = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
    side.Children.Add(csv); side.Children.Add(pdf); side.Children.Add(_saved);
    var card = new DockPanel();
    DockPanel.SetDock(side, Dock.Right);
    card.Children.Add(side);
    card.Children.Add(head);
    Add(Kit.Card(card, 20));

    // A drive that gave no health data gets only an explanation, and nothing below this point is
    // built.
    if (!r.Readable)
    {
      Add(Kit.Titled("Why there is nothing more to show",
        Kit.T("Spindle only shows what a drive itself reports. This one gave no health data, so there are no values, charts or estimates for it, and no guesses in their place. Windows still reports its capacity and free space, which are on the Volumes page.", 13, Kit.Dim, false, true)));
      return;
    }

    var first = v.Recent.FirstOrDefault(x => x.Readable);
    // 2505600 seconds is 29 × 86400; when the oldest readable recent reading is at least that old,
    // the fourth column is headed "In the last 30 days".
    bool earlier = first is not null && r.Ts - first.Ts >= 2505600; // 29 days
    // The spare threshold is dropped as its own row because its value is appended to the
    // available spare's text in Shown.
    var cols = Col.For(v.D.Kind).Where(c => c != Col.SpareThreshold).ToArray();

    // Formats one value for the "Now" column; for available spare, a present threshold of 10
    // appends " (warns at 10%)".
    string Shown(int c)
    {
      if (r[c] is not double t) return "Not reported by this drive";
      string s = Col.Format(c, t);
      if (c == Col.Spare && r[Col.SpareThreshold] is double th) s += $" (warns at {th:0}%)";
      return s;
    }

    // True only for failure-predicting columns whose value is present at both points and strictly
    // larger now; it turns the change cells red.
    bool Grew(int c, double? was) =>
      Col.Predictive.Contains(c) && r[c] is double now && was is double old && now > old;

    // Each row holds the label, the current value, the change since the previous reading, the
    // change since the first readable recent reading, and the meaning; a change cell is blank when
    // the value is missing or the first reading is not older than the latest.
    var attrRows = cols.Select(c => new[]
    {
      Col.Label(c), Shown(c),
      r[c] is not null ? Report.Delta(c, r[c], v.Previous?[c]) : "",
      r[c] is null || first is null || first.Ts >= r.Ts ? "" : Report.Delta(c, r[c], first[c]),
      Col.Meaning(c),
    }).ToList();
    // The fourth header reads "Since" plus the first reading's day and month, or "Earlier" when
    // there is no older readable reading.
    var table = new Table(new[] { ("Value", 1.45, false), ("Now", 1.25, false),
        ("Since last check", 1.0, false), (!earlier
          ? (first is null || first.Ts >= r.Ts ? "Earlier" : $"Since {Fmt.Local(first.Ts):d MMM}")
          : "In the last 30 days", 1.0, false),
        ("What it means", 3.4, false) });
    table.Wrap = new[] { 0, 1, 4 }; // wrap the name and explanation rather than running off the card
    // The "Now" column is red for a failing self-check (PredictFail 1), Windows health 2 or any
    // nonzero critical warning, uses the watch colour for any positive failure-predicting counter
    // except CRC, and is faint when the value is missing.
    table.SetRows(attrRows,
      (row, c) => c switch
      {
        0 => Kit.Fg,
        1 => r[cols[row]] is not double value ? Kit.Faint
          : (cols[row] == Col.PredictFail && value == 1) || (cols[row] == Col.WinHealth && value == 2) || (cols[row] == Col.CriticalWarning && value != 0) ? Kit.Bad
          : Col.Predictive.Contains(cols[row]) && cols[row] != Col.Crc && value > 0 ? Kit.Watch
          : Kit.Fg,
        2 => Grew(cols[row], v.Previous?[cols[row]]) ? Kit.Bad : Kit.Dim,
        3 => Grew(cols[row], first?[cols[row]]) ? Kit.Bad : Kit.Dim,
        _ => Kit.Dim,
      }, "Nothing to show yet.");
    string when = $"Read {Fmt.Ago(d.Now - r.Ts)} ({Fmt.Local(r.Ts):ddd d MMM, HH:mm}) through: {r.Source}.";
    Add(Kit.Titled("Health values",
      Kit.Stack(12, table, Kit.T(when, 12, Kit.Faint, false, true))));

    if (Kind.IsSsd(v.D.Kind))
    {
      // The life estimate uses every stored reading for this drive up to the latest one.
      var life = Health.Life(App.Data.Readings(v.D.Id, 0, r.Ts));
      var lifeStat = new Stat("Life used", 24);
      // Life used switches to the watch colour at 90% or above.
      lifeStat.Set(r[Col.PctUsed] is { } u ? $"{u:0}%" : "Not reported",
        color: r[Col.PctUsed] is not { } uv ? Kit.Faint : uv >= 90 ? Kit.Watch : null);
      var writtenStat = new Stat("Total data written", 24);
      writtenStat.Set(r[Col.Written] is { } written ? Fmt.Size(written) : "Not reported",
        color: r[Col.Written] is null ? Kit.Faint : null);
      var remaining = new Stat("Estimated life remaining", 24);
      string lifeNote;
      if (!Licensing.Full)
      {
        remaining.Set("Full version", color: Kit.Faint);
        lifeNote = "The remaining-life estimate is part of the full version.";
      }
      else if (life.DaysLeft is { } dl)
      {
        // Anything beyond 20 years is shown as such; otherwise the approximate text gets a capital
        // first letter. The end date caps the days at 36500, keeping the date within about a
        // century of today.
        remaining.Set(dl > 20 * 365.25 ? "More than 20 years" : char.ToUpperInvariant(Fmt.About(dl)[0]) + Fmt.About(dl)[1..]);
        lifeNote = $"Life used rose by {life.Rise:0} percentage points over the {life.SpanDays:0} days Spindle has been recording. " +
                   $"At that rate the drive reaches the end of its rated write life around {DateTime.Now.AddDays(Math.Min(dl, 36500)):MMMM yyyy}. " +
                   "This is the wear trend carried forward, not a prediction of failure: drives often outlast their rating, and can fail early for other reasons.";
      }
      else
      {
        remaining.Set("Not yet", color: Kit.Faint);
        lifeNote = life.Why;
      }
      Add(Kit.Titled("Wear", Kit.Stack(12,
        Kit.Row(lifeStat, writtenStat, remaining),
        Kit.T(lifeNote, 12.5, Kit.Dim, false, true))));
    }

    var charts = new StackPanel();
    // _days persists across rebuilds; the pills change it and refill only the chart panel.
    var tabs = Kit.Pills(Periods, _days, days => { _days = days; FillCharts(charts, v, d); });
    FillCharts(charts, v, d);
    Add(Kit.Stack(10, tabs, charts));

    if (r.Table.Count > 0)
    {
      var smart = new Table(new[] { ("ID", 0.4d, false), ("Attribute", 2.2, false), ("Value", 0.6, true),
          ("Worst", 0.6, true), ("Threshold", 0.7, true), ("Raw", 1.4, true) });
      // A threshold below zero shows as a dash, and the Value cell turns red only when the
      // threshold is positive and the value has fallen to it or below.
      smart.SetRows(r.Table.Select(a => new[] { a.Id.ToString(), SmartName(a.Id), a.Value.ToString(),
          a.Worst.ToString(), a.Threshold < 0 ? "–" : a.Threshold.ToString(), a.Raw.ToString("#,0") }).ToList(),
        (row, c) => c == 2 && r.Table[row].Threshold > 0 && r.Table[row].Value <= r.Table[row].Threshold ? Kit.Bad : null,
        "Nothing to show yet.");
      Add(Kit.Titled("The drive's own SMART table  ·  exactly as reported", Kit.Stack(12, smart,
        Kit.T("Value and Worst are the drive's own 1 to 253 scores, where higher is better and reaching the threshold means failure. " +
          "Raw is the underlying count; its meaning for IDs not named here is set by the drive's maker, and Spindle does not interpret those.", 12, Kit.Faint, false, true))));
    }

    Add(Kit.Titled("How the verdict is decided", Kit.T(
      "Back up now: the drive's own self-check fails, Windows calls the drive unhealthy, an NVMe critical warning is raised, a count of bad sectors or unrecoverable errors rose in the last 7 days, or the rated write life or spare capacity is used up.\n" +
      "Watch: a bad-sector or error count is above zero but holding steady, new cable (CRC) errors appeared in the last 30 days, 90% of the rated write life is used, spare capacity is near its threshold, or the temperature is above your limit.\n" +
      "Healthy: none of the above. A healthy verdict is not a guarantee; drives can fail without warning, so keep backups either way.", 12.5, Kit.Dim, false, true)));
  }

  void Add(FrameworkElement el)
  {
    // Every card after the first gets a 14-pixel gap above it.
    if (_body.Children.Count > 0) el.Margin = new Thickness(0, 14, 0, 0);
    _body.Children.Add(el);
  }

  void FillCharts(StackPanel host, DriveView v, LiveData d)
  {
    host.Children.Clear();
    // In the limited version, periods other than 7 days show a lock card instead of charts.
    if (!Licensing.Full && (_days == 0 || _days > 7))
    { host.Children.Add(Kit.Locked("History beyond 7 days is")); return; }
    long now = d.Now;
    long first = App.Data.FirstReading();
    // "All" starts at the first stored reading but never later than a day ago, so the axis always
    // spans at least 24 hours. When first is 0 (no readings), it starts a day back. For example,
    // with now=1000000 and first=990000, from becomes 913600.
    long from = _days == 0 ? Math.Min(first == 0 ? now - 86400 : first, now - 86400) : now - (long)_days * 86400;
    // Only readable rows are charted; col maps missing values to NaN so each series stays aligned
    // with ts.
    var rows = App.Data.Readings(v.D.Id, from, now).Where(x => x.Readable).ToList();
    var ts = rows.Select(x => x.Ts).ToArray();
    double[] col(int c) => rows.Select(x => x[c] ?? double.NaN).ToArray();
    bool any(int c) => rows.Any(x => x[c] is not null);

    double limit = Health.TempLimit(v.D, d.Cfg);
    if (any(Col.Temp))
    {
      var t = col(Col.Temp);
      // The axis top covers both the limit and the hottest reading plus 5, rounded up to a
      // multiple of 20: with a limit of 55 and a peak of 48, max(55, 48) + 5 = 60 gives 60.
      Chart("Temperature", new LineChart
      {
        Format = x => $"{x:0} °C",
        YMax = Math.Ceiling((Math.Max(limit, t.Where(x => !double.IsNaN(x)).DefaultIfEmpty(0).Max()) + 5) / 20) * 20,
        Ref = limit, RefLabel = $"your limit, {limit:0} °C",
      }, new ChartSeries { Stroke = Kit.Orange, Values = t, Fill = true });
    }

    // NVMe drives chart media errors only; other drives chart up to five counters, each with its
    // own colour, keeping only those with data.
    var ss = (v.D.Kind == Kind.Nvme
        ? new[] { (Col.MediaErrors, Kit.Bad) }
        : new[] { (Col.Realloc, Kit.Bad), (Col.Pending, Kit.Orange),
          (Col.OfflineUnc, Kit.Pink), (Col.ReportedUnc, Kit.Blue), (Col.Crc, Kit.Teal) })
      .Where(c => any(c.Item1)).ToArray();
    if (ss.Length > 0)
    {
      // A floor of 4 keeps small counts from filling the chart height; above that, null leaves the
      // axis to the chart.
      double ymax = ss.SelectMany(c => col(c.Item1)).Where(x => !double.IsNaN(x)).DefaultIfEmpty(0).Max();
      Chart("Failure-predicting counters  ·  flat lines at zero are what a healthy drive looks like",
        new LineChart { Format = x => x.ToString("#,0.#"), YMax = ymax < 4 ? 4 : null },
        ss.Select(c => new ChartSeries { Name = Col.Label(c.Item1), Stroke = c.Item2, Values = col(c.Item1) }).ToArray());
    }

    if (v.D.Kind == Kind.Nvme && any(Col.UnsafeShutdowns))
    {
      double ymax = col(Col.UnsafeShutdowns).Where(x => !double.IsNaN(x)).DefaultIfEmpty(0).Max();
      Chart("Unsafe shutdowns", new LineChart { Format = x => x.ToString("#,0.#"), Height = 150,
          YMax = ymax < 4 ? 4 : null },
        new ChartSeries { Stroke = Kit.Blue, Values = col(Col.UnsafeShutdowns) });
    }

    // The axis is at least 20 and rounds the peak up to a multiple of 20, so a peak of 33% gives
    // 40.
    if (any(Col.PctUsed))
      Chart("Life used", new LineChart { Format = x => $"{x:0.#}%", Height = 160,
          YMax = Math.Max(20, Math.Ceiling(col(Col.PctUsed).Where(x => !double.IsNaN(x)).DefaultIfEmpty(0).Max() / 20) * 20) },
        new ChartSeries { Stroke = Kit.Accent, Values = col(Col.PctUsed), Fill = true });

    if (any(Col.Written))
      Chart("Total data written", new LineChart { Format = Fmt.Size, FloatMin = true, Height = 160 },
        new ChartSeries { Stroke = Kit.Teal, Values = col(Col.Written) });

    // Placeholder when no chart was added for the period.
    if (host.Children.Count == 0) host.Children.Add(Kit.Card(Kit.T("No readings in this period yet.", 13, Kit.Dim), 16));

    // Every chart shares the same timestamps and range, so the charts line up; each after the
    // first gets a 14-pixel gap.
    void Chart(string title, LineChart chart, params ChartSeries[] series)
    {
      chart.Set(ts, from, now, series);
      var titled = Kit.Titled(title, chart);
      if (host.Children.Count > 0) titled.Margin = new Thickness(0, 14, 0, 0);
      host.Children.Add(titled);
    }
  }

  /// <summary>
  /// Model text for file names: each non-alphanumeric becomes a dash and dashes are trimmed from
  /// the ends, so "ABC 1TB/X" gives "ABC-1TB-X".
  /// </summary>
  static string FileName(Drive d) => new string(d.Model.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

  /// <summary>
  /// Exports every stored reading for the drive; cancelling the dialog does nothing, the file is
  /// UTF-8 with a byte-order mark, and failures appear in the status line.
  /// </summary>
  void ExportCsv(DriveView v)
  {
    var dlg = new Microsoft.Win32.SaveFileDialog
    {
      FileName = $"spindle-{FileName(v.D)}-{DateTime.Now:yyyy-MM-dd}.csv",
      Filter = "CSV file (*.csv)|*.csv",
      DefaultExt = ".csv"
    };
    if (dlg.ShowDialog() != true) return;
    try
    {
      var rows = App.Data.Readings(v.D.Id, 0, Fmt.Now);
      File.WriteAllText(dlg.FileName, Report.Csv(v.D, rows), new System.Text.UTF8Encoding(true));
      Say($"Saved {rows.Count:#,0} readings.");
    }
    catch (Exception e) { Say("Could not save: " + e.Message, true); }
  }

  /// <summary>
  /// The life estimate uses readings up to the latest one, and each volume's fill text comes from
  /// its last 30 days of history. Latest is non-null here because the buttons are only built after
  /// that check.
  /// </summary>
  void ExportPdf(DriveView v, LiveData d)
  {
    var dlg = new Microsoft.Win32.SaveFileDialog
    {
      FileName = $"spindle-report-{FileName(v.D)}-{DateTime.Now:yyyy-MM-dd}.pdf",
      Filter = "PDF document (*.pdf)|*.pdf",
      DefaultExt = ".pdf"
    };
    if (dlg.ShowDialog() != true) return;
    try
    {
      var before = App.Data.Readings(v.D.Id, 0, v.Latest!.Ts);
      var vols = v.Volumes.Select(x => (x, Health.Fill(App.Data.VolumeHistory(x.Name, d.Now - 86400 * 30)).Text)).ToList();
      File.WriteAllBytes(dlg.FileName, Report.Pdf(v.D, v.Latest!, v.Previous, v.V, Health.Life(before), vols,
        Environment.MachineName, Licensing.Version));
      Say("Report saved.");
    }
    catch (Exception e) { Say("Could not save: " + e.Message, true); }
  }

  TextBlock _saved = Kit.T("", 12, Kit.Good, false, true);

  /// <summary>
  /// Shows a save result beside the export buttons, in red for failures and green otherwise.
  /// </summary>
  void Say(string text, bool problem = false)
  {
    _saved.Text = text;
    _saved.Foreground = problem ? Kit.Bad : Kit.Good;
  }

  /// <summary>
  /// Names for common ATA SMART attribute IDs; any other ID is labelled maker-specific.
  /// </summary>
  static string SmartName(int id) => id switch
  {
    1 => "Read error rate",
    3 => "Spin-up time",
    4 => "Start/stop count",
    5 => "Reallocated sectors",
    7 => "Seek error rate",
    9 => "Power-on hours",
    10 => "Spin retry count",
    12 => "Power cycle count",
    184 => "End-to-end error",
    187 => "Reported uncorrectable errors",
    188 => "Command timeout",
    190 => "Airflow temperature",
    192 => "Power-off retract count",
    193 => "Load cycle count",
    194 => "Temperature",
    196 => "Reallocation events",
    197 => "Current pending sectors",
    198 => "Offline uncorrectable sectors",
    199 => "Interface CRC errors",
    _ => "Maker-specific",
  };
}
