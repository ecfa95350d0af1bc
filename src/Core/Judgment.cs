/*
 * Plain data holders for a judged drive: a verdict level with label, reason and findings, plus
 * optional estimates of days left for wear and for filling space.
 */
using System.Collections.Generic;

namespace Spindle.Core;

public sealed class Finding { public int Level; public string Text = ""; }

public sealed class Verdict
{
    public const int Unknown = -1, Healthy = 0, Watch = 1, BackUp = 2;

    public int Level;
    public string Label => Name(Level);
    /// <summary>
    /// Any level outside 0 to 2, Unknown included, shows as "Not readable".
    /// </summary>
    public static string Name(int level) => level switch
    {
        Healthy => "Healthy",
        Watch => "Watch",
        BackUp => "Back up now",
        _ => "Not readable"
    };
    public string Reason = "";
    public List<Finding> Findings = new();
}

public sealed class LifeEstimate
{
    public double? DaysLeft;
    public double SpanDays;
    public double Rise;
    public string Why = "";
}

public sealed class FillEstimate
{
    public double? DaysLeft;
    public double PerDay;
    public string Text = "";
}
