/*
 * Plans and carries out two disk operations on Windows: growing an NTFS volume into unallocated
 * space after it, or taking space from the NTFS volume directly after it. The disk layout comes
 * from one PowerShell script whose JSON output is turned into disks and partitions sorted by
 * offset; Options and Check both rely on that order to find a partition's physical neighbour. Run
 * performs a move in a fixed sequence: robocopy the source to a safety copy, verify it, remove the
 * source partition, resize the target, recreate the source in what is left, then copy back and
 * verify. Progress goes into one shared SpaceStatus through a callback and can be kept in a JSON
 * status file that another process reads. Failures after the source is removed go through Recover,
 * which rebuilds the volume from the safety copy.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Spindle.Core;

public static class SpaceMover
{
    /// <summary>
    /// Sizes and offsets are aligned by integer division and multiplication, for example x / MiB *
    /// MiB, which rounds down to a whole mebibyte.
    /// </summary>
    public const long MiB = 1024L * 1024;
    public const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// Prints one compressed JSON object with the keys disks, parts, vols and pagefiles. Enum
    /// values are forced into strings with "$(...)" so the JSON holds names and not numbers. A
    /// partition without a letter has a NUL char as DriveLetter, and Trim turns it into an empty
    /// string. Volumes without a letter are filtered out, so partitions and volumes can only be
    /// joined by letter.
    /// </summary>
    const string LayoutScript = """
        $d = @(Get-Disk | Select-Object Number, FriendlyName, Size, @{n='Style';e={"$($_.PartitionStyle)"}}, @{n='Bus';e={"$($_.BusType)"}})
        $p = @(Get-Partition | Select-Object DiskNumber, PartitionNumber, Offset, Size, @{n='Letter';e={"$($_.DriveLetter)".Trim([char]0)}}, @{n='Kind';e={"$($_.Type)"}}, IsSystem, IsBoot)
        $v = @(Get-Volume | Where-Object { $_.DriveLetter } | Select-Object @{n='Letter';e={"$($_.DriveLetter)"}}, FileSystem, FileSystemLabel, Size, SizeRemaining)
        $f = @(Get-CimInstance Win32_PageFileUsage -ErrorAction SilentlyContinue | ForEach-Object { "$($_.Name)" })
        @{ disks = $d; parts = $p; vols = $v; pagefiles = $f } | ConvertTo-Json -Depth 4 -Compress
        """;

    /// <summary>
    /// Run calls Advance with these indexes, so the order here must match those calls. The numbered
    /// notes mark indexes that Run uses, and "progressive" marks steps that also report a
    /// percentage.
    /// </summary>
    public static readonly string[] MoveSteps =
    [
        "Check the drives",
        "Copy the files to the safety copy",          // 1  progressive
        "Check the safety copy",
        "Catch any last changes",
        "Remove the volume",
        "Extend the neighbouring volume",             // 5
        "Recreate the volume",                        // 6
        "Copy the files back",                        // 7  progressive
        "Check the files",
        "Remove the safety copy"                      // 9
    ];

    /// <summary>
    /// Used when the plan is not a move; Run only ever advances to index 0 and 1 of this array.
    /// </summary>
    public static readonly string[] ExtendSteps = ["Check the drives", "Extend the volume"];

    /// <summary>
    /// The folders after /XD and the files after /XF are the same names that Walk skips, so Verify
    /// never expects what robocopy never copied. /XJ leaves junctions out of the copy, and FixLinks
    /// recreates them afterwards. /R:2 /W:2 limits retries on a locked file to two, with two
    /// seconds between them.
    /// </summary>
    static readonly string[] CopyArgs =
    [
        "/E", "/COPY:DATSO", "/DCOPY:DAT", "/XJ",
        "/R:2", "/W:2", "/XD", "System Volume Information", "$RECYCLE.BIN",
        "/XF", "pagefile.sys", "swapfile.sys", "hiberfil.sys"
    ];

    /// <summary>
    /// Shared by every Copy call. When true, Copy keeps /COPY:DATSO and adds /B. When false, it
    /// swaps in /COPY:DAT and omits /B, so security and owner are not copied.
    /// </summary>
    internal static bool BackupMode = true;

    // ---------- Planning ----------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FindData
    {
        /// <summary>
        /// Field order and sizes must match the native structure that FindFirstFileW fills, or
        /// Reserved0 would be read from the wrong offset.
        /// </summary>
        public uint Attributes;
        public uint CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh;
        public uint SizeHigh, SizeLow;
        public uint Reserved0;           // when the file is a reparse point: what kind
        public uint Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string Short;
    }

    /// <summary>
    /// Only ReparseTag calls this, to read the reparse tag from Reserved0 of the found entry.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr FindFirstFileW(string name, out FindData data);

    /// <summary>
    /// Each handle that FindFirstFileW returns successfully is passed here once.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr handle);

    const long Adjacent = 16 * MiB;      // a partition counts as next to P if at most this gap is on the disk

    /// <summary>
    /// WriteStatus and ReadStatus both use this one path, which is how the two processes see the
    /// same status.
    /// </summary>
    public static string StatusFile => Path.Combine(Paths.DataDir, "space-move.json");

    /// <summary>
    /// Runs LayoutScript once and joins partitions to volumes by upper-cased drive letter. It
    /// returns the disks sorted by number, with each disk's partitions sorted by offset. A
    /// PowerShell failure surfaces as the SpaceException thrown by Ps.
    /// </summary>
    public static List<DiskInfo> ReadLayout()
    {
        // JsonElement values are only valid while doc lives, so everything needed is copied out
        // into DiskInfo and PartInfo before the method returns.
        using var doc = JsonDocument.Parse(Ps(LayoutScript));
        var root = doc.RootElement;

        // PowerShell prints [] for no pagefiles and an object for one of them.
        var pagefiles = Arr(root, "pagefiles").Select(e => e.GetString() ?? "").ToList();
        // Keys are upper-cased so the lookup on part.Letter, which is upper-cased too, matches
        // whatever case PowerShell printed.
        var volumes = Arr(root, "vols").ToDictionary(v => Str(v, "Letter").ToUpperInvariant(), v => v);
        // Disks are built before partitions so that each partition can be attached to its disk by
        // number.
        var disks = Arr(root, "disks").Select(d => new DiskInfo
        {
            Number = Int(d, "Number"), Name = Str(d, "FriendlyName"), Size = Num(d, "Size"),
            Style = Str(d, "Style"), Bus = Str(d, "Bus")
        }).ToList();

        foreach (var p in Arr(root, "parts"))
        {
            var part = new PartInfo
            {
                Disk = Int(p, "DiskNumber"), Number = Int(p, "PartitionNumber"),
                Offset = Num(p, "Offset"), Size = Num(p, "Size"),
                Letter = Str(p, "Letter").ToUpperInvariant(), Type = Str(p, "Kind"),
                IsSystem = Bool(p, "IsSystem"), IsBoot = Bool(p, "IsBoot"),
            };
            // Only lettered partitions get file system, label, sizes and the page-file flag from
            // here. A partition without a letter is skipped by Options and cannot pass Check as an
            // NTFS volume.
            if (part.Letter != "" && volumes.TryGetValue(part.Letter, out var vol))
            {
                part.Fs = Str(vol, "FileSystem");
                part.Label = Str(vol, "FileSystemLabel");
                part.VolSize = Num(vol, "Size");
                part.Free = Num(vol, "SizeRemaining");
                // A page file path such as "c:\pagefile.sys" starts with "C:" under a
                // case-insensitive comparison, so it marks the C partition.
                part.HasPagefile = pagefiles.Any(f => f.StartsWith(part.Letter + ":", StringComparison.OrdinalIgnoreCase));
            }
            // A partition whose disk number is not among the disks is dropped, because the ?. call
            // does nothing on null.
            disks.FirstOrDefault(x => x.Number == part.Disk)?.Parts.Add(part);
        }
        // Sorting by offset makes Parts[i + 1] the next partition on the disk, which Options,
        // Check and the adjacency rule depend on.
        foreach (var d in disks) d.Parts = d.Parts.OrderBy(p => p.Offset).ToList();
        return disks.OrderBy(d => d.Number).ToList();

        // A missing property yields nothing and an array yields its items. A single object yields
        // a one-item sequence, and any other kind of value yields nothing.
        static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
            !e.TryGetProperty(name, out var v) ? [] :
            v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() :
            v.ValueKind == JsonValueKind.Object ? new[] { v } : [];
        // True only for a JSON true. A missing property, false or null all give false.
        static bool Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Judged only by the bus type text containing "Virtual", ignoring case.
    /// </summary>
    public static bool IsVirtual(DiskInfo d) => d.Bus.Contains("Virtual", StringComparison.OrdinalIgnoreCase);

    /// Windows keeps most of the last megabyte free so the disk can be repartitioned.
    static long Tail(DiskInfo d) => MiB;

    /// Each option the machine can actually do right now.
    public static List<SpaceOption> Options(List<DiskInfo> layout)
    {
        var list = new List<SpaceOption>();

        foreach (var disk in layout)
        {
            for (var i = 0; i < disk.Parts.Count; i++)
            {
                var p = disk.Parts[i];
                // Only lettered NTFS partitions can be the volume that grows.
                if (p.Letter == "" || p.Fs != "NTFS") continue;
                var next = i + 1 < disk.Parts.Count ? disk.Parts[i + 1] : null;
                // The last partition on a disk measures its room up to the disk size minus Tail,
                // which leaves one MiB at the end.
                var nextStart = next?.Offset ?? disk.Size - Tail(disk);
                var room = nextStart - p.End;

                // With room of at least 1 GiB an extend option is offered, rounded down to MiB.
                // Room of at most Adjacent can lead to a move option. Room between 16 MiB and 1
                // GiB offers neither.
                if (room >= GiB)
                    list.Add(new() { Kind = "extend", Disk = disk, Target = p, MaxBytes = room / MiB * MiB });
                else if (next != null && room <= Adjacent && next.Letter != "" && next.Fs == "NTFS")
                {
                    // Space locked away inside the neighbouring volume itself.
                    var keep = Keep(next.Used);
                    // Example: the neighbour has VolSize 500 GiB and Used 100 GiB, so Keep gives
                    // max(2 GiB, 5 GiB) = 5 GiB and give = 395 GiB. The option is added only when
                    // this is at least 1 GiB.
                    var give = next.VolSize - next.Used - keep;
                    if (give >= GiB)
                        list.Add(new() { Kind = "move", Disk = disk, Target = p, Source = next, MaxBytes = give / MiB * MiB });
                }
            }
        }
        return list;
    }

    /// Keep this much spare on the source afterwards — at least 5% or 2 GB.
    public static long Keep(long used) => Math.Max(2 * GiB, used / 20);

    /// Free space a safety copy of `used` needs: the files, their size on disk
    /// and room for the copy to finish before the original is deleted.
    public static long StagingNeed(long used) => used + used / 50 + GiB;

    /// <summary>
    /// Picks volumes for the safety copy: lettered NTFS or ReFS volumes that are neither source nor
    /// target and have StagingNeed free. Example: source Used 100 GiB needs 100 + 2 + 1 = 103 GiB.
    /// Sorting on the bool in descending order puts volumes on other disks first, then sorts by the
    /// most free space.
    /// </summary>
    public static List<PartInfo> StagingChoices(List<DiskInfo> layout, PartInfo source, PartInfo target) =>
        layout.SelectMany(d => d.Parts)
            .Where(p => p.Letter != "" && p.Letter != source.Letter && p.Letter != target.Letter
                        && p.Fs is "NTFS" or "ReFS"
                        && p.Free >= StagingNeed(source.Used))
            .OrderByDescending(p => p.Disk != source.Disk)    // a different drive is safer
            .ThenByDescending(p => p.Free)
            .ToList();

    // ---------- Checks (run unprivileged, and again inside the privileged worker)

    /// Everything that would make the move unsafe.
    public static List<string> Check(SpacePlan plan, List<DiskInfo> layout)
    {
        // An empty result means the plan may run. Run calls this again in the worker with a
        // freshly read layout.
        var problems = new List<string>();
        var disk = layout.FirstOrDefault(d => d.Number == plan.Disk);
        var target = disk?.Parts.FirstOrDefault(p => p.Letter == plan.Target);
        // Without the disk or the target, nothing else can be checked, so this one message is
        // returned on its own.
        if (disk == null || target == null)
            return [$"{plan.Target}: is not on disk {plan.Disk} any more."];

        // The environment variable lets a self-test run on a virtual disk.
        if (IsVirtual(disk) && Environment.GetEnvironmentVariable("SPINDLE_SPACE_SELFTEST") != "1")
            problems.Add("This is a virtual disk.");
        if (target.Fs != "NTFS") problems.Add($"{target.Name} is not NTFS.");
        // Example: GiB + 300 KiB aligns to 1 GiB and passes, while GiB - 1 aligns to 1023 MiB and
        // is rejected.
        if (Align(plan.Bytes) < GiB) problems.Add("Move at least 1 GB.");

        var i = disk.Parts.IndexOf(target);
        // For an extend, only the unallocated gap after the target matters, and the move checks
        // below are skipped by the early return.
        if (!plan.IsMove)
        {
            var next = i + 1 < disk.Parts.Count ? disk.Parts[i + 1].Offset : disk.Size - Tail(disk);
            if (plan.Bytes > next - target.End)
                problems.Add($"There is not that much unallocated space after {target.Name}.");
            return problems;
        }

        // The source is looked up only on the target's disk, so a letter on another disk, or no
        // such letter at all, gets this message.
        var source = disk.Parts.FirstOrDefault(p => p.Letter == plan.Source);
        if (source == null)
            return [$"{plan.Source}: is not on the same disk as {plan.Target}:. Space can only move between volumes on one physical drive."];

        // Uses the same neighbour and Adjacent rule as Options, so a plan built there passes here
        // unless the disk changed.
        if (i + 1 >= disk.Parts.Count || disk.Parts[i + 1] != source || source.Offset - target.End > Adjacent)
            problems.Add($"{source.Name} does not sit directly after {target.Name} on the disk, so its space cannot be given to it.");
        if (source.Fs != "NTFS")
            problems.Add($"{source.Name} is {(source.Fs == "" ? "not formatted" : source.Fs)}; only NTFS volumes can be moved.");
        if (source.IsBoot || source.IsSystem)
            problems.Add($"{source.Name} holds Windows itself, so it cannot be removed and recreated.");
        if (source.HasPagefile)
            problems.Add($"{source.Name} holds the Windows page file. Move the page file to another drive first (System Properties → Advanced → Performance → Virtual memory).");
        if (source.Type is "Logical" or "Extended")
            problems.Add($"{source.Name} is a logical partition inside an extended partition, which this cannot handle safely.");

        // Example: VolSize 500 GiB, Used 100 GiB and Keep 5 GiB give a limit of 395 GiB. A request
        // for 400 GiB leaves 100 GiB, which is less than 105 GiB, so the plan is refused.
        var left = source.VolSize - plan.Bytes;
        if (left < source.Used + Keep(source.Used))
            problems.Add($"{source.Name} holds {Fmt.Size(source.Used)} of files and must keep {Fmt.Size(Keep(source.Used))} spare, so it can give at most {Fmt.Size(Math.Max(0, source.VolSize - source.Used - Keep(source.Used)))}.");

        // The safety copy may be on any disk, but it is compared with source and target by letter.
        var st = layout.SelectMany(d => d.Parts).FirstOrDefault(p => p.Letter == plan.Staging);
        if (st == null)
            problems.Add("Choose a drive for the safety copy.");
        else if (st.Letter == source.Letter || st.Letter == target.Letter)
            problems.Add("The safety copy must go on a different drive.");
        else if (st.Free < StagingNeed(source.Used))
            problems.Add($"{st.Name} has {Fmt.Size(st.Free)} free; the safety copy needs {Fmt.Size(StagingNeed(source.Used))}.");

        return problems;

        static long Align(long s) => s / MiB * MiB;
    }

    // ---------- Running -----------------------------------------------------

    /// Returns the final status. Runs in the elevated worker. Any failure leaves
    /// the volume being removed either intact or restored. The volume is only
    /// removed after every file is copied and checked.
    public static SpaceStatus Run(SpacePlan plan, Action<SpaceStatus> report, string failAt = "")
    {
        // Id is the first 12 hex digits of a new GUID. Pid is the worker's own process id, which
        // Running later checks. Steps copies the array that fits the kind of plan.
        var s = new SpaceStatus
        {
            Id = Guid.NewGuid().ToString("N")[..12], Pid = Environment.ProcessId, Started = Fmt.Now, Plan = plan,
            Steps = [.. plan.IsMove ? MoveSteps : ExtendSteps]
        };

        // Every call updates the shared status, logs the step name and reports it. Failure
        // injection fires only on calls that pass no percentage, which makes progress calls
        // immune.
        void Advance(int step, string message, double pct = -1)
        {
            s.Step = step; s.Message = message; s.Percent = pct; s.Updated = Fmt.Now;
            Log.Write($"Space move {s.Id}: [{s.Steps[step]}] {message}");
            report(s);
            // Only at the start of a step, not on progress reports.
            if (failAt != "" && s.Steps[step].Contains(failAt, StringComparison.OrdinalIgnoreCase) && pct < 0)
                throw new SpaceException($"Failure injected by the self-test at \"{s.Steps[step]}\".");
        }

        // These three flags record how far the destructive part got. The catch block uses removed,
        // and Recover uses extended and recreated to decide what to rebuild.
        var removed = false;         // the source volume has been removed from the disk
        var extended = false;        // the neighbour has been made bigger
        var recreated = false;       // the volume has been put back in restored space
        // oldSource, label, cluster and staging are captured before removal, because Recover needs
        // them after the partition is gone.
        PartInfo? oldSource = null;
        var label = "";
        int cluster = 4096;
        var staging = "";

        try
        {
            // The layout is read again inside the worker instead of trusting the layout the plan
            // was made from.
            Advance(0, "Reading the disk layout.");
            var layout = ReadLayout();
            var problems = Check(plan, layout);
            // If the disk or target has vanished, the collected problems become the exception
            // message.
            var disk = layout.FirstOrDefault(d => d.Number == plan.Disk) ?? throw new SpaceException(string.Join(" ", problems));
            var part = disk.Parts.FirstOrDefault(p => p.Letter == plan.Target) ?? throw new SpaceException(string.Join(" ", problems));

            if (!plan.IsMove)
            {
                // For an extend, any problem stops the run before anything on the disk changes.
                if (problems.Count > 0) throw new SpaceException(string.Join(" ", problems));
                Advance(1, $"Extending {plan.Target}: by {Fmt.Size(plan.Bytes)}.");
                // Resize-Partition takes the new total size. Example: a 200 GiB partition and a
                // request of 10 GiB + 300 KiB give 210 GiB.
                Ps($"Resize-Partition -DiskNumber {disk.Number} -PartitionNumber {part.Number} -Size {part.Size + plan.Bytes / MiB * MiB}");
                return Finish(s, report, $"{plan.Target}: is now {Fmt.Size(part.Size + plan.Bytes)}.");
            }

            oldSource = disk.Parts.FirstOrDefault(p => p.Letter == plan.Source) ?? throw new SpaceException(string.Join(" ", problems));
            // The BitLocker check is added only here, in the worker, on top of Check.
            problems.AddRange(AdminChecks(oldSource));
            if (problems.Count > 0) throw new SpaceException(string.Join(" ", problems));

            label = oldSource.Label;
            // The recreated volume gets the same cluster size as the old one. Output that does not
            // parse, or a value of 0, falls back to 4096.
            cluster = int.TryParse(Ps($"(Get-Volume -DriveLetter {plan.Source}).AllocationUnitSize").Trim(), out var n) && n > 0 ? n : 4096;
            var src = $@"{plan.Source}:\";
            // The folder name carries the source letter and the local time to the second, so runs
            // in different seconds use different folders.
            staging = Path.Combine($@"{plan.Staging}:\", $"Spindle safety copy of {plan.Source} {DateTime.Now:yyyy-MM-dd HHmmss}");
            s.StagingPath = staging;
            Directory.CreateDirectory(staging);

            Advance(1, $"Copying {Fmt.Size(oldSource.Used)} from {plan.Source}: to {plan.Staging}:.", 0);
            // Each progress report from Copy re-enters Advance for step 1 with a percentage.
            Copy(src, staging, oldSource.Used, p => Advance(1, $"Copying {Fmt.Size(oldSource.Used)} from {plan.Source}: to {plan.Staging}:.", p));
            // Clears Hidden and System on the safety copy folder so it shows normally if it is
            // ever left behind.
            new DirectoryInfo(staging).Attributes &= ~(FileAttributes.Hidden | FileAttributes.System);

            Advance(2, "Comparing every file with the original.");
            Verify(src, staging);

            // Anything written while the first copy ran.
            Advance(3, "Copying anything that changed while the first copy ran.");
            // A second robocopy pass with no total and no progress picks up files that changed
            // during the first pass. The check after it must pass again before anything is
            // removed.
            Copy(src, staging, 0, null);
            Verify(src, staging);

            // ---- from here the source volume goes ----
            Advance(4, $"Removing {plan.Source}:.");
            // The source must still have the same offset and size as at the start. If not, the run
            // stops while removed is still false, so the catch block deletes the safety copy.
            var fresh = ReadLayout().First(d => d.Number == plan.Disk);
            var cur = fresh.Parts.FirstOrDefault(p => p.Letter == plan.Source);
            if (cur == null || cur.Offset != oldSource.Offset || cur.Size != oldSource.Size)
                throw new SpaceException($"{plan.Source}: changed on the disk during the copy, so it was left alone.");
            Ps($"Remove-Partition -DiskNumber {plan.Disk} -PartitionNumber {cur.Number} -Confirm:$false");
            // Set immediately after removal, so any later failure goes through Recover instead of
            // the "nothing changed" path.
            removed = true;

            Advance(5, $"Extending {plan.Target}: by {Fmt.Size(plan.Bytes)}.");
            // The new size is computed from part.Size read at the start of the run, plus the
            // request rounded down to MiB, as in the extend path.
            var grow = part.Size + plan.Bytes / MiB * MiB;
            Ps($"Resize-Partition -DiskNumber {plan.Disk} -PartitionNumber {part.Number} -Size {grow}");
            extended = true;

            Advance(6, $"Recreating {plan.Source}: in the space that is left.");
            // Recreate reads the layout again to find where the grown target now ends.
            Recreate(plan, oldSource, label, cluster);
            recreated = true;

            Advance(7, $"Copying {Fmt.Size(oldSource.Used)} back to {plan.Source}:.", 0);
            // Copying back uses the same robocopy switches and link handling as the first copy.
            Copy(staging, src, oldSource.Used, p => Advance(7, $"Copying {Fmt.Size(oldSource.Used)} back to {plan.Source}:.", p));
            Advance(8, "Comparing every file with the safety copy.");
            Verify(staging, src);

            Advance(9, $"Deleting the safety copy on {plan.Staging}:.");
            // A failed delete of the safety copy only adds a warning. StagingPath stays set, so
            // the status still points at the leftover folder.
            var warning = "";
            try
            {
                DeleteTree(staging);
                s.StagingPath = "";
            }
            catch (Exception ex)
            {
                warning = $" The safety copy at {staging} could not be fully deleted ({ex.Message}); you can delete it yourself.";
            }
            return Finish(s, report, $"Done. {plan.Target}: grew by {Fmt.Size(plan.Bytes)} and {plan.Source}: is back with all its files." + warning);
        }
        catch (Exception ex)
        {
            Log.Write($"Space move {s.Id} failed: {ex}");
            s.Error = ex.Message;

            // Without removal, the disk is unchanged, so the safety copy is deleted and any error
            // doing so is ignored.
            if (!removed)
            {
                // Nothing on disk changed; the safety copy is not needed.
                if (staging != "" && Directory.Exists(staging))
                {
                    try { DeleteTree(staging); s.StagingPath = ""; } catch { }
                }
                // An extend plan has no Source letter, so the Target letter is named instead.
                s.Message = $"Stopped before anything on the disk was changed. {plan.Source}{(plan.Source == "" ? plan.Target : "")}: is exactly as it was.";
            }
            else
            {
                // oldSource is set whenever removed is true, because removal happens only after it
                // was assigned.
                s.Message = Recover(plan, oldSource!, label, cluster, staging, extended, recreated, s);
            }
            s.Done = true; s.Ok = false; s.Updated = Fmt.Now;
            report(s);
            return s;
        }
    }

    /// <summary>
    /// Marks the last step and 100 percent. For an extend this is step 1 of ExtendSteps.
    /// </summary>
    static SpaceStatus Finish(SpaceStatus s, Action<SpaceStatus> report, string message)
    {
        s.Step = s.Steps.Count - 1; s.Percent = 100; s.Message = message;
        s.Done = true; s.Ok = true; s.Updated = Fmt.Now;
        Log.Write($"Space move {s.Id}: {message}");
        report(s);
        return s;
    }

    /// Put the source volume back and copy its files back from the safety copy.
    static string Recover(SpacePlan plan, PartInfo oldSource, string label, int cluster, string staging,
        bool extended, bool recreated, SpaceStatus s)
    {
        // If the volume was not recreated yet, it is rebuilt first; either way the files are then
        // copied back from the safety copy. Without extension, the old space is still free, so the
        // original offset and size are reused exactly; after extension, Recreate fits the volume
        // into the space that is left. A failure anywhere sets FilesInStaging and keeps the
        // folder.
        try
        {
            if (!recreated)
            {
                // Not extended yet, so the old space is still free: put the
                // volume back exactly where it was.
                if (!extended)
                    Ps($"New-Partition -DiskNumber {plan.Disk} -Offset {oldSource.Offset} -Size {oldSource.Size} " +
                       $"-DriveLetter {plan.Source} | Format-Volume -FileSystem NTFS -NewFileSystemLabel '{Q(label)}' " +
                       $"-AllocationUnitSize {cluster} -Confirm:$false -Force | Out-Null");
                else
                    Recreate(plan, oldSource, label, cluster);
            }
            var src = $@"{plan.Source}:\";
            // Total is 0, so no progress is reported. The copy and the check must both succeed
            // before the safety copy is deleted.
            Copy(staging, src, 0, null);
            Verify(staging, src);
            try { DeleteTree(staging); s.StagingPath = ""; } catch { }
            return $"It went wrong part-way, so Spindle put {plan.Source}: back{(extended ? " (with " + plan.Target + ": already enlarged)" : " as it was")} and copied every file back, checked. Nothing was lost.";
        }
        catch (Exception ex)
        {
            Log.Write($"Space move recovery failed: {ex}");
            s.FilesInStaging = true;
            return $"It went wrong part-way and {plan.Source}: could not be put back automatically. " +
                   $"Your files are safe and complete in {staging}. Do not delete that folder. " +
                   $"Spindle can try again, or the files can be copied back by hand once {plan.Source}: exists again.";
        }
    }

    /// New partition on the plan's disk, in the space between the end of the
    /// target and the end of the old source volume.
    static void Recreate(SpacePlan plan, PartInfo oldSource, string label, int cluster)
    {
        // Example: the target ends at 210 GiB + 1 byte and the old source ended at 500 GiB. Then
        // start is 210 GiB + 1 MiB and the size is 500 GiB minus that start. Rounding start up and
        // end down keeps the new partition on whole MiB and inside the old bounds. Any partition
        // other than the target that overlaps this range stops it.
        var disk = ReadLayout().First(d => d.Number == plan.Disk);
        var target = disk.Parts.First(p => p.Letter == plan.Target);
        var start = (target.End + MiB - 1) / MiB * MiB;
        var end = oldSource.End / MiB * MiB;
        if (disk.Parts.Any(p => p != target && p.Offset < end && p.End > start))
            throw new SpaceException("The space where the volume belongs is not free.");
        // Q doubles single quotes so the label stays one PowerShell single-quoted string; for
        // example it's becomes 'it''s'.
        Ps($"New-Partition -DiskNumber {plan.Disk} -Offset {start} -Size {end - start} " +
           $"-DriveLetter {plan.Source} | Format-Volume -FileSystem NTFS -NewFileSystemLabel '{Q(label)}' " +
           $"-AllocationUnitSize {cluster} -Confirm:$false -Force | Out-Null");
    }

    /// <summary>
    /// Reads the BitLocker conversion status of the source volume. When the class or volume is not
    /// found, the script prints 0. Only output of "0" or nothing passes; any other value adds the
    /// BitLocker problem.
    /// </summary>
    static List<string> AdminChecks(PartInfo source)
    {
        var list = new List<string>();
        var e = Ps($@"$v = Get-CimInstance -Namespace root\cimv2\Security\MicrosoftVolumeEncryption -ClassName Win32_EncryptableVolume -Filter ""DriveLetter='{source.Letter}:'"" -ErrorAction SilentlyContinue
if ($v) {{ ($v | Invoke-CimMethod -MethodName GetConversionStatus).ConversionStatus }} else {{ 0 }}").Trim();
        if (e is not "0" and not "")
            list.Add($"{source.Name} is encrypted with BitLocker. Turn BitLocker off for it first.");
        return list;
    }

    // ---------- Copy & verify -----------------------------------------------

    internal static void Copy(string from, string to, long total, Action<double>? progress)
    {
        // A drive root such as "D:\" keeps its backslash, because "D:" alone would mean the
        // current folder on that drive. Other paths lose any trailing backslash.
        var src = from.TrimEnd('\\') + (from.EndsWith(":\\") ? "\\" : "");
        var dst = to.TrimEnd('\\') + (to.EndsWith(":\\") ? "\\" : "");
        var args = new List<string> { src, dst };
        args.AddRange(BackupMode ? CopyArgs : CopyArgs.Select(a => a == "/COPY:DATSO" ? "/COPY:DAT" : a));
        if (BackupMode) args.Add("/B");
        // /BYTES prints sizes as plain byte counts for the regex. /NP, /NDL, /NJH and /NJS drop
        // percentages, folder lines, header and summary, so most remaining lines describe one
        // file.
        args.AddRange(["/BYTES", "/NP", "/NDL", "/NJH", "/NJS"]);
        long done = 0;
        var last = 0L;
        // Matches an optional word such as a file class, then spaces, the size digits and the
        // start of the name. The digits are added to done.
        var size = new Regex(@"^\s*[A-Za-z* ]*?\s+(\d+)\s+\S", RegexOptions.Compiled);

        var code = Robocopy(args, line =>
        {
            if (line.Contains(" ERROR ")) Log.Write("robocopy: " + line.Trim());
            var m = size.Match(line);
            if (m.Success && long.TryParse(m.Groups[1].Value, out var b)) done += b;
            // Progress is reported at most once per 256 MiB copied and capped at 99, so 100
            // appears only in Finish. Example: 5 GiB of a 10 GiB total reports 50.
            if (progress != null && total > 0 && done - last > 256 * MiB)
            {
                last = done;
                progress(Math.Min(99, done * 100.0 / total));
            }
        });

        // Robocopy exit codes of 8 and above mean that some copies failed; lower codes are treated
        // as success.
        if (code >= 8) throw new SpaceException($"Some files could not be copied (robocopy code {code}); see spindle.log. Nothing was removed.");
        // Runs after robocopy because /XJ left junctions out of the copy.
        FixLinks(from, to);
    }

    /// <summary>
    /// Standard error is read asynchronously while standard output is read line by line, so neither
    /// pipe can fill up and stall the process. A run containing /L is marked as a check in the log.
    /// </summary>
    static int Robocopy(List<string> args, Action<string> line)
    {
        var si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "robocopy.exe"))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        foreach (var a in args) si.ArgumentList.Add(a);
        using var p = Process.Start(si)!;
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Write("robocopy: " + e.Data); };
        p.BeginErrorReadLine();
        string? l;
        while ((l = p.StandardOutput.ReadLine()) != null) line(l);
        p.WaitForExit();
        Log.Write($"robocopy {string.Join(' ', args.Take(2))} {(args.Contains("/L") ? "(check)" : "")} exit {p.ExitCode}");
        return p.ExitCode;
    }

    /// Links and junctions come back as links, never followed.
    internal static void FixLinks(string from, string to)
    {
        // Each link found in the source tree gets the same link at the same relative path in the
        // destination. Walk does not enter links, so their contents are never copied through them.
        var made = 0;
        foreach (var (rel, item) in Walk(from))
        {
            var target = item.LinkTarget;
            if (target == null) continue;
            var dst = Path.Combine(to, rel);
            // Replace whatever robocopy wrote with the link itself, unless it
            // already is the same link.
            FileSystemInfo? dstItem = Directory.Exists(dst) ? new DirectoryInfo(dst) : File.Exists(dst) ? new FileInfo(dst) : null;
            // Nothing was found by Exists, but the FileInfo attributes are read anyway. An
            // Attributes value of -1 means nothing is at dst; otherwise an item with a link target
            // is taken as the existing entry.
            if (dstItem == null)
            {
                var f = new FileInfo(dst);
                if (f.Attributes != (FileAttributes)(-1) && f.LinkTarget != null)
                    dstItem = (f.Attributes & FileAttributes.Directory) != 0 ? new DirectoryInfo(dst) : f;
            }
            var written = dstItem?.LinkTarget;
            // A link with the same normalised target and the same file or folder kind is left in
            // place.
            if (written != null && Norm(written) == Norm(target) && (dstItem is DirectoryInfo) == (item is DirectoryInfo)) continue;

            // An existing link is deleted as a link, without touching what it points to. A real
            // folder is deleted with its contents, and a real file has its attributes cleared
            // before deletion.
            if (dstItem != null)
            {
                if (dstItem.LinkTarget != null)
                {
                    if (dstItem is DirectoryInfo) Directory.Delete(dst);
                    else File.Delete(dst);
                }
                else if (dstItem is DirectoryInfo d2) DeleteTree(d2.FullName);
                else { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // There is no managed call that creates a junction, so a junction
            // goes through mklink.
            if (ReparseTag(item.FullName) == 0xA0000003u)
            {
                var si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var a in new[] { "/c", "mklink", "/J", dst, Plain(target) }) si.ArgumentList.Add(a);
                using var p = Process.Start(si)!;
                var m = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new SpaceException($"Could not re-create the junction {rel}: {m.Trim()}");
            }
            else if (item is DirectoryInfo) Directory.CreateSymbolicLink(dst, target);
            else File.CreateSymbolicLink(dst, target);
            made++;
        }
        if (made > 0) Log.Write($"Links re-created in {to}: {made}");
    }

    /// Strips a leading `\??\` or `\\?\` from a link target.
    static string Plain(string t) => t.StartsWith(@"\??\") || t.StartsWith(@"\\?\") ? t[4..] : t;
    /// <summary>
    /// Used for comparisons only. For example, "\??\D:\Data\" and "d:\data" normalise to the same
    /// text.
    /// </summary>
    static string Norm(string t) => Plain(t).TrimEnd('\\').ToUpperInvariant();

    /// IO_REPARSE_TAG_MOUNT_POINT (0xA0000003, an NTFS junction) or
    /// IO_REPARSE_TAG_SYMLINK (0xA000000C, a true symlink); 0 when it is not a reparse point.
    static uint ReparseTag(string path)
    {
        // The \\?\ prefix allows long paths. FindFirstFileW on the path itself returns that entry,
        // and an invalid handle means the tag is taken as 0.
        var h = FindFirstFileW(@"\\?\" + Path.GetFullPath(path), out var d);
        if (h == new IntPtr(-1)) return 0;
        FindClose(h);
        // Reserved0 is read only when the attribute bit for a reparse point is set.
        return (d.Attributes & 0x400u) == 0 ? 0 : d.Reserved0;
    }

    /// <summary>
    /// For folders, Size is 0 and Written is the default. For links, Size is 0 and Link holds the
    /// target.
    /// </summary>
    private sealed record Entry(bool Dir, long Size, DateTime Written, string? Link);

    /// <summary>
    /// Checks each entry of from against to; extra entries in to are not reported. Folders and
    /// links are compared by kind and target, files by size and by a write time within 2 seconds.
    /// The scan stops at 20 differences, and only the first 5 appear in the exception.
    /// </summary>
    internal static void Verify(string from, string to)
    {
        var a = Tree(from);
        var b = Tree(to);
        var diffs = new List<string>();
        long bytes = 0;

        foreach (var (rel, x) in a)
        {
            if (!b.TryGetValue(rel, out var y)) { diffs.Add("missing: " + rel); continue; }
            if (x.Link != null || y.Link != null)
            {
                if (x.Link == null || y.Link == null || Norm(x.Link) != Norm(y.Link) || x.Dir != y.Dir)
                    diffs.Add($"link differs: {rel} (original → {x.Link ?? "not a link"}, copy → {y.Link ?? "not a link"})");
            }
            else
            {
                // A folder and the file it became are not the same thing, even
                // with nothing inside either.
                if (x.Dir != y.Dir) diffs.Add("file/folder mismatch: " + rel);
                else if (!x.Dir && (x.Size != y.Size || Math.Abs((x.Written - y.Written).TotalSeconds) > 2))
                    diffs.Add("differs: " + rel);
            }
            bytes += x.Size;
            if (diffs.Count >= 20) break;
        }
        Log.Write($"Check {from} → {to}: {a.Count:#,0} entries, {Fmt.Size(bytes)}, {diffs.Count} problem(s)");
        if (diffs.Count > 0)
            throw new SpaceException($"The copy does not match the original ({diffs.Count}{(diffs.Count >= 20 ? "+" : "")} difference(s)): {string.Join("; ", diffs.Take(5))}");
    }

    static Dictionary<string, Entry> Tree(string root)
    {
        // Keys ignore case, so names that differ only in case count as one entry.
        var d = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, i) in Walk(root))
            d[rel] = i is DirectoryInfo
                ? new Entry(true, 0, default, i.LinkTarget)
                : new Entry(false, i.LinkTarget == null ? ((FileInfo)i).Length : 0, i.LastWriteTimeUtc, i.LinkTarget);
        return d;
    }

    /// <summary>
    /// Depth-first walk using an explicit stack, listing one folder at a time. AttributesToSkip
    /// None includes hidden and system items. IgnoreInaccessible false makes unreadable folders
    /// fail the run instead of being skipped.
    /// </summary>
    static IEnumerable<(string rel, FileSystemInfo item)> Walk(string root)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false, ReturnSpecialDirectories = false
        };
        // These names match the robocopy exclusions in CopyArgs and are skipped at every depth.
        var skipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "System Volume Information", "$RECYCLE.BIN" };
        var skipFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "pagefile.sys", "swapfile.sys", "hiberfil.sys" };
        var stack = new Stack<string>([root]);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            List<FileSystemInfo> items;
            // The listing is materialised inside try, because C# does not allow yield return
            // inside a try block that has a catch.
            try { items = [.. new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options)]; }
            catch (Exception ex) { throw new SpaceException($"Could not read the folder {dir} ({ex.Message}). Nothing was removed."); }
            foreach (var i in items)
            {
                if (i is DirectoryInfo && skipDirs.Contains(i.Name)) continue;
                if (i is FileInfo && skipFiles.Contains(i.Name)) continue;
                yield return (Path.GetRelativePath(root, i.FullName), i);
                // Do not descend into links, or a junction back to the parent
                // becomes an infinite loop.
                if (i is DirectoryInfo sub && i.LinkTarget == null) stack.Push(sub.FullName);
            }
        }
    }

    // ---------- Deleting the staging copy ----------------------------------

    internal static void DeleteTree(string path)
    {
        // A missing path is a no-op. Clear removes children before their folder and deletes links
        // as links, without entering them.
        if (!Directory.Exists(path)) return;
        var options = new EnumerationOptions
            { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
        void Clear(string dir)
        {
            foreach (var i in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options).ToList())
            {
                if (i is DirectoryInfo d && d.LinkTarget == null) Clear(d.FullName);
                Remove(i);
            }
        }
        void Remove(FileSystemInfo e)
        {
            // Read-only is cleared before each delete. The first UnauthorizedAccessException leads
            // to takeown and icacls and one retry; a second failure, or any other exception,
            // propagates.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    if ((e.Attributes & FileAttributes.ReadOnly) != 0) e.Attributes &= ~FileAttributes.ReadOnly;
                    if (e is DirectoryInfo) Directory.Delete(e.FullName);
                    else File.Delete(e.FullName);
                    return;
                }
                catch (UnauthorizedAccessException) when (tries == 0)
                {
                    // Take ownership, give Administrators full control and try once more.
                    Run("takeown.exe", ["/F", e.FullName]);
                    Run("icacls.exe", [e.FullName, "/grant", "*S-1-5-32-544:F", "/C", "/Q"]);
                    e.Refresh();
                }
            }
        }
        // Runs a system tool, drains its output and waits for it to end. The exit code is ignored,
        // and the retried delete shows whether it helped.
        static void Run(string exe, string[] args)
        {
            var si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) si.ArgumentList.Add(a);
            using var p = Process.Start(si)!;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
        Clear(path);
        // The top folder is retried up to 10 more times, a second apart, on IO or access errors;
        // after that the exception propagates.
        for (int i = 0; ; i++) { try { Directory.Delete(path); break; } catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < 10) { Thread.Sleep(1000); } }
    }

    // ---------- PowerShell ---------------------------------------------------

    static string Q(string s) => s.Replace("'", "''");

    /// <summary>
    /// ErrorActionPreference Stop turns cmdlet errors into a non-zero exit. Output is UTF-8 on both
    /// sides, and progress records are suppressed. On failure the full error text is logged, and
    /// the first non-blank line becomes the exception message. Callers get the raw output and trim
    /// it themselves.
    /// </summary>
    public static string Ps(string script)
    {
        var si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                                  "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; " + script })
            si.ArgumentList.Add(a);
        using var p = Process.Start(si)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can block the process.
        var e = p.StandardError.ReadToEndAsync();
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            var err = e.Result.Trim();
            var first = err.Split('\n').FirstOrDefault(x => x.Trim() != "")?.Trim() ?? $"PowerShell exit {p.ExitCode}";
            Log.Write("PowerShell failed: " + err);
            throw new SpaceException(first);
        }
        return o;
    }

    // ---------- JSON helpers -------------------------------------------------

    internal static string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A missing property or a value that is not a number gives 0.
    /// </summary>
    internal static long Num(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    /// <summary>
    /// Narrows the long value by a plain cast.
    /// </summary>
    internal static int Int(JsonElement e, string n) => (int)Num(e, n);

    // ---------- Status file (shared between the two processes) ---------------

    public static void WriteStatus(SpaceStatus s)
    {
        // Writing to a temp file and then moving it over the old one means a reader sees either
        // the old or the new status, never a half-written file. Errors are only logged, so a
        // failed write does not stop a move.
        try
        {
            Paths.EnsureDataDir();
            var tmp = StatusFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s));
            File.Move(tmp, StatusFile, true);
        }
        catch (Exception ex) { Log.Write("Space status: " + ex.Message); }
    }

    public static SpaceStatus? ReadStatus()
    {
        // Returns null when the file is missing, unreadable or not valid JSON.
        try { return File.Exists(StatusFile) ? JsonSerializer.Deserialize<SpaceStatus>(File.ReadAllText(StatusFile)) : null; }
        catch { return null; }
    }

    public static bool Running(SpaceStatus s)
    {
        // A finished status is never running. Otherwise the pid must still be alive and belong to
        // a process whose name starts with "Spindle", so a reused pid of another program does not
        // count; any exception, such as an unknown pid, gives false.
        if (s.Done) return false;
        try
        {
            using var p = Process.GetProcessById(s.Pid);
            return !p.HasExited && p.ProcessName.StartsWith("Spindle", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
