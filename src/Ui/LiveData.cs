using Spindle.Core;

namespace Spindle.Ui;

/// <summary>What App.Read builds on each poll: the heartbeat, the settings, every drive with its verdict, and the volumes.</summary>
public sealed class LiveData
{
    public Snapshot? Snap;
    public bool Recording;
    public long Now;
    /// <summary>Goes up by one whenever the drive model is rebuilt, so pages can tell new data from the same data.</summary>
    public long Stamp;
    public Settings Cfg = new();
    public List<DriveView> Drives = [];
    public List<VolumeRow> Volumes = [];
}

/// <summary>One drive as the pages show it.</summary>
public sealed class DriveView
{
    public Drive D = new();
    public Reading? Latest, Previous;
    public bool Present;
    public List<VolumeRow> Volumes = [];
    public List<Reading> Recent = [];
    public Verdict V = new();

    /// <summary>The model, with its volumes in brackets as the alerts name a drive.</summary>
    public string Name => Volumes.Count == 0 ? D.Model : D.Model + " (" + string.Join(", ", Volumes.Select(v => v.Name)) + ")";

    /// <summary>The kind and the capacity, as the PDF report's second line.</summary>
    public string Subtitle => (D.Kind == Kind.Unknown ? D.Bus + " drive" : D.Kind) + "  ·  " + Fmt.Capacity(D.Size);
}
