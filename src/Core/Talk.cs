/*
 * Plain data types shared by the rest of the program, describing drives, readings, volumes, alerts
 * and the running program's state. A Reading holds one nullable slot per Col column, so its array
 * length follows Col.Names. Health.Evaluate reads those slots through the indexer, and picks a
 * temperature limit from the Drive's Kind string.
 */
using System.Text.Json;

namespace Spindle.Core;

/// <summary>What the running program reports about itself.</summary>
public sealed class Snapshot
{
    public long Ts { get; set; }
    public int Pid { get; set; }
    public string Mode { get; set; } = "";
    public bool Elevated { get; set; }
    public string Machine { get; set; } = "";
    public long LastCheck { get; set; }
    public long NextCheck { get; set; }
    public bool Checking { get; set; }
}

public sealed class CheckRequest
{
    public long Ts { get; set; }
}

/// <summary>The kinds of drive there are, as the label on each line says.</summary>
public static class Kind
{
    public const string Hdd = "HDD";
    public const string SataSsd = "SATA SSD";
    public const string Nvme = "NVMe";
    public const string Unknown = "Unknown";

    /// <summary>
    /// The match is exact and case-sensitive, so Hdd, Unknown and any other string count as not
    /// solid-state.
    /// </summary>
    public static bool IsSsd(string kind) => kind is SataSsd or Nvme;
}

public sealed class Drive
{
    public long Id;
    public string Key = "";
    public string Model = "";
    public string Serial = "";
    public string Firmware = "";
    public long Size;
    /// <summary>
    /// Written as Core.Kind because the field named Kind hides the class of that name inside Drive.
    /// </summary>
    public string Kind = Core.Kind.Unknown;
    public string Bus = "";
    public long FirstSeen;
    public long LastSeen;

    /// <summary>The Windows disk number; -1 when unknown.</summary>
    public int DiskNumber = -1;
}

public sealed class SmartRow
{
    public int Id { get; set; }
    public int Value { get; set; }
    public int Worst { get; set; }
    /// <summary>
    /// Starts at -1 unless set, so an unset threshold stays apart from a real threshold of 0.
    /// </summary>
    public int Threshold { get; set; } = -1;
    public long Raw { get; set; }
}

public sealed class Reading
{
    public long Id;
    public long Ts;
    public long DriveId;
    public bool Readable;
    public string Reason = "";
    public string Source = "";

    /// <summary>One slot per column in <see cref="Col" />; null is "not reported" and is not the same as zero.</summary>
    public double?[] V = new double?[Col.Names.Length];

    /// <summary>
    /// The column must be one of the Col constants; any other index throws.
    /// </summary>
    public double? this[int col] => V[col];
    public List<SmartRow> Table = [];
}

public sealed class DriveReading
{
    public Drive Drive = new();
    public Reading Reading = new();
}

public sealed class VolumeRow
{
    public long Ts;
    public string Name = "";
    public string Label = "";
    public string Fs = "";
    public long Size;
    public long Free;
    public long? DriveId;

    /// <summary>
    /// A zero Size gives 0, not a division by zero. For example, Free 50 and Size 200 give 25.
    /// </summary>
    public double FreePct => Size > 0 ? Free * 100.0 / Size : 0;
}

public sealed class AlertRow
{
    public long Id;
    public long Ts;
    public int Severity;
    public string Key = "";
    public string Kind = "";
    public string Title = "";
    public string Message = "";
}
