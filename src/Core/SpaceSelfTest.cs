/*
 * Builds a throwaway virtual disk with two NTFS partitions, fills one with varied test files, and
 * drives SpaceMover through a refusal, a real move, two injected failures, a plain extend and an
 * options listing, recording a pass or fail for each. After each step it rereads the disk layout
 * and compares SHA-256 hashes, the ACL and the links against the baseline taken before the first
 * move. Every result goes to selftest.json in the given folder. The finally block always tries to
 * dismount and delete the image, even after a failure.
 */
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;

namespace Spindle.Core;

/// <summary>
/// Runs Space Mover against a virtual disk created on this computer and checks
/// that nothing about the files changes. Needs administrator rights.
/// </summary>
public static class SpaceSelfTest
{
    /// <summary>
    /// One GiB, used both as the size moved and as the expected change in partition sizes.
    /// </summary>
    private const long GiB = 1L << 30;

    /// <summary>
    /// One entry in selftest.json. Record adds it to the results and also writes it to the log.
    /// </summary>
    private sealed class Result { public string Name { get; set; } = ""; public bool Pass { get; set; } public string Detail { get; set; } = ""; }

    /// <summary>
    /// Returns 0 when every recorded step passed, 1 when any failed, and 3 when not elevated. With
    /// exit code 3 the JSON holds only an error object.
    /// </summary>
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        Paths.EnsureDataDir();
        string image = Path.Combine(Path.GetFullPath(folder), "spindle-selftest.vhdx");
        // Doubling single quotes keeps the path valid inside PowerShell's single-quoted string
        // literals.
        string quotedImage = image.Replace("'", "''");
        // Safety copies go to the drive holding the test folder; for "D:\tests" this gives "D".
        string staging = Path.GetPathRoot(Path.GetFullPath(folder))![..1].ToUpperInvariant();
        var results = new List<Result>();
        void Record(string name, bool pass, string detail) { results.Add(new Result { Name = name, Pass = pass, Detail = detail }); Log.Write($"Self-test {(pass ? "PASS" : "FAIL")}: {name}: {detail}"); }

