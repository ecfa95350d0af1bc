using System.Text.Json.Serialization;

namespace Spindle.Core;

public sealed class PartInfo
{
    public int    Disk    { get; set; }
    public int    Number  { get; set; }
    public long   Offset  { get; set; }     // byte offset from disk start
    public long   Size    { get; set; }     // partition byte size

    public string Letter  { get; set; } = ""; // C, or "" if no volume (MSR)
    public string Type    { get; set; } = ""; // Windows Data / System / Recovery / Reserved
    public string Fs      { get; set; } = ""; // NTFS / FAT32 / ReFS / ""
    public string Label   { get; set; } = "";

    public bool IsSystem { get; set; }     // has a volume and not Recovery (the thing to resize)
    public bool IsBoot   { get; set; }     // holds the active firmware files (boot partition) — may be the small hidden ESP

    public long VolSize { get; set; }      // filesystem size (≤ Size), only accurate once mounted
    public long Free    { get; set; }      // free space
    public bool HasPagefile { get; set; }  // hosts a pagefile.sys (in-box reloc driver refuses under it)

    /// <summary>
    /// JsonIgnore keeps derived values out of the saved JSON, so they are recomputed from Offset
    /// and Size and cannot disagree with them. End is exclusive: Offset 1,048,576 plus Size
    /// 104,857,600 gives 105,906,176, the first byte past the partition.
    /// </summary>
    [JsonIgnore] public long End  => Offset + Size;
    /// <summary>
    /// Clamped at zero because VolSize may still be 0 before mounting while Free is set: VolSize 0
    /// and Free 500 give 0, not -500.
    /// </summary>
    [JsonIgnore] public long Used => Math.Max(0, VolSize - Free);
    /// <summary>
    /// A partition without a letter shows its type instead, so it still has a readable name.
    /// </summary>
    [JsonIgnore] public string Name => Letter == "" ? Type : Letter + ":";
}

public sealed class DiskInfo
{
    public int    Number { get; set; }
    public long   Size   { get; set; }   // bytes
    public string Name   { get; set; } = "";
    public string Style  { get; set; } = "";   // GPT / MBR
    public string Bus    { get; set; } = "";
    public List<PartInfo> Parts { get; set; } = new();
}

// ---------------------------------------------------------------- planner ----

public sealed class SpacePlan                          // what we persist in status.json
{
    public int    Disk    { get; set; }                // whose partition table we later read
    public string Target  { get; set; } = "";          // letter of the partition that grows
    public string Source  { get; set; } = "";          // letter of the partition we take from; "" = free space
    public long   Bytes   { get; set; }                // growth amount
    public string Staging { get; set; } = "";          // where the helper runs Spindle from during a "move from C:"

    public bool IsMove => Source != "";
}

// One offer ready for the UI: full precomputed geometry for each direction.
public sealed class SpaceOption
{
    public string      Kind    = "";     // "extend" or "move" — for styling/logging
    public DiskInfo    Disk    = new();
    public PartInfo    Target  = new();
    public PartInfo?   Source;           // null for "extend"
    public long        MaxBytes;         // hard cap on the growth amount

    /// <summary>
    /// Source! assumes every non-"extend" option has a Source. A null Source here throws.
    /// </summary>
    public string Label => Kind == "extend" ? "Free space → " + Target.Name
                                            : Source!.Name + " → " + Target.Name;
}

// ---------------------------------------------------------------- status -----

public sealed class SpaceStatus            // written by the helper as it goes; polled by the app
{
    public string        Id        { get; set; } = "";
    public SpacePlan     Plan      { get; set; } = new();
    public List<string>  Steps     { get; set; } = new();      // ordered human-readable labels
    public int           Step      { get; set; }               // index of the step in progress
    /// <summary>
    /// Starts at -1 so a fresh status reads as unknown rather than 0%.
    /// </summary>
    public double        Percent   { get; set; } = -1;         // -1 = unknown; 0–100 otherwise
    public string        Message   { get; set; } = "";

    public bool   Done    { get; set; }
    public bool   Ok      { get; set; }
    public string Error   { get; set; } = "";

    public bool   FilesInStaging { get; set; }                  // "move" succeeded; space hasn't been freed yet
    public string StagingPath    { get; set; } = "";            // where the files are, so the dashboard can say so

    public int  Pid     { get; set; }
    public long Started { get; set; }
    public long Updated { get; set; }
}
