namespace Spindle.Core;

/// <summary>
///     What the drive was asked for, as normalised columns. Each has an exact meaning so health can be judged
///     like-for-like; everything else is in <see cref="Reading.Table" /> so SMART's whole range survives.
/// </summary>
public static class Col
{
    public const int Temp = 0;
    public const int PowerOnHours = 1;
    public const int PowerCycles = 2;
    public const int Realloc = 3;
    public const int Pending = 4;
    public const int OfflineUnc = 5;
    public const int ReportedUnc = 6;
    public const int Crc = 7;
    /// <summary>
    /// Evaluate treats 90 and above as a warning and 100 and above as serious.
    /// </summary>
    public const int PctUsed = 8;            // Life used, 0..100; may exceed 100
    public const int Spare = 9;              // Available spare %
    public const int SpareThreshold = 10;
    public const int MediaErrors = 11;
    public const int UnsafeShutdowns = 12;
    public const int Written = 13;           // Bytes
    public const int Read = 14;              // Bytes
    /// <summary>
    /// Bits 0x01, 0x02, 0x04, 0x08 and 0x10 are read by Health; other bits show up only as "other".
    /// </summary>
    public const int CriticalWarning = 15;   // Bitmap
    public const int PredictFail = 16;       // Drive's own SMART verdict; 0 passed, 1 about to fail
    /// <summary>
    /// Evaluate gives a warning finding for 1 and a serious one for 2.
    /// </summary>
    public const int WinHealth = 17;         // MSFT storage status; 0 healthy, 1 warning, 2 unhealthy
    /// <summary>
    /// Indexed by the Col constants, so the order here must match their values 0 to 17, and the
    /// array length sets the size of Reading.V.
    /// </summary>
    public static readonly string[] Names =
    [
        "temp", "power_on_hours", "power_cycles", "realloc", "pending", "offline_unc", "reported_unc",
        "crc", "pct_used", "spare", "spare_threshold", "media_errors", "unsafe_shutdowns",
        "written_bytes", "read_bytes", "critical_warning", "predict_fail", "win_health"
    ];

    /// <summary>The counters that predict failure.</summary>
    public static readonly int[] Predictive = [Realloc, Pending, OfflineUnc, ReportedUnc, Crc, MediaErrors];

    /// <summary>The ordinary language name, for the card head, the report and the tooltip.</summary>
    public static string Label(int col) => col switch
    {
        Temp => "Temperature",
        PowerOnHours => "Power-on time",
        PowerCycles => "Power cycles",
        Realloc => "Reallocated sectors",
        Pending => "Pending sectors",
        OfflineUnc => "Uncorrectable sectors",
        ReportedUnc => "Uncorrectable errors reported",
        Crc => "Interface CRC errors",
        PctUsed => "Life used",
        Spare => "Available spare",
        SpareThreshold => "Spare threshold",
        MediaErrors => "Media errors",
        UnsafeShutdowns => "Unsafe shutdowns",
        Written => "Total data written",
        Read => "Total data read",
        CriticalWarning => "Critical warnings",
        PredictFail => "Drive's own failure prediction",
        WinHealth => "Windows health status",
        _ => Names[col]
    };

    /// <summary>Why the number matters.</summary>
    public static string Meaning(int col) => col switch
    {
        Temp => "How hot the drive is. Heat shortens a drive's life; sustained high temperatures matter more than short peaks.",
        PowerOnHours => "How long the drive has been switched on in total. Age alone does not mean failure, but risk rises with it.",
        PowerCycles => "How many times the drive has been powered on.",
        Realloc => "Areas of the drive that went bad and were swapped for spares. Zero is normal. A rising number is the classic sign of a failing drive.",
        Pending => "Areas the drive could not read reliably and is waiting to re-test. Zero is normal. Any here means data in those areas is at risk.",
        OfflineUnc => "Areas the drive found unreadable during its own background checks. Zero is normal.",
        ReportedUnc => "Read or write errors the drive could not correct and had to report to the PC. Zero is normal.",
        Crc => "Errors on the cable between the drive and the PC. Old counts are harmless; a rising count usually means a loose or worn cable, not a bad drive.",
        PctUsed => "The share of the drive's rated write life already used, by the maker's own estimate. It can pass 100% and keep working, but the maker no longer vouches for it.",
        Spare => "Spare capacity the drive holds back to replace worn-out cells. It starts at 100% and falls as cells wear out.",
        SpareThreshold => "The level of available spare below which the drive itself raises a warning.",
        MediaErrors => "Times the drive found data it could not recover. Zero is normal. Any increase means data has been lost or damaged.",
        UnsafeShutdowns => "Times power was cut without the drive being told first, such as a power cut or a forced switch-off. Not a fault, but frequent ones risk data loss.",
        Written => "All the data ever written to the drive. Solid-state drives are rated for a limited amount.",
        Read => "All the data ever read from the drive.",
        CriticalWarning => "Warnings the drive raises about itself: low spare, overheating, degraded reliability, read-only mode or a failed backup circuit.",
        PredictFail => "The drive's built-in self-check (SMART). It trips when the drive itself expects to fail.",
        WinHealth => "What Windows itself reports for the drive.",
        _ => ""
    };

    /// <summary>How a value ought to be shown, so they line up with each other.</summary>
    public static string Format(int col, double v) => col switch
    {
        Temp => $"{v:0} °C",
        PowerOnHours => Fmt.Hours(v),
        PctUsed or Spare or SpareThreshold => $"{v:0}%",
        Written or Read => Fmt.Size(v),
        CriticalWarning => v == 0 ? "None" : Health.DescribeWarning((int)v),
        PredictFail => v == 0 ? "Passed" : "FAILING",
        WinHealth => v switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" },
        _ => Fmt.Count(v)
    };

    /// <summary>
    ///     The columns a drive of this kind reports, in the order you ask about them. The drive's own health
    ///     status comes last on every line: it is the answer to all the others, not part of what it asks.
    /// </summary>
    public static int[] For(string kind) => kind switch
    {
        // Life used is there because every NVMe drive reports it.
        Kind.Nvme => [Temp, PowerOnHours, PowerCycles, PctUsed, Spare, SpareThreshold,
                      MediaErrors, UnsafeShutdowns, Written, Read, CriticalWarning, WinHealth],
        Kind.SataSsd => [Temp, PowerOnHours, PowerCycles, Realloc, Pending, OfflineUnc,
                         ReportedUnc, Crc, PctUsed, Written, PredictFail, WinHealth],
        Kind.Hdd => [Temp, PowerOnHours, PowerCycles, Realloc, Pending, OfflineUnc,
                     ReportedUnc, Crc, PredictFail, WinHealth],
        _ => [Temp, PowerOnHours, PowerCycles, Realloc, Pending, OfflineUnc, ReportedUnc, Crc,
              PctUsed, Written, PredictFail, WinHealth]
    };
}