        if (!Paths.Elevated)
        {
            File.WriteAllText(Path.Combine(folder, "selftest.json"), JsonSerializer.Serialize(new { Error = "Needs administrator rights." }));
            return 3;
        }
        // Set for the whole process before any SpaceMover call, and never cleared here.
        Environment.SetEnvironmentVariable("SPINDLE_SPACE_SELFTEST", "1");
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        // Letters are scanned from Z downwards. The first free letter becomes the target and the
        // second the source.
        char[] letters = "ZYXWVUTSRQPONMLKJIH".Where(c => !used.Contains(c)).Take(2).ToArray();
        if (letters.Length < 2) { Record("letters", false, "Need two unused drive letters."); return Save(folder, results); }
        string target = letters[0] + "", source = letters[1] + "";
        int disk = -1;
        // Rereads the full layout on every call, so sizes are always current. Only valid once disk
        // has been set from the mounted image.
        PartInfo Part(string letter) => SpaceMover.ReadLayout().First(x => x.Number == disk).Parts.First(p => p.Letter == letter);
        try
        {
            // An image left by an earlier run is dismounted first, ignoring errors, so that
            // File.Delete can succeed.
            if (File.Exists(image)) { try { SpaceMover.Ps($"Dismount-DiskImage -ImagePath '{quotedImage}' | Out-Null"); } catch { } File.Delete(image); }
            // 12288 MB expandable GPT disk. The 2048 MB target is created before the 6144 MB
            // source, leaving roughly 4 GB unallocated at the end for the later extend step.
            Diskpart($"""
                     create vdisk file="{image}" maximum=12288 type=expandable
                     select vdisk file="{image}"
                     attach vdisk
                     convert gpt
                     create partition primary size=2048
                     format fs=ntfs quick label=SPINDLE-A
                     assign letter={target}
                     create partition primary size=6144
                     format fs=ntfs quick label=SPINDLE-B
                     assign letter={source}
                     """);
            // A non-numeric reply makes int.Parse throw, which lands in the catch and is recorded
            // as "run".
            disk = int.Parse(SpaceMover.Ps($"(Get-DiskImage -ImagePath '{quotedImage}' | Get-Disk).Number").Trim());
            // Stops before any move if the resolved disk number is not a virtual disk.
            if (!SpaceMover.IsVirtual(SpaceMover.ReadLayout().First(x => x.Number == disk))) throw new Exception($"Disk {disk} is not the virtual disk; stopping.");
            Record("setup", true, $"Virtual disk {disk}: {target}: 2 GB and {source}: 6 GB, safety copies on {staging}:.");

            string root = source + @":\"; MakeFiles(root);
            var before = Hashes(root);
            string acl = Acl(Path.Combine(root, @"private\secret.txt"));
            bool FilesIntact(string label) {
                var now = Hashes(root);
                // Passes only if each baseline path still exists with an identical hash and the
                // file count matches, so extra files also fail.
                bool same = now.Count == before.Count && before.All(kv => now.TryGetValue(kv.Key, out var hash) && hash.Hash == kv.Value.Hash);
                if (!same) Record(label + ": files", false, $"{now.Count} of {before.Count} files present, some differ or are missing.");
                return same;
            }
            // MakeFiles produces 307 regular files, well over the threshold. The link file and the
            // junction are skipped by Hashes.
            Record("test files", before.Count > 100, $"{before.Count} files, {Fmt.Size(before.Values.Sum(v => v.Size))}.");
            // Asking for 5 GiB from the 6 GiB source is expected to produce at least one problem.
            var plan = new SpacePlan { Disk = disk, Target = target, Source = source, Staging = staging, Bytes = 5L * GiB };
            var problems = SpaceMover.Check(plan, SpaceMover.ReadLayout());
            Record("refuses too much", problems.Count > 0, problems.FirstOrDefault() ?? "Not refused.");

            plan = new SpacePlan { Disk = disk, Target = target, Source = source, Staging = staging, Bytes = GiB };
            long targetBefore = Part(target).Size, sourceBefore = Part(source).Size;
            SpaceStatus status = SpaceMover.Run(plan, _ => { });
            var tAfter = Part(target); var sAfter = Part(source);
            // The target must grow by exactly 1 GiB. The source may lose up to 2 MiB more: 6144
            // MiB may end between 5118 and 5120 MiB.
            bool grew = tAfter.Size == targetBefore + GiB && sAfter.Size <= sourceBefore - GiB && sAfter.Size >= sourceBefore - GiB - 2 * SpaceMover.MiB;
            bool labelled = sAfter.Label == "SPINDLE-B" && sAfter.Fs == "NTFS";
            Record("move", status.Ok && grew && labelled && FilesIntact("move") && Acl(Path.Combine(root, @"private\secret.txt")) == acl && Links(root) && !Directory.Exists(status.StagingPath == "" ? "Z:\\nope" : status.StagingPath), $"{status.Error} {status.Message} {target}: {Fmt.Size(targetBefore)} → {Fmt.Size(tAfter.Size)}, {source}: {Fmt.Size(sourceBefore)} → {Fmt.Size(sAfter.Size)}, label {sAfter.Label}, permissions {(Acl(Path.Combine(root, @"private\secret.txt")) == acl ? "kept" : "CHANGED")}, links {(Links(root) ? "kept" : "LOST")}.");

            // New baseline after the successful move. Both injected-failure steps compare against
            // it.
            targetBefore = Part(target).Size; sourceBefore = Part(source).Size;
            // failAt makes the run fail at the start of the named step; it must roll back with sizes
            // unchanged and no files left in staging.
            status = SpaceMover.Run(plan, _ => { }, failAt: "Extend the neighbouring");
            tAfter = Part(target); sAfter = Part(source);
            Record("recovery before extend", !status.Ok && status.Error.Contains("injected") && !status.FilesInStaging && tAfter.Size == targetBefore && sAfter.Size == sourceBefore && FilesIntact("recovery before extend"), status.Error + " → " + status.Message);

            status = SpaceMover.Run(plan, _ => { }, failAt: "Recreate the volume");
            tAfter = Part(target); sAfter = Part(source);
            // Failing at this step leaves the target's extra GiB in place. targetBefore still
            // holds the pre-failure size, so the expected target size is targetBefore + GiB, and
            // the source must keep its letter.
            Record("recovery after extend", !status.Ok && status.Error.Contains("injected") && !status.FilesInStaging && tAfter.Size == targetBefore + GiB && sAfter.Letter == source && FilesIntact("recovery after extend"), status.Error + " → " + status.Message);

            sourceBefore = Part(source).Size;
            // A plan without Source or Staging extends the source into the unallocated space at
            // the disk's end.
            status = SpaceMover.Run(new SpacePlan { Disk = disk, Target = source, Bytes = GiB }, _ => { });
            Record("extend", status.Ok && Part(source).Size == sourceBefore + GiB && FilesIntact("extend"), status.Message);

            var labels = SpaceMover.Options(SpaceMover.ReadLayout()).Where(o => o.Disk.Number == disk).Select(o => o.Label).ToList();
            Record("options", labels.Contains(source + ": → " + target + ":") && labels.Contains("Free space → " + source + ":"), string.Join(", ", labels));
        }
        catch (Exception e) { Record("run", false, e.ToString()); }
        finally
        {
            // Tries a PowerShell dismount first and falls back to a diskpart detach. Failures are
            // recorded rather than thrown, so Save still runs.
            try { SpaceMover.Ps($"Dismount-DiskImage -ImagePath '{quotedImage}' | Out-Null"); }
            catch { try { Diskpart($"select vdisk file=\"{image}\"\ndetach vdisk"); } catch (Exception e) { Record("detach", false, e.Message); } }
            try { if (File.Exists(image)) File.Delete(image); } catch (Exception e) { Record("delete", false, e.Message); }
        }
        return Save(folder, results);
    }

    private static int Save(string folder, List<Result> results)
    {
        File.WriteAllText(Path.Combine(folder, "selftest.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        // An empty list would count as a pass.
        return results.All(r => r.Pass) ? 0 : 1;
    }

    /// <summary>
    /// Writes the script to a uniquely named temp file, runs diskpart with /s, and deletes the file
    /// whatever the outcome. A nonzero exit throws with the last line of the output.
    /// </summary>
    private static void Diskpart(string script)
    {
        string file = Path.Combine(Path.GetTempPath(), $"spindle-diskpart-{Guid.NewGuid():N}.txt");
        File.WriteAllText(file, script);
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), $"/s \"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using var process = Process.Start(startInfo)!;
            // Draining output before WaitForExit prevents a hang when the pipe buffer fills.
            string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
            Log.Write("diskpart: " + output.Replace("\r\n", " | "));
            if (process.ExitCode != 0) throw new Exception($"diskpart failed ({process.ExitCode}): {output.Trim().Split('\n').LastOrDefault()}");
        }
        finally { File.Delete(file); }
    }

    // Plain folders plus the things a user has in there: hidden and read-only files,
    // a permission that grants nothing to the user, a real link and a folder junction.
    private static void MakeFiles(string root)
    {
        // The fixed seed makes every run produce the same file sizes and contents.
        var random = new Random(42);
        for (int i = 0; i < 300; i++)
        {
            // Because 12 and 5 share no factor, i mod 60 picks the folder, giving 60 folders of
            // five files each. For example, i=17 gives "folder 5\sub 2". The "é" in file names
            // covers non-ASCII names.
            string dir = Path.Combine(root, "docs", $"folder {i % 12}", $"sub {i % 5}");
            Directory.CreateDirectory(dir);
            // Each file is 1 to 199,999 bytes.
            var data = new byte[random.Next(1, 200_000)]; random.NextBytes(data);
            File.WriteAllBytes(Path.Combine(dir, $"file {i} é.bin"), data);
        }
        Directory.CreateDirectory(Path.Combine(root, "big"));
        // Four files of 100 MiB each (100 << 20 bytes).
        for (int i = 0; i < 4; i++) { var data = new byte[100 << 20]; random.NextBytes(data); File.WriteAllBytes(Path.Combine(root, "big", $"large {i}.dat"), data); }
        File.WriteAllText(Path.Combine(root, "read only.txt"), "read only"); File.SetAttributes(Path.Combine(root, "read only.txt"), FileAttributes.ReadOnly);
        File.WriteAllText(Path.Combine(root, "hidden.txt"), "hidden"); File.SetAttributes(Path.Combine(root, "hidden.txt"), FileAttributes.Hidden);
        Directory.CreateDirectory(Path.Combine(root, "private")); File.WriteAllText(Path.Combine(root, "private", "secret.txt"), "secret");
        // Removes inherited entries and grants full control only to the two listed SIDs.
        Exec("icacls.exe", Path.Combine(root, @"private\secret.txt"), "/inheritance:r", "/grant:r", "*S-1-5-32-544:F", "*S-1-5-18:F");
        // mklink without /D or /J creates a file symbolic link; the next line creates a directory
        // junction.
        Exec("cmd.exe", "/c", "mklink", Path.Combine(root, "link to big.dat"), Path.Combine(root, @"big\large 0.dat"));
        Exec("cmd.exe", "/c", "mklink", "/J", Path.Combine(root, "junction to docs"), Path.Combine(root, "docs"));
    }
    /// <summary>
    /// Compares only the ends of the link targets, trimming any trailing backslash from the
    /// junction target first.
    /// </summary>
    private static bool Links(string root) => new FileInfo(Path.Combine(root, "link to big.dat")).LinkTarget?.EndsWith("large 0.dat") == true && new DirectoryInfo(Path.Combine(root, "junction to docs")).LinkTarget?.TrimEnd('\\').EndsWith("docs") == true;
    /// <summary>
    /// Strips the file path from the icacls output, leaving the entry list to compare.
    /// </summary>
    private static string Acl(string file) => Exec("icacls.exe", file).Replace(file, "").Trim();

    /// <summary>
    /// Iterative depth-first walk that yields relative path to size and hash. Keys are
    /// case-insensitive.
    /// </summary>
    private static Dictionary<string, (long Size, string Hash)> Hashes(string root)
    {
        var result = new Dictionary<string, (long, string)>(StringComparer.OrdinalIgnoreCase);
        // AttributesToSkip None includes the hidden file. IgnoreInaccessible false makes access
        // errors throw instead of silently dropping files.
        var options = new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
        var stack = new Stack<string>([root]);
        while (stack.Count > 0)
        {
            string dir = stack.Pop();
            foreach (string sub in Directory.EnumerateDirectories(dir, "*", options))
            {
                var info = new DirectoryInfo(sub);
                // Skipping reparse-point folders keeps the junction from hashing docs a second
                // time.
                if (info.LinkTarget != null || info.Name is "System Volume Information" or "$RECYCLE.BIN") continue;
                stack.Push(sub);
            }
            foreach (string path in Directory.EnumerateFiles(dir, "*", options))
            {
                var info = new FileInfo(path);
                if (info.LinkTarget != null) continue;
                using var stream = File.OpenRead(path);
                result[Path.GetRelativePath(root, path)] = (info.Length, Convert.ToHexString(SHA256.HashData(stream)));
            }
        }
        return result;
    }

    /// <summary>
    /// Bare executable names are resolved in the system directory. ArgumentList quotes each
    /// argument separately, so paths with spaces survive. Returns stdout followed by stderr, and
    /// the exit code is not checked.
    /// </summary>
    private static string Exec(string exe, params string[] args)
    {
        var startInfo = new ProcessStartInfo(exe.Contains('\\') ? exe : Path.Combine(Environment.SystemDirectory, exe)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in args) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
