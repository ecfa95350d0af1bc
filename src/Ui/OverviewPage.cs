/*
 * Builds the overview page: a row of three stat cards (drive count with a verdict summary, last
 * check, next check beside a button that calls App.RequestCheck), a notice card that appears when
 * the snapshot's mode is not "service", and a body of drive cards, volume free-space meters and a
 * table of drives that are not present. Update refreshes the stats and the notice on every call,
 * but rebuilds the body only when the LiveData stamp differs from the one kept in _stamp. Shown
 * sets _stamp to -1, so the next Update rebuilds the body. Clicking a drive card sets
 * DrivePage.Selected to that drive's id and navigates to "Drive", while clicking the free-space
 * card navigates to "Volumes".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Spindle.Core;

namespace Spindle.Ui;

/// <summary>
/// The front page. What you look at first on a working day: is anything wrong, and when does it
/// look again. The check times are refreshed on every update, whether or not a check has just run.
/// </summary>
public sealed class OverviewPage : PageBase
{
    readonly Stat _summary = new("Drives", 24);
    readonly Stat _last = new("Last check", 24);
    readonly Stat _next = new("Next check", 24);
    readonly Border _notice;
    readonly TextBlock _noticeText = Kit.T("", 13, wrap: true);
    /// <summary>Cards are only rebuilt when what they show changes, so the page doesn't twitch once a second.</summary>
    readonly StackPanel _body = new();
    /// <summary>
    /// Stamp of the data the body was last built from; -1 makes the first Update after construction
    /// rebuild, unless d.Stamp is itself -1.
    /// </summary>
    long _stamp = -1;

    public override string Title => "Overview";

    public OverviewPage()
    {
        var checkNow = Kit.Quiet("Check now", App.RequestCheck);
        checkNow.HorizontalAlignment = HorizontalAlignment.Right;
        checkNow.VerticalAlignment   = VerticalAlignment.Center;
        // checkNow is added first and docked right, so _next, the last child, fills the remaining
        // width.
        var nextStack = new DockPanel();
        DockPanel.SetDock(checkNow, Dock.Right);
        nextStack.Children.Add(checkNow);
        nextStack.Children.Add(_next);
        var icon = new TextBlock { Text = "\uE7BA", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18, Foreground = Kit.Watch, Margin = new Thickness(0, 1, 14, 0) };
        // Docked left, so _noticeText, the last child, takes the rest of the width and wraps
        // there.
        DockPanel.SetDock(icon, Dock.Left);
        _notice = Kit.Card(new DockPanel
        {
            Children =
            {
                icon,
                _noticeText,
            },
        });

        Content = Kit.Stack(14, Kit.Row(Kit.Card(_summary), Kit.Card(_last), Kit.Card(nextStack)), _notice, _body);
    }

    /// <summary>
    /// Forgets the drawn stamp, so the body is rebuilt on the next Update even if the data has not
    /// changed.
    /// </summary>
    public override void Shown() => _stamp = -1;

    public override void Update(LiveData d)
    {
        var snap = d.Snap;
        // Only present drives are counted and drawn as cards; absent ones go to the table at the
        // end of Update.
        var shown = d.Drives.Where(v => v.Present).ToList();
        // Any level other than back up now, watch or not readable counts as healthy in the summary.
        int bad = shown.Count(v => v.V.Level == Verdict.BackUp), watch = shown.Count(v => v.V.Level == Verdict.Watch), error = shown.Count(v => v.V.Level == Verdict.Unknown);

        var parts = new List<string>();
        if (bad > 0)   parts.Add($"{bad} to back up now");
        if (watch > 0) parts.Add($"{watch} to watch");
        if (error > 0) parts.Add($"{error} not readable");
        // Healthy is the remainder, and its wording depends on the other parts: 4 drives with 1 to
        // back up gives "1 to back up now · 3 healthy", 1 drive with nothing wrong gives
        // "healthy", and 3 such drives give "all healthy".
        int fine = shown.Count - bad - watch - error;
        if (fine > 0)  parts.Add(parts.Count == 0 ? (fine == 1 ? "healthy" : "all healthy") : $"{fine} healthy");
        // Shows "–" when no drive is present. The colour is Bad when any drive needs backing up,
        // else Watch when any needs watching, else null.
        _summary.Set(shown.Count == 0 ? "–" : $"{shown.Count} drive{(shown.Count == 1 ? "" : "s")}",
                     string.Join("  ·  ", parts),
                     bad > 0 ? Kit.Bad : watch > 0 ? Kit.Watch : null);

        // A LastCheck of zero or less counts as never checked, and both lines fall back to "–" and
        // null.
        _last.Set(snap != null && snap.LastCheck > 0 ? Fmt.Ago(d.Now - snap.LastCheck) : "–",
                  snap != null && snap.LastCheck > 0 ? Fmt.Local(snap.LastCheck).ToString("ddd d MMM, HH:mm") : null);
        // Assumes Snap is non-null whenever Recording is true. An overdue check is clamped to
        // zero, so a NextCheck behind Now still reads "in " plus Fmt.Span(0).
        _next.Set(!d.Recording ? "–" : snap!.Checking ? "Now" : "in " + Fmt.Span(Math.Max(0, snap.NextCheck - d.Now)),
                  d.Recording ? "every hour, and at start-up" : null);

        // No note while not recording. If the mode is not "service" and the snapshot is not
        // elevated, the longer note also explains SATA reads. If it is elevated, the shorter note
        // is used. In service mode there is no note.
        string note = !d.Recording ? "" :
            snap!.Mode != "service" && !snap.Elevated
                ? "Spindle's background service is not running. Without it, drives are only checked while this window is open, and SATA drives cannot be read at all, because reading them needs administrator rights. Install Spindle with its setup program to fix both."
            : snap.Mode != "service"
                ? "Spindle's background service is not running, so drives are only checked while this window is open. Install Spindle with its setup program for round-the-clock checks."
                : "";
        _noticeText.Text = note;
        // An empty note collapses the card, so it takes no space in the stack.
        _notice.Visibility = note == "" ? Visibility.Collapsed : Visibility.Visible;

        if (d.Stamp == _stamp) return;                                   // numbers above still advance; cards don't need it
        _stamp = d.Stamp;
        // Everything below is rebuilt from scratch: drive cards, volume rows and the table of
        // absent drives.
        _body.Children.Clear();

        if (shown.Count == 0)
        {
            // Recording separates a first read that is still running from no reading at all.
            _body.Children.Add(Kit.Card(Kit.T(d.Recording ? "Reading the drives for the first time…"
                                                          : "No drives have been read yet.", 13, Kit.Dim), 16));
            return;
        }

        // Two to a row.
        for (int i = 0; i < shown.Count; i += 2)
        {
            // With 3 drives, i=0 gives a row of cards 0 and 1, and i=2 gives card 2 plus an empty
            // Border. A lone drive gets no filler.
            var pair = shown.Skip(i).Take(2).Select(DriveCard).ToList();
            if (pair.Count == 1 && shown.Count > 1) pair.Add(new Border());     // keep the one card at half width
            var row = Kit.Row(pair.ToArray());
            // The first row has no top gap; each later row sits 14 below the one before it.
            row.Margin = new Thickness(0, i == 0 ? 0 : 14, 0, 0);
            _body.Children.Add(row);
        }

        // Free space on each volume.
        if (d.Volumes.Count > 0)
        {
            var grid = new StackPanel();
            foreach (var v in d.Volumes)
            {
                double pct = v.FreePct;
                // The meter fills by the used share, 100 − pct. With FreeSpacePct 10, 5% free is
                // Bad, 15% is Watch and 25% is Accent; the text beside it turns Bad only below
                // 10%.
                var meter = new Meter(8).Set(100 - pct, pct < d.Cfg.FreeSpacePct ? Kit.Bad : pct < d.Cfg.FreeSpacePct * 2 ? Kit.Watch : Kit.Accent);
                meter.VerticalAlignment = VerticalAlignment.Center;
                var row = Kit.Row(16, new[] { 1d, 2, 1.6 },
                    Kit.T(v.Name + (v.Label == "" ? "" : "  " + v.Label), 13),
                    meter,
                    Kit.T($"{Fmt.Size(v.Free)} free of {Fmt.Size(v.Size)}  ·  {pct:0.#}% free", 12.5, pct < d.Cfg.FreeSpacePct ? Kit.Bad : Kit.Dim));
                row.Margin = new Thickness(0, grid.Children.Count == 0 ? 0 : 12, 0, 0);
                grid.Children.Add(row);
            }
            var card = Kit.Titled("Free space", grid);
            card.Margin = new Thickness(0, 14, 0, 0);
            card.Cursor = Cursors.Hand;
            // Does nothing when Kit.Navigate is null.
            card.MouseLeftButtonUp += (_, _) => Kit.Navigate?.Invoke("Volumes");
            _body.Children.Add(card);
        }

        // Gone drives stay on the books; a shelf is for remembering, not only for what is plugged in.
        var gone = d.Drives.Where(v => !v.Present).ToList();
        if (gone.Count > 0)
        {
            var table = new Table([("Drive", 2, false), ("Type", 1, false), ("Last seen", 1.2, false), ("Verdict then", 1, false)]);
            // Each row gives the drive's model, kind, last-seen local time and the verdict label
            // it had then.
            table.SetRows(gone.Select(v => new[] { v.D.Model, v.D.Kind, Fmt.Local(v.D.LastSeen).ToString("d MMM yyyy, HH:mm"), v.V.Label }).ToList(), null, "Nothing to show yet.");
            var card = Kit.Titled("Not connected at the last check  ·  their history is kept", table);
            card.Margin = new Thickness(0, 14, 0, 0);
            _body.Children.Add(card);
        }
    }

    /// <summary>The card for one drive: its name, its verdict in words, and three figures.</summary>
    static Border DriveCard(DriveView v)
    {
        // One brush colours both the dot and the verdict label.
        var brush = Kit.VerdictColor(v.V.Level);
        var r = v.Latest;
        var stack = new StackPanel();
        stack.Children.Add(Kit.T(v.D.Model, 15, bold: true));
        stack.Children.Add(Kit.T(v.Subtitle, 12, Kit.Dim));
        var dot = Kit.Dot(brush, 11); dot.Margin = new Thickness(0, 0, 9, 0);
        var when = Kit.Inline(dot, Kit.T(v.V.Label, 22, brush, bold: true));
        when.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(when);
        var ab = Kit.T(v.V.Reason, 13, wrap: true);
        ab.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(ab);

        // Figures are drawn only for a readable latest reading; otherwise the card ends at the
        // verdict reason.
        if (r != null && r.Readable)
        {
            // Captures r. A null value in the column shows "Not reported" in the faint colour and
            // ignores c.
            Stat Figure(string label, int col, Brush? c = null)
            {
                var s = new Stat(label, 17);
                double? value = r[col];
                s.Set(value is { } x ? Col.Format(col, x) : "Not reported", null, color: value == null ? Kit.Faint : c);
                return s;
            }

            // Drives that are not SSDs show reallocated sectors, in the watch colour when above
            // zero. SSDs show life used instead.
            var life = !Kind.IsSsd(v.D.Kind)
                ? Figure("Reallocated sectors", Col.Realloc, r[Col.Realloc] > 0 ? Kit.Watch : null)
                : Figure("Life used", Col.PctUsed);
            var temp = Figure("Temperature", Col.Temp);
            var on = new Stat("Power-on time", 17);
            double? h = r[Col.PowerOnHours];
            // Power-on time is shown directly as whole hours with group separators, for example
            // 12,345 h, rather than through Col.Format.
            on.Set(h is { } hh ? $"{hh:#,0} h" : "Not reported", null, color: h == null ? Kit.Faint : null);

            // Row order is temperature, power-on time, then the life figure chosen above.
            var grid = Kit.Row(temp, on, life);
            grid.Margin = new Thickness(0, 14, 0, 0);
            var line = new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 14, 0, 0) };
            stack.Children.Add(line);
            stack.Children.Add(grid);
        }

        var card = Kit.Card(stack, 18);
        card.Cursor = Cursors.Hand;
        card.ToolTip = "Open this drive's page";
        // Selected is set before Navigate is invoked, so it already holds this drive's id when
        // navigation happens.
        card.MouseLeftButtonUp += (_, _) => { DrivePage.Selected = v.D.Id; Kit.Navigate?.Invoke("Drive"); };
        return card;
    }
}
