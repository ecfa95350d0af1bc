/*
 * Collects one health snapshot per physical disk and one row per fixed volume, using Windows
 * storage management queries and direct drive queries through Native. ReadAll hands each disk to
 * ReadOne. ReadOne builds the Drive identity and takes the Windows reliability counters first. It
 * then asks the drive itself through the NVMe health log or the ATA SMART table and statistics
 * log, falling back to SMART through WMI. The helpers fill one shared Reading, one sources list
 * and one error code, and most fill only empty columns, so call order decides which source wins.
 * When only Windows' verdict is found, WhyNot turns the bus type and the first error code into a
 * reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace Spindle.Core;

/// <summary>
/// Reads the disks attached to this machine, one pass per call. Takes
/// whatever each disk offers and remembers why it could not say more.
/// </summary>
public static class DiskReader
{
    private const string StorageNs = @"root\Microsoft\Windows\Storage";

    // One sweep over the whole machine. Asks every drive what it knows
    // about itself and cleans up what comes back. Never gives up
    // because one drive would not answer.
    public static List<DriveReading> ReadAll()
    {
        // One timestamp is taken for the whole sweep, so every reading from this call carries the
        // same time.
        var now = Fmt.Now;
        var answered = new List<DriveReading>();

        using (var searcher = new ManagementObjectSearcher(StorageNs,
                   "SELECT * FROM MSFT_PhysicalDisk"))
        {
            using var disks = searcher.Get();
            // Each disk is disposed after use, and a failure on one is logged and skipped so the
            // rest still get read.
            foreach (ManagementObject disk in disks)
            {
                using (disk)
                {
                    try
                    {
                        var one = ReadOne(disk, now);
                        if (one != null) answered.Add(one);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"Drive {disk["FriendlyName"]}: {ex.Message}");
                    }
                }
            }

            // The overlay runs before sorting, on drives that answered; drives whose DeviceId did
            // not parse carry disk number -1 and sort first.
            ApplyTestOverlay(answered);
            return answered.OrderBy(r => r.Drive.DiskNumber).ToList();
        }
    }

    private static DriveReading ReadOne(ManagementObject disk, long now)
    {
        // A missing BusType reads as 0, which BusName reports as Unknown. Bus codes 14 and 15
        // return null, so those disks are left out of the result entirely.
        int bus = Convert.ToInt32(disk["BusType"] ?? 0);
        if (bus is 14 or 15) return null;

        // Model falls back to FriendlyName when Model is null; Clean turns null into an empty
        // string, which becomes "Unknown drive" below.
        var model = Clean(disk["Model"] as string ?? disk["FriendlyName"] as string);
        uint spin = disk["SpindleSpeed"] is uint s ? s : 0u;
        int sector = Convert.ToInt32(disk["LogicalSectorSize"] ?? 512);

        // Kind is chosen in order: bus 17 gives NVMe, then MediaType 3 gives HDD, then any spindle
        // speed from 1 to one below uint.MaxValue gives HDD, then MediaType 4 gives SATA SSD, else
        // Unknown. A disk with MediaType 0 and SpindleSpeed 7200 becomes HDD. DiskNumber is -1
        // when DeviceId is missing or not a number, which skips the direct drive queries later.
        var drive = new Drive
        {
            Model = model == "" ? "Unknown drive" : model,
            Serial = Clean(disk["SerialNumber"] as string).TrimEnd('.'),
            Firmware = Clean(disk["FirmwareVersion"] as string),
            Bus = BusName(bus),
            Size = Convert.ToInt64(disk["Size"] ?? 0L),
            DiskNumber = int.TryParse(disk["DeviceId"] as string, out var d) ? d : -1,
            Kind = bus == 17 ? Kind.Nvme :
                   Convert.ToInt32(disk["MediaType"] ?? 0) == 3 ? Kind.Hdd :
                   (spin is > 0 and < uint.MaxValue
                       ? Kind.Hdd
                       : Convert.ToInt32(disk["MediaType"] ?? 0) == 4
                           ? Kind.SataSsd : Kind.Unknown)
        };
        // The key pairs the serial with the cleaned model; when the serial is empty, the cleaned
        // UniqueId takes its place.
        drive.Key = drive.Serial != ""
            ? drive.Serial + "|" + model
            : Clean(disk["UniqueId"] as string) + "|" + model;

        var r = new Reading { Ts = now };
        var sources = new List<string>();
        // error keeps the first nonzero failure code met by the queries below; WhyNot reads it
        // only when no column besides WinHealth was filled.
        var error = 0;

        // Windows' verdict on the drive. 0 healthy, 1 warning, 2 failing.
        if (disk["HealthStatus"] is ushort h && h <= 2)
            r.V[Col.WinHealth] = h;

        // Windows' own view of the same drive. The driver caches what
        // it read, so this almost always has something true.
        try
        {
            using var counters = disk.GetRelated("MSFT_StorageReliabilityCounter");
            foreach (ManagementObject c in counters)
            {
                using (c)
                {
                    // Temperatures are accepted only from 1 to 119 and wear only from 1 to 255 on
                    // SSD kinds; zero or out-of-range values leave the column empty for later
                    // sources.
                    if (Number(c["Temperature"]) is var t && t is > 0 and < 120)
                        r.V[Col.Temp] = t;
                    if (Number(c["PowerOnHours"]) is var hours && hours > 0)
                        r.V[Col.PowerOnHours] = hours;
                    if (Kind.IsSsd(drive.Kind) &&
                        Number(c["Wear"]) is var w && w is > 0 and <= 255)
                        r.V[Col.PctUsed] = w;
                    // This runs per counter instance, so the same source name may be added more
                    // than once; Distinct removes the repeats when Source is built.
                    if (r.V[Col.Temp].HasValue ||
                        r.V[Col.PowerOnHours].HasValue ||
                        r.V[Col.PctUsed].HasValue)
                        sources.Add("Windows storage counters");
                }
            }
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            // Access denied is recorded so the reason can ask for administrator rights; other
            // failures are only logged and leave error at 0.
            error = Native.ErrorAccessDenied;
        }
        catch (Exception ex) { Log.Write($"Reliability counters for {drive.Model}: {ex.Message}"); }

        // The drive itself. NVMe first, then the older ways.
        if (drive.DiskNumber >= 0)
        {
            // NVMe values overwrite what the Windows counters gave. Buses 12 and 13, SD and MMC,
            // get no direct query; every other bus tries ATA.
            if (bus == 17)
                Nvme(drive.DiskNumber, r, sources, ref error);
            else if (bus is not 12 and not 13)
                Ata(drive.DiskNumber, drive, r, sector, sources, ref error);
        }

        // A disk known only through Windows' health verdict counts as not readable.
        r.Readable = Col.Names.Select((_, i) => i).Any(i => i != Col.WinHealth && r.V[i].HasValue);
        r.Source = string.Join(" + ", sources.Distinct());
        if (!r.Readable)
            r.Reason = WhyNot(bus, error);

        return new DriveReading { Drive = drive, Reading = r };
    }

    /// <summary>
    /// Bus-specific reasons win over the error code. For other buses, access denied asks for the
    /// service, and a positive code is appended, so error 21 gives "(Windows error 21)".
    /// </summary>
    private static string WhyNot(int bus, int error) => bus switch
    {
        7 => "It is connected through a USB enclosure that does not pass health data through.",
        8 => "It is behind a RAID controller that does not pass health data through.",
        12 or 13 => "Memory cards do not report health data.",
        _ => error == Native.ErrorAccessDenied
            ? "Reading it needs administrator rights. Install Spindle so its background " +
              "service can read it."
            : "The drive did not answer health queries" + (error > 0 ? $" (Windows error {error})" : "") + "."
    };

    /// <summary>
    /// Tries a handle opened for writing first, then read-only; the first attempt that returns a
    /// log ends the loop. Codes from opening or reading fill error only while it is still 0.
    /// </summary>
    private static void Nvme(int number, Reading r, List<string> sources, ref int error)
    {
        byte[] log = null;
        foreach (var write in new[] { true, false })
        {
            using var handle = Native.Open(number, write, out var code);
            if (handle == null)
            {
                if (error == 0) error = code;
                continue;
            }
            log = Native.NvmeHealthLog(handle, out code);
            if (log != null) break;
            if (error == 0) error = code;
        }

        if (log == null) return;
        // Temperature is a 16-bit little-endian kelvin value in bytes 1 and 2; only 201 to 399 is
        // accepted and 273 subtracted, so 310 gives 37.
        int kelvin = log[1] | (log[2] << 8);
        // all zeros means the drive did not answer, not that it is cold
        if (kelvin == 0 && log.All(b => b == 0)) return;

        if (kelvin is > 200 and < 400) r.V[Col.Temp] = kelvin - 273;
        r.V[Col.CriticalWarning] = log[0];
        r.V[Col.Spare] = log[3];
        r.V[Col.SpareThreshold] = log[4];
        r.V[Col.PctUsed] = log[5];
        // Read and written totals are 128-bit counts at offsets 32 and 48, each scaled by 512,000
        // to give bytes, so a count of 2 gives 1,024,000.
        r.V[Col.Read] = Wide(log, 32) * 512000d;
        r.V[Col.Written] = Wide(log, 48) * 512000d;
        r.V[Col.PowerCycles] = Wide(log, 112);
        r.V[Col.PowerOnHours] = Wide(log, 128);
        r.V[Col.UnsafeShutdowns] = Wide(log, 144);
        r.V[Col.MediaErrors] = Wide(log, 160);
        sources.Add("NVMe health log");
    }

    /// <summary>
    /// Reads a 128-bit little-endian value as two 64-bit halves, the high half multiplied by 2^64:
    /// low 5 and high 1 give 5 + 2^64. As a double, very large values lose their lowest digits.
    /// </summary>
    private static double Wide(byte[] b, int o) =>
        BitConverter.ToUInt64(b, o) + BitConverter.ToUInt64(b, o + 8) * 18446744073709551616.0;

    private static void Ata(int number, Drive d, Reading r, int sector, List<string> sources, ref int error)
    {
        byte[] smart = null, thresholds = null, stats1 = null, stats7 = null;
        bool? failing = null;
        int code;

        using (var handle = Native.Open(number, true, out code))
        {
            if (handle == null)
            {
                // Older method sees what this cannot.
                if (error == 0) error = code;
            }
            else
            {
                // Thresholds, the failure prediction and the SMART source are fetched only when
                // the attribute table itself came back.
                smart = Native.SmartTable(handle, false, number, out code);
                if (smart == null && error == 0) error = code;
                if (smart != null)
                {
                    thresholds = Native.SmartTable(handle, true, number, out _);
                    failing = Native.SmartFailing(handle);
                    sources.Add("SMART");
                }

                // Statistics page 0 lists the supported pages: byte 8 holds the count and page
                // numbers follow from byte 9, so pages 1 and 7 are requested only when listed.
                var lists = Native.DeviceStatistics(handle, 0);
                if (lists != null)
                {
                    var avail = lists.Skip(9).Take(lists[8]).ToHashSet();
                    if (avail.Contains(1)) stats1 = Native.DeviceStatistics(handle, 1);
                    if (avail.Contains(7)) stats7 = Native.DeviceStatistics(handle, 7);
                }
            }
        }

        // Runs whenever the direct table is missing, whether the handle failed to open or the read
        // failed, and may fill table, thresholds and failing through their refs.
        if (smart == null) WmiSmart(number, ref smart, ref thresholds, ref failing, sources, ref error);

        if (smart != null)
        {
            var limits = new Dictionary<int, int>();
            // Both tables hold up to 30 entries of 12 bytes from offset 2, the last ending at byte
            // 362. ID 0 marks an empty entry. A threshold entry gives the ID at byte 0 and the
            // limit at byte 1; attributes with no threshold get -1.
            if (thresholds != null)
                for (int o = 2; o + 12 <= 362; o += 12)
                    if (thresholds[o] != 0) limits[thresholds[o]] = thresholds[o + 1];

            for (int o = 2; o + 12 <= 362; o += 12)
            {
                int id = smart[o];
                if (id == 0) continue;
                long raw = 0;
                // The raw value is six little-endian bytes from offset 5; the loop starts at the
                // most significant byte, so bytes 10 00 00 00 00 00 give 16.
                for (int i = 5; i >= 0; i--) raw = (raw << 8) | smart[o + 5 + i];
                r.Table.Add(new SmartRow
                {
                    Id = id, Value = smart[o + 3], Worst = smart[o + 4], Raw = raw,
                    Threshold = limits.GetValueOrDefault(id, -1)
                });
            }

            SmartRow Row(int id) => r.Table.FirstOrDefault(x => x.Id == id);

            // Raw values are 48 bits; counters that keep other data in
            // the high bytes are read from their low 32 bits only.
            void Grab(int col, int id, long mask = 0xFFFFFFFFFFFFL)
            {
                // A column already filled, such as power-on hours from the Windows counters, is
                // left alone, so earlier sources win.
                if (r.V[col].HasValue) return;
                var row = Row(id);
                if (row != null) r.V[col] = row.Raw & mask;
            }

            Grab(Col.Realloc, 5);
            // Masking to 32 bits turns a raw 0x000100000064 into 100 hours.
            Grab(Col.PowerOnHours, 9, 0xFFFFFFFFL);
            Grab(Col.PowerCycles, 12, 0xFFFFFFFFL);
            Grab(Col.ReportedUnc, 187);
            Grab(Col.Pending, 197);
            Grab(Col.OfflineUnc, 198);
            Grab(Col.Crc, 199);

            // Temperature moved between IDs. Take whichever is there.
            foreach (int t in new[] { 194, 190 })
            {
                // ID 194 is tried before 190, and only the low byte is used, accepted from 1 to
                // 119: a raw 0x1E0028 gives 40.
                if (r.V[Col.Temp].HasValue) continue;
                var row = Row(t);
                if (row != null && (row.Raw & 0xFF) is > 0 and < 120)
                    r.V[Col.Temp] = row.Raw & 0xFF;
            }

            // PredictFail is stored as 1 or 0 only when the failure status was actually read.
            if (failing.HasValue) r.V[Col.PredictFail] = failing.Value ? 1 : 0;
        }

        // Totals the older way. Written as sectors, converted here with
        // the size the drive says it uses.
        if (stats1 != null)
        {
            // Cycles and hours fill only empty columns, but written and read totals from this log
            // replace any earlier value: 1,000 sectors at a 4,096-byte sector size give 4,096,000
            // bytes.
            if (!r.V[Col.PowerCycles].HasValue &&
                Native.Statistic(stats1, 8, 4) is { } cyc) r.V[Col.PowerCycles] = cyc;
            if (!r.V[Col.PowerOnHours].HasValue &&
                Native.Statistic(stats1, 16, 4) is { } hrs) r.V[Col.PowerOnHours] = hrs;
            if (Native.Statistic(stats1, 24, 6) is { } wrote)
                r.V[Col.Written] = wrote * (double)sector;
            if (Native.Statistic(stats1, 40, 6) is { } read)
                r.V[Col.Read] = read * (double)sector;
            sources.Add("ATA statistics log");
        }
        // Percent used from page 7 replaces any value the Windows counters gave.
        if (stats7 != null)
            if (Native.Statistic(stats7, 8, 1) is { } used)
            {
                r.V[Col.PctUsed] = used;
                sources.Add("ATA statistics log");
            }

        // Some makers keep life used and total writes in attributes of
        // their own. Only fills what nothing above has answered.
        if (smart != null && Kind.IsSsd(d.Kind))
            VendorSsd(d, r, sources);
    }

    /// <summary>
    /// Matches the upper-cased model against maker prefixes and names; a Crucial or Micron match
    /// returns without trying the Samsung rules. Life used is 100 minus the normalized value, so 93
    /// gives 7 percent, and values above 100 are ignored. Written bytes are the raw count times
    /// 512.
    /// </summary>
    private static void VendorSsd(Drive d, Reading r, List<string> sources)
    {
        var m = d.Model.ToUpperInvariant();

        SmartRow Row(int id) => r.Table.FirstOrDefault(x => x.Id == id);

        if (m.StartsWith("CT") || m.Contains("CRUCIAL") || m.Contains("MICRON") || m.StartsWith("MTFD"))
        {
            if (r.V[Col.PctUsed] == null && Row(202) is { Value: var v } && v <= 100)
            {
                r.V[Col.PctUsed] = 100 - v;
                sources.Add("maker's SMART attribute 202");
            }
            if (r.V[Col.Written] == null && Row(246) is { } b)
            {
                r.V[Col.Written] = b.Raw * 512.0;
                sources.Add("maker's SMART attribute 246");
            }
            return;
        }

        if (m.Contains("SAMSUNG"))
        {
            if (r.V[Col.PctUsed] == null && Row(177) is { Value: var v } && v <= 100)
            {
                r.V[Col.PctUsed] = 100 - v;
                sources.Add("maker's SMART attribute 177");
            }
            if (r.V[Col.Written] == null && Row(241) is { } b)
            {
                r.V[Col.Written] = b.Raw * 512.0;
                sources.Add("maker's SMART attribute 241");
            }
        }
    }

    /// <summary>
    /// Finds the disk's PNP device ID by index, then reads WMI instances whose InstanceName starts
    /// with that ID, ignoring case.
    /// </summary>
    private static void WmiSmart(
        int number, ref byte[] table, ref byte[] thresholds,
        ref bool? failing, List<string> sources, ref int error)
    {
        // The same answer going through the driver Windows installs
        // for every disk, whichever way it is connected.
        try
        {
            string? pnp = null;
            using (var q = new ManagementObjectSearcher("root\\cimv2",
                       $"SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Index = {number}"))
            using (var drives = q.Get())
                foreach (ManagementObject d in drives)
                    using (d) pnp = d["PNPDeviceID"] as string;
            if (string.IsNullOrEmpty(pnp)) return;

            // Returns the property from the first matching instance only, or null when none match.
            byte[]? InstanceBytes(string cls, string prop)
            {
                using var q = new ManagementObjectSearcher("root\\wmi", $"SELECT * FROM {cls}");
                using var instances = q.Get();
                foreach (ManagementObject o in instances)
                    using (o)
                    {
                        var inst = o["InstanceName"] as string ?? "";
                        if (inst.StartsWith(pnp!, StringComparison.OrdinalIgnoreCase))
                            return o[prop] as byte[];
                    }
                return null;
            }

            var blob = InstanceBytes("MSStorageDriver_FailurePredictData", "VendorSpecific");
            // A blob shorter than 362 bytes cannot hold all 30 entries and is ignored. It is
            // copied into a zeroed 512-byte buffer, and the checksum is checked only when all 512
            // bytes arrived.
            if (blob != null && blob.Length >= 362)
            {
                var tbl = new byte[512];
                Array.Copy(blob, tbl, Math.Min(blob.Length, 512));
                if (blob.Length < 512 || Native.Checksum(tbl))
                {
                    table = tbl;
                    sources.Add("SMART (through Windows)");
                    var th = InstanceBytes("MSStorageDriver_FailurePredictThresholds", "VendorSpecific");
                    if (th != null && th.Length >= 362)
                    {
                        thresholds = new byte[512];
                        Array.Copy(th, thresholds, Math.Min(th.Length, 512));
                    }
                    using var q = new ManagementObjectSearcher("root\\wmi",
                        "SELECT * FROM MSStorageDriver_FailurePredictStatus");
                    using var statuses = q.Get();
                    // Every matching status instance is read, so when several match, the last one
                    // sets failing.
                    foreach (ManagementObject o in statuses)
                        using (o)
                        {
                            var inst = o["InstanceName"] as string ?? "";
                            if (inst.StartsWith(pnp!, StringComparison.OrdinalIgnoreCase) &&
                                o["PredictFailure"] is bool f)
                                failing = f;
                        }
                }
            }
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            // Access denied is kept only when no earlier failure was recorded.
            if (error == 0) error = Native.ErrorAccessDenied;
        }
        catch (Exception ex)
        {
            // Not-supported errors are dropped silently; any other failure is logged.
            if (ex is not ManagementException { ErrorCode: ManagementStatus.NotSupported })
                Log.Write($"SMART through Windows: {ex.Message}");
        }
    }

    /// <summary>
    /// Volumes whose letter has no partition entry get disk -1, as do all volumes when the
    /// partition query failed. Only fixed, ready volumes with a positive size are listed.
    /// </summary>
    public static List<(VolumeRow row, int disk)> ReadVolumes()
    {
        var now = Fmt.Now;
        var diskByLetter = new Dictionary<char, int>();
        try
        {
            using var s = new ManagementObjectSearcher(StorageNs,
                "SELECT DiskNumber, DriveLetter FROM MSFT_Partition");
            using var partitions = s.Get();
            foreach (ManagementObject o in partitions)
                using (o)
                {
                    // Letters are upper-cased and blank ones skipped; a letter seen twice keeps
                    // the last disk number.
                    if (o["DriveLetter"] is char c && c > ' ')
                        diskByLetter[char.ToUpperInvariant(c)] = Convert.ToInt32(o["DiskNumber"]);
                }
        }
        catch (Exception ex) { Log.Write("Partitions: " + ex.Message); }

        var all = new List<(VolumeRow, int)>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady || d.TotalSize <= 0) continue;
                // The trailing backslash is dropped, so "C:\" becomes "C:", and its first
                // character is the lookup letter.
                var name = d.Name.TrimEnd('\\');
                all.Add((new VolumeRow
                {
                    Ts = now, Name = name, Label = d.VolumeLabel, Fs = d.DriveFormat,
                    Size = d.TotalSize, Free = d.TotalFreeSpace
                }, diskByLetter.GetValueOrDefault(char.ToUpperInvariant(name[0]), -1)));
            }
            catch (Exception ex) { Log.Write("Volume " + d.Name + ": " + ex.Message); }
        }
        return all;
    }

    /// <summary>
    /// Splits on spaces and rejoins, collapsing runs and trimming ends: "  WDC   WD10 " becomes
    /// "WDC WD10"; null gives an empty string.
    /// </summary>
    private static string Clean(string s) =>
        string.Join(' ', (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Null stays null, so missing WMI values stay apart from zero.
    /// </summary>
    private static double? Number(object o) => o == null ? null : Convert.ToDouble(o);

    private static string BusName(int bus) => bus switch
    {
        1 => "SCSI",
        3 => "ATA",
        4 => "FireWire",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        16 => "Storage Spaces",
        17 => "NVMe",
        _ => "Unknown"
    };

    /// <summary>
    /// Tests can point this at a file that describes the drives they want
    /// to see, so the coaching is checked against every way a drive can
    /// be written. Off unless the source directory is present, so it
    /// cannot alter a normal run.
    /// </summary>
    public static bool TestOverlayActive =>
        Paths.DevDir != null &&
        (Environment.GetEnvironmentVariable("SPINDLE_TEST_OVERLAY") is { Length: > 0 } p &&
         File.Exists(p));

    /// <summary>
    /// The JSON maps a drive serial to column names and values; names not in Col.Names are skipped.
    /// Any value applied marks the reading readable and replaces its source with the overlay
    /// marker. A file read or parse failure is logged and the readings stay as read.
    /// </summary>
    private static void ApplyTestOverlay(List<DriveReading> list)
    {
        if (!TestOverlayActive) return;
        var path = Environment.GetEnvironmentVariable("SPINDLE_TEST_OVERLAY")!;
        try
        {
            var spec = System.Text.Json.JsonSerializer
                .Deserialize<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(path))
                ?? new();

            foreach (var one in list)
                if (spec.TryGetValue(one.Drive.Serial, out var values))
                    foreach (var (name, value) in values)
                    {
                        int i = Array.IndexOf(Col.Names, name);
                        if (i < 0) continue;
                        one.Reading.V[i] = value;
                        one.Reading.Readable = true;
                        one.Reading.Source = "TEST OVERLAY";
                    }
        }
        catch (Exception ex) { Log.Write("Test overlay: " + ex.Message); }
    }
}
