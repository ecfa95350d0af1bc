using System.Text.Json;

namespace Spindle.Core;

/// <summary>What you told Spindle. Every value has a sensible default.</summary>
public sealed class Settings
{
    public bool AlertCounters { get; set; } = true;
    public bool AlertVerdict { get; set; } = true;
    public bool AlertTemp { get; set; } = true;
    public bool AlertSpace { get; set; } = true;

    /// <summary>In degrees Celsius, as every reading is.</summary>
    public double TempLimitHdd { get; set; } = 55;
    /// <summary>
    /// Solid-state drives run hotter, so they get a higher default than hard disks.
    /// </summary>
    public double TempLimitSsd { get; set; } = 70;

    /// <summary>A percentage so it means the same thing on every disk; a fixed number of gigabytes would be nagging on a large disk and useless on a small one.</summary>
    public double FreeSpacePct { get; set; } = 10;
}
