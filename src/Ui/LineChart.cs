/*
 * Draws a time-series line chart by hand in OnRender instead of using child controls. Callers pass
 * one shared timestamp array plus series whose values line up with it by index through Set, which
 * stores them and asks for a redraw. Mouse moves store the pointer position and also redraw. Each
 * render works out the Y range, the margins and the time window, then draws the grid, time axis,
 * series, reference line and legend, and finally either an empty-data message or the hover
 * tooltip. Times must be ascending, because hover lookup uses a binary search.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spindle.Ui;

/// <summary>Native line chart: proportional time axis, smart Y gridlines, gap-aware
/// segments, hover tooltip with value readout.  Data is supplied via <see cref="Set"/>.</summary>
public sealed class LineChart : FrameworkElement
{
    /// <summary>
    /// Each series value at index i belongs to Times[i]; From and To bound the visible window, and
    /// when To is not after From the window comes from the data instead.
    /// </summary>
    public List<ChartSeries> Series = [];
    public long[] Times = [];
    public long From, To;
    /// <summary>Optional fixed top of the Y axis; taken from the data when null.</summary>
    public double? YMax;
    /// <summary>Y moves to the data range when this is true and data sits above 0.</summary>
    public bool FloatMin;
    public Func<double, string> Format = v => v.ToString("0");
    /// <summary>
    /// Seconds: readings further apart than this (345600 is four days) break the line into separate
    /// segments.
    /// </summary>
    public double GapSec = 345600;
    /// <summary>Optional dashed horizontal reference.</summary>
    public double? Ref; public string RefLabel = "";
    private static readonly Typeface Face = new("Segoe UI");
    private Point? _hover;

    public LineChart()
    {
        Height = 180;
        MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); };
        // The static event keeps a reference to this control for as long as it stays subscribed, so
        // it listens only while shown, and redraws on coming back in case the theme changed meanwhile.
        Loaded += (_, _) => { Kit.ThemeChanged += InvalidateVisual; InvalidateVisual(); };
        Unloaded += (_, _) => Kit.ThemeChanged -= InvalidateVisual;
    }

    public void Set(long[] times, long from, long to, params ChartSeries[] series) { Times = times; From = from; To = to; Series = [.. series]; InvalidateVisual(); }

    private FormattedText Text(string s, Brush brush, double size = 11) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten, e.g. 37 gives m=10 and returns 50.
    /// Zero, negative or NaN input gives 1.
    /// </summary>
    private static double Nice(double max)
    {
        if (max <= 0 || double.IsNaN(max)) return 1;
        double m = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (var x in new double[] { 1, 2, 2.5, 5, 10 })
            if (max <= x * m) return x * m;
        return 10 * m;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double W = ActualWidth, H = ActualHeight;
        if (W < 20 || H < 12) return;

        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, W, H));

        var vals = Series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v)).ToList();
        // Ref is included so the reference line stays inside the range; with no data and no Ref
        // the max is 0.
        double dataMax = vals.Append(Ref ?? 0).DefaultIfEmpty(0).Max();
        double dataMin = vals.DefaultIfEmpty(0).Min();
        double yMin = 0, yMax;
        // Floating range, e.g. data 95..105: rng = Nice(max(10, 2.1)*1.2 = 12) = 20, yMin =
        // floor(95/5)*5 = 95, yMax = 115. YMax is ignored on this path.
        if (FloatMin && vals.Count > 0 && dataMin > 0)
        {
            double rng = Nice(Math.Max(dataMax - dataMin, dataMax * 0.02) * 1.2);
            yMin = Math.Floor(dataMin / (rng / 4)) * (rng / 4);
            yMax = yMin + rng;
            // Snapping yMin down to a quarter step can leave the top under the data, so the span
            // is doubled.
            if (yMax < dataMax) yMax = yMin + rng * 2;
        }
        else
            yMax = YMax ?? (dataMax <= 0 ? 1 : Nice(dataMax * 1.10));
        // Left margin fits the wider of the top and middle gridline labels.
        double left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format((yMin + yMax) / 2), Kit.Dim).Width) + 10;
        double right = W - 6, top = 20, bottom = H - 20;
        double pw = right - left, ph = bottom - top;
        if (pw < 10 || ph < 10) return;
        long from = From, to = To;
        // Fallback window runs from the first to the last timestamp. With a single timestamp, to =
        // from + 1, so X never divides by zero.
        if (to <= from) { from = Times.Length > 0 ? Times[0] : 0; to = Times.Length == 0 ? 1 : Math.Max(Times[^1], from + 1); }
        double X(long t) => left + (double)(t - from) / (to - from) * pw;
        // Values outside the range are clamped to the plot edges instead of drawn outside them.
        double Y(double v) => bottom - Math.Clamp((v - yMin) / (yMax - yMin), 0, 1) * ph;

        // ---- grid + Y labels
        var grid = new Pen(Kit.Line, 1);
        for (int i = 0; i <= 4; i++)
        {
            // The +0.5 after rounding centres 1-px lines on device pixels so they stay sharp.
            double v = yMin + (yMax - yMin) * i / 4, gy = Math.Round(Y(v)) + 0.5;
            dc.DrawLine(grid, new Point(left, gy), new Point(right, gy));
            var t = Text(Format(v), Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, gy - t.Height / 2));
        }

        // ---- X labels: up to 7 ticks on tidy units
        DrawTimeAxis(dc, from, to, X, bottom);

        // ---- series: gap-broken polylines, optional fill, dot markers when sparse
        int pts = Times.Count(t => t >= from && t <= to);
        foreach (var s in Series)
        {
            // Values beyond Times, or timestamps beyond the values, are ignored.
            int n = Math.Min(s.Values.Length, Times.Length);
            if (n == 0) continue;
            var sg = new StreamGeometry(); var fg = new StreamGeometry();
            using (var c = sg.Open()) using (var f = fg.Open())
            {
                bool open = false; double prevX = 0; long prevT = 0;
                for (int i = 0; i < n; i++)
                {
                    double v = s.Values[i]; long t = Times[i];
                    if (double.IsNaN(v) || t < from || t > to) continue;
                    // On a gap, the fill drops to the baseline at the last x and the next point
                    // starts new figures.
                    if (open && t - prevT > GapSec)
                    {
                        if (s.Fill) f.LineTo(new Point(prevX, bottom), false, false);
                        open = false;
                    }
                    var p = new Point(X(t), Y(v));
                    // The fill figure starts on the baseline under the first point and is closed,
                    // so each segment fills down to the axis.
                    if (!open) { c.BeginFigure(p, false, false); if (s.Fill) { f.BeginFigure(new Point(p.X, bottom), true, true); f.LineTo(p, false, false); } open = true; }
                    else { c.LineTo(p, true, true); if (s.Fill) f.LineTo(p, false, false); }
                    prevX = p.X; prevT = t;
                }
                if (open && s.Fill) f.LineTo(new Point(prevX, bottom), false, false);
            }
            // Frozen geometries are read-only and cheaper to render.
            sg.Freeze(); fg.Freeze();
            if (s.Fill) dc.DrawGeometry(Kit.Alpha(s.Stroke, 34), null, fg);
            dc.DrawGeometry(null, new Pen(s.Stroke, 1.8) { LineJoin = PenLineJoin.Round }, sg);

            if (pts <= 60)
                for (int i = 0; i < n; i++)
                {
                    double v = s.Values[i];
                    if (double.IsNaN(v) || Times[i] < from || Times[i] > to) continue;
                    dc.DrawEllipse(s.Stroke, null, new Point(X(Times[i]), Y(v)), 2.6, 2.6);
                }
        }

        // ---- reference line
        if (Ref is double rv && rv > yMin && rv <= yMax)
        {
            var rp = new Pen(Kit.Dim, 1) { DashStyle = new DashStyle([4, 4], 0) };
            double gy = Math.Round(Y(rv)) + 0.5;
            dc.DrawLine(rp, new Point(left, gy), new Point(right, gy));
            var t = Text(RefLabel, Kit.Dim);
            dc.DrawText(t, new Point(right - t.Width - 2, gy - t.Height - 2));
        }

        // ---- legend
        double lx = left + 2;
        // Unnamed series get no legend entry; entries go left to right, with each one's width plus
        // 32 px of spacing.
        foreach (var s in Series.Where(s => s.Name != ""))
        {
            dc.DrawRoundedRectangle(s.Stroke, null, new Rect(lx, 6, 10, 3), 1.5, 1.5);
            var t = Text(s.Name, Kit.Dim);
            dc.DrawText(t, new Point(lx + 15, 0));
            lx += t.Width + 32;
        }

        // ---- no data
        if (pts == 0)
        {
            var t = Text("No readings in this period yet", Kit.Faint, 12);
            dc.DrawText(t, new Point(left + (pw - t.Width) / 2, top + (ph - t.Height) / 2));
            // Returning here also skips the hover tooltip.
            return;
        }

        // ---- hover tooltip
        if (_hover is Point hp && hp.X >= left && hp.X <= right)
            DrawHover(dc, hp, from, to, left, right, top, bottom, X, Y);
    }

    private void DrawTimeAxis(DrawingContext dc, long from, long to, Func<long, double> x, double bottom)
    {
        long span = to - from;
        var steps = new long[] { 3600, 3 * 3600, 6 * 3600, 12 * 3600, 86400, 2 * 86400, 7 * 86400, 14 * 86400, 30 * 86400, 91 * 86400, 182 * 86400, 365 * 86400 };
        // Picks the smallest step giving at most 7 ticks, e.g. a 3-day span: 1h gives 72, 3h 24,
        // 6h 12, 12h 6, so 12h. Longer spans fall back to one year.
        long step = steps.FirstOrDefault(s => span / s <= 7, steps[^1]);
        // The 12h step in that example uses "ddd HH:mm" because the span is over a day.
        string fmt = step >= 91 * 86400 ? "MMM yyyy" : step >= 86400 ? "d MMM" : span > 86400 ? "ddd HH:mm" : "HH:mm";
        long offset = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
        // Rounds the first tick up to a step multiple in local time, so daily ticks land on local
        // midnight. Today's offset is applied to every tick.
        for (long t = (from + offset + step - 1) / step * step - offset; t <= to; t += step)
        {
            var lbl = Text(Core.Fmt.Local(t).ToString(fmt), Kit.Dim);
            double lx = x(t) - lbl.Width / 2;
            // Labels that would spill past either edge of the control are skipped.
            if (lx < 0 || lx + lbl.Width > ActualWidth) continue;
            dc.DrawText(lbl, new Point(lx, bottom + 4));
        }
    }

    private void DrawHover(DrawingContext dc, Point hp, long from, long to, double left, double right, double top, double bottom, Func<long, double> x, Func<double, double> y)
    {
        // Maps pointer x back to a time linearly across the window.
        long near = from + (long)((hp.X - left) / (right - left) * (to - from));
        // A negative result is the complement of the insertion index; the index is then clamped,
        // and the nearer of the two neighbours wins.
        int idx = Array.BinarySearch(Times, near); if (idx < 0) idx = ~idx;
        if (idx >= Times.Length) idx = Times.Length - 1;
        if (idx > 0 && Math.Abs(Times[idx - 1] - near) < Math.Abs(Times[idx] - near)) idx--;
        // No tooltip when the nearest reading is outside the window or further than max(2 h,
        // span/25) away, e.g. 103680 s for a 30-day window.
        if (Times[idx] < from || Times[idx] > to || Math.Abs(Times[idx] - near) > Math.Max(7200.0, (to - from) / 25.0)) return;

        double cx = x(Times[idx]);
        dc.DrawLine(new Pen(Kit.Faint, 1), new Point(cx, top), new Point(cx, bottom));
        var lines = new List<(FormattedText t, Brush? dot)> { (Text(Core.Fmt.Local(Times[idx]).ToString("ddd d MMM yyyy, HH:mm"), Kit.Dim), null) };
        foreach (var s in Series)
        {
            // Series shorter than the index, or with NaN there, get no dot or line.
            if (idx >= s.Values.Length || double.IsNaN(s.Values[idx])) continue;
            dc.DrawEllipse(s.Stroke, null, new Point(cx, y(s.Values[idx])), 3.5, 3.5);
            lines.Add((Text((s.Name == "" ? "" : s.Name + "  ") + Format(s.Values[idx]), Kit.Fg, 12), s.Stroke));
        }
        double w = lines.Max(l => l.t.Width) + 32, h = lines.Sum(l => l.t.Height + 3) + 12;
        // Flips the box to the left of the cursor when it would pass the right edge; ty keeps it
        // between top and bottom.
        double tx = cx + 12 + w > right ? cx - 12 - w : cx + 12;
        double ty = Math.Max(top, Math.Min(hp.Y - h / 2, bottom - h));
        dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(tx, ty, w, h), 6, 6);
        double lyy = ty + 6;
        foreach (var (t, dot) in lines)
        {
            if (dot is not null) dc.DrawEllipse(dot, null, new Point(tx + 12, lyy + t.Height / 2), 3, 3);
            dc.DrawText(t, new Point(tx + (dot is not null ? 22 : 10), lyy));
            lyy += t.Height + 3;
        }
    }
}
