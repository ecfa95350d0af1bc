/*
 * Shapes drive readings into the words and files users see. Delta phrases the change in one value
 * between two checks, and the PDF page also uses it. Csv and VolumesCsv build plain CSV text, and
 * Pdf lays out one page through PdfPage. In the PDF, a y cursor starts near the top and moves down
 * as each block is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Spindle.Core;

public static class Report
{
    /// <summary>What a drive did about a value between two checks, in the same words in the app and the report.</summary>
    public static string Delta(int col, double? now, double? was)
    {
        // A missing current value gives an empty cell. A missing previous value means there is
        // nothing to compare against.
        if (now == null) return "";
        if (was == null) return "First reading";
        var d = now.Value - was.Value;
        if (d == 0) return "No change";
        var s = d > 0 ? "+" : "-";
        var m = Math.Abs(d);
        // The unit depends on the column, and flag columns only say "changed". For example, Temp
        // at 41 against 38 gives "+3 °C".
        var txt = col switch
        {
            Col.Temp => $"{m:0} °C",
            Col.PowerOnHours => $"{m:#,0} h",
            Col.PctUsed or Col.Spare or Col.SpareThreshold => $"{m:0} point{(m == 1 ? "" : "s")}",
            Col.Written or Col.Read => Fmt.Size(m),
            Col.CriticalWarning or Col.PredictFail or Col.WinHealth => "changed",
            _ => Fmt.Count(m),
        };
        return s + txt;
    }

    /// <summary>
    /// Wraps a field in quotes only when it holds a comma, quote or newline, and doubles any inner
    /// quotes, so a"b becomes "a""b".
    /// </summary>
    static string Q(string s) => s.Contains(',') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    public static string Csv(Drive d, IEnumerable<Reading> readings)
    {
        // Invariant culture keeps decimal points and date separators from clashing with the comma
        // delimiter on other locales.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("Time,Drive,Serial,Type,Readable,Temperature C,Power-on hours,Power cycles,Reallocated sectors,Pending sectors,Uncorrectable sectors,Uncorrectable errors reported,Interface CRC errors,Life used %,Available spare %,Spare threshold %,Media errors,Unsafe shutdowns,Data written bytes,Data read bytes,Critical warning,SMART predicts failure,Windows health,Read through,Not readable because\r\n");
        foreach (var r in readings)
        {
            sb.Append(Fmt.Local(r.Ts).ToString("yyyy-MM-dd HH:mm:ss", inv)).Append(',').Append(Q(d.Model)).Append(',').Append(Q(d.Serial)).Append(',').Append(d.Kind).Append(',').Append(r.Readable ? "yes" : "no");
            // Writes one cell per entry of r.V in its stored order, so that order has to match the
            // header. Null values become empty cells.
            foreach (var x in r.V) sb.Append(',').Append(x?.ToString("0.###", inv) ?? "");
            sb.Append(',').Append(Q(r.Source)).Append(',').Append(Q(r.Reason)).Append("\r\n");
        }
        return sb.ToString();
    }

    public static string VolumesCsv(IEnumerable<VolumeRow> rows)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("Time,Volume,Label,File system,Size bytes,Free bytes,Free %\r\n");
        foreach (var r in rows)
            sb.Append(Fmt.Local(r.Ts).ToString("yyyy-MM-dd HH:mm:ss", inv)).Append(',').Append(r.Name).Append(',').Append(Q(r.Label)).Append(',').Append(r.Fs).Append(',').Append(r.Size.ToString(inv)).Append(',').Append(r.Free.ToString(inv)).Append(',').Append(r.FreePct.ToString("0.##", inv)).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>One page: the verdict, the values and their change, and the short list of volumes.</summary>
    public static byte[] Pdf(Drive d, Reading latest, Reading? previous, Verdict verdict, LifeEstimate? life, IReadOnlyList<(VolumeRow v, string raid)> volumes, string machine, string version)
    {
        // The page is drawn from y = 800 downward, with content between x = 48 and x = 547, a
        // width of 499.
        var p = new PdfPage();
        double y = 800;

        p.Text("SPINDLE DRIVE REPORT", 48, y, 8.5, true, 0.42); p.TextRight($"{machine}  ·  {DateTime.Now:d MMM yyyy, HH:mm}", 547, y, 8.5, false, 0.42); y -= 26;
        p.Text(d.Model, 48, y, 19, true, 0.08); y -= 16;
        p.Text(string.Join("  ·  ", new[] { d.Kind == "Unknown" ? d.Bus + " drive" : d.Kind, Fmt.Capacity(d.Size), d.Serial == "" ? "" : "serial " + d.Serial, d.Firmware == "" ? "" : "firmware " + d.Firmware }.Where(s => s != "")),
            48, y, 9.5, false, 0.35); y -= 20;

        // The verdict, coloured the same way as in the app.
        var (rr, gg, bb) = verdict.Level switch { Verdict.Healthy => (0.09, 0.54, 0.29), Verdict.Watch => (0.72, 0.47, 0.0), Verdict.BackUp => (0.8, 0.2, 0.2), _ => (0.45, 0.5, 0.53) };
        // Reason text is wrapped at 10 pt into 465 points, which leaves room for the coloured
        // strip and the indent.
        var reasons = p.Wrap(verdict.Reason, 10, 465);
        // Every finding after the first becomes a bullet in 9 pt.
        var notes = verdict.Findings.Skip(1).SelectMany(f => p.Wrap("•  " + f.Text, 9, 465)).ToList();
        // The box height is computed before drawing. It is 34 for the label and padding, 13 per
        // reason line, and 4 plus 12 per note line. For example, 2 reasons and 3 notes give 34 +
        // 26 + 4 + 36 = 100.
        var h = 34 + reasons.Count * 13 + (notes.Count > 0 ? 4 + notes.Count * 12 : 0);
        // The background blends 12% of the verdict colour with white, so a green of 0.09 becomes
        // 0.8908.
        p.Rect(48, y - h, 499, h, rr * 0.12 + 0.88, gg * 0.12 + 0.88, bb * 0.12 + 0.88);
        // A 5-point strip in full colour marks the left edge of the box.
        p.Rect(48, y - h, 5, h, rr, gg, bb);
        var ry = y - 20;
        p.Text(verdict.Label.ToUpperInvariant(), 66, ry, 13, true, rr, gg, bb); ry -= 16;
        foreach (var l in reasons) { p.Text(l, 66, ry, 10, false, 0.1); ry -= 13; }
        if (notes.Count > 0) ry -= 4;
        foreach (var l in notes) { p.Text(l, 66, ry, 9, false, 0.25); ry -= 12; }
        // Moves the cursor below the box, then adds a 22-point gap.
        y -= h + 22;

        // Values, with the change since the check before.
        if (latest.Readable)
        {
            p.Text("HEALTH VALUES", 48, y, 8.5, true, 0.42);
            p.TextRight(previous == null ? "" : $"Change is since the check on {Fmt.Local(previous.Ts):d MMM, HH:mm}", 547, y, 8.5, false, 0.42);
            y -= 6; p.Line(48, y, 547, y, 0.8);
            y -= 13;

            foreach (var id in Col.For(d.Kind))
            {
                // The spare threshold gets no row of its own; it is shown inside the Spare row
                // instead.
                if (id == Col.SpareThreshold) continue;
                var v = latest[id];
                var shown = v == null ? "Not reported" : Col.Format(id, v.Value);
                if (id == Col.Spare && v != null && latest[Col.SpareThreshold] is double th) shown += $" (warns at {th:0}%)";

                p.Text(Col.Label(id), 48, y, 9.5, true, 0.1);
                p.Text(shown, 218, y, 9.5, v != null, v == null ? 0.55 : 0.1);
                // A change is shown only when there is a current value. Delta gives "First
                // reading" when the previous check lacks the value.
                p.TextRight(v == null ? "" : Delta(id, v, previous?[id]), 547, y, 9, false, 0.35);
                y -= 11;
                // Each explanation is capped at two lines to keep the page bounded.
                foreach (var l in p.Wrap(Col.Meaning(id), 7.8, 499).Take(2)) { p.Text(l, 48, y, 7.8, false, 0.45); y -= 9.5; }
                y -= 5;
            }
        }

        // Remaining life.
        if (life != null && Kind.IsSsd(d.Kind))
        {
            y -= 4;
            p.Text("REMAINING LIFE", 48, y, 8.5, true, 0.42); y -= 6; p.Line(48, y, 547, y, 0.8); y -= 13;
            // Without a DaysLeft figure, the estimate's own explanation is printed instead of the
            // computed sentence.
            var why = life.DaysLeft == null
                ? life.Why
                : $"At the rate life has been used over the last {life.SpanDays:0} days ({life.Rise:0} points), the rated write life runs out in {Fmt.About(life.DaysLeft.Value)}. This is an estimate from the wear trend, not a prediction of failure.";
            foreach (var l in p.Wrap(why, 9.5, 499)) { p.Text(l, 48, y, 9.5, false, 0.1); y -= 12.5; }
            y -= 6;
        }

        // Volumes.
        if (volumes.Count > 0)
        {
            y -= 4;
            p.Text("VOLUMES ON THIS DRIVE", 48, y, 8.5, true, 0.42); y -= 6; p.Line(48, y, 547, y, 0.8); y -= 13;
            foreach (var (v, raid) in volumes)
            {
                p.Text(v.Name + (v.Label == "" ? "" : "  " + v.Label), 48, y, 9.5, true, 0.1);
                p.Text($"{Fmt.Size(v.Free)} free of {Fmt.Size(v.Size)} ({v.FreePct:0.#}%)", 218, y, 9.5, false, 0.1);
                y -= 11;
                // A second grey line is added only for volumes that carry RAID text.
                if (raid != "")
                {
                    p.Text(raid, 48, y, 7.8, false, 0.45); y -= 9.5;
                }
                y -= 5;
            }
        }

        // The footer sits at a fixed position near the bottom, independent of the y cursor. It
        // allows at most three lines, going down from y = 46.
        p.Line(48, 58, 547, 58, 0.8);
        var note = latest.Readable ? $"Read through: {latest.Source}, on {Fmt.Local(latest.Ts):d MMM yyyy} at {Fmt.Local(latest.Ts):HH:mm}. " : "";
        var at = 46.0;
        foreach (var l in p.Wrap(note + "Values are as reported by the drive; anything it does not report is shown as not reported, never estimated. Generated by Spindle " + version + ".", 7.8, 499).Take(3))
        { p.Text(l, 48, at, 7.8, false, 0.45); at -= 9.5; }

        // The document title is built from the drive model.
        return p.Save("Spindle report - " + d.Model);
    }
}
