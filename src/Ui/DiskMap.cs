using System.Windows;
using System.Windows.Controls;
using Spindle.Core;

namespace Spindle.Ui;

/// <summary>
/// A disk drawn as one long segmented bar, one segment per partition. Gaps are drawn too, as
/// "Unallocated", because a big empty gap usually means something is wrong.
/// </summary>
public sealed class DiskMap : Grid
{
    /// <summary>Gaps smaller than this are not drawn. Gaps of at least this size are drawn,
    /// since a big empty run often means something is wrong.</summary>
    private const long MapMin = 512L * 1024 * 1024;

    /// <param name="sizeOverride">Explicit sizes keyed by partition letter (the gap is keyed ""), taking precedence over
    /// what the hardware reports. While a rebalance is being planned, a delete frees its space only in the plan, not on disk,
    /// so the bar has to read the plan, or it would still be drawn at the old size.</param>
    public DiskMap(DiskInfo disk, Dictionary<string, long>? sizeOverride = null)
    {
        Height = 58;
        var segs = new List<(long off, long size, PartInfo? p)>();
        long cursor = 0;
        foreach (var p in disk.Parts)
        {
            // Gaps are found from each partition's offset against the previous end, so this
            // assumes the parts come in offset order; an overlap gives a negative gap, which is
            // never drawn.
            if (p.Offset - cursor >= MapMin)
                segs.Add((cursor, p.Offset - cursor, null)); // gap
            segs.Add((p.Offset, p.Size, p));
            // The cursor follows p.End, not Offset + Size, so the gap measure follows whatever End
            // reports.
            cursor = p.End;
        }
        if (disk.Size - cursor >= MapMin)
            segs.Add((cursor, disk.Size - cursor, null));

        if (sizeOverride is not null)
        {
            for (var i = 0; i < segs.Count; i++)
            {
                // Only lettered partitions can be overridden; letterless ones keep their reported
                // size even if the dictionary happens to hold their key.
                if (segs[i].p is { Letter: { Length: > 0 } l } && sizeOverride.TryGetValue(l, out var s))
                    segs[i] = (segs[i].off, s, segs[i].p);
            }
            if (sizeOverride.TryGetValue("", out var g))
            {
                // Only the first gap takes the "" override; any later gap keeps its measured size.
                var gi = segs.FindIndex(b => b.p is null);
                if (gi >= 0)
                    segs[gi] = (segs[gi].off, g, null);
            }
            // Gaps that end up below the size floor drop out entirely.
            segs.RemoveAll(b => b.p is null && b.size < MapMin);
        }

        // Guards the divide when no segments remain, such as an empty disk with every gap below
        // the floor.
        var total = Math.Max(1, segs.Sum(b => b.size));
        var col = 0;
        foreach (var (_, size, p) in segs)
        {
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(Math.Max((double)size / total, 0.035), GridUnitType.Star),
            });
            var seg = Block(size, p, sizeOverride);
            // A 2-unit left margin separates segments; the first one sits flush with the edge.
            seg.Margin = new Thickness(col == 0 ? 0 : 2, 0, 0, 0);
            SetColumn(seg, col++);
            Children.Add(seg);
        }
    }

    /// <summary>One segment. PartInfo lets this show which filesystem it is and how empty it is,
    /// without this class knowing anything about rebalance.</summary>
    private static FrameworkElement Block(long size, PartInfo? p, Dictionary<string, long>? sizes)
    {
        var stack = new StackPanel { Margin = new Thickness(7, 5, 4, 0) };
        if (p is null)
        {
            stack.Children.Add(Kit.T("Unallocated", 11.5, Kit.Dim));
            stack.Children.Add(Kit.T(Fmt.Size(size), 11, Kit.Faint));
            return new Border
            {
                BorderBrush = Kit.Faint, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(6),
                Child = stack, ToolTip = "Unallocated space, " + Fmt.Size(size),
            };
        }

        // A partition with no letter (EFI, MSR, recovery): shown as plain grey rather than a fill bar.
        if (p.Letter == "")
        {
            stack.Children.Add(Kit.T(p.Type == "" ? "Reserved" : p.Type, 11, Kit.Dim));
            return new Border
            {
                Background = Kit.Panel2, CornerRadius = new CornerRadius(6), Child = stack,
                ToolTip = p.Type + " partition, " + Fmt.Size(p.Size) + ". Used by Windows; not shown with a drive letter.",
            };
        }

        // Fill fraction is measured against the drawn size, so a planned size is used here too;
        // the clamp keeps it in 0..1 when the plan shrinks a partition below what it already holds
        // (e.g. 80 GB used of a planned 60 GB draws a full bar).
        var frac = Math.Clamp((double)p.Used / Math.Max(1, size), 0, 1);
        var fill = new Grid();
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(frac, GridUnitType.Star) });
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - frac, GridUnitType.Star) });
        var usedBar = new Border { Background = Kit.Alpha(Kit.Accent, 150) };
        var freeBar = new Border { Background = Kit.Alpha(Kit.Accent, 40) };
        SetColumn(freeBar, 1);
        fill.Children.Add(usedBar);
        fill.Children.Add(freeBar);
        stack.Children.Add(Kit.T(p.Letter + ":" + (p.Label == "" ? "" : "  " + p.Label), 12, Kit.Fg, true));
        stack.Children.Add(Kit.T(Fmt.Size(size) + "  ·  " + Fmt.Size(Math.Max(0, size - p.Used)) + " free", 11, Kit.Fg));

        var card = new Grid { ClipToBounds = true };
        card.Children.Add(fill);
        card.Children.Add(stack);
        // A partition counts as changed just because it has an override key, even if the planned
        // size equals the current one.
        var changed = sizes is not null && sizes.ContainsKey(p.Letter);
        return new Border
        {
            CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = card,
            BorderBrush = changed ? Kit.Accent : Kit.Line,
            BorderThickness = new Thickness(changed ? 2 : 1),
            ToolTip = $"{p.Letter}: {p.Label}  ·  {p.Fs}  ·  {Fmt.Size(size)}, of which {Fmt.Size(p.Used)} used",
        };
    }
}
