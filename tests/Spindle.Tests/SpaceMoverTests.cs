/*
 * Checks the partition space planner on hand-built disk layouts. Options lists what can grow,
 * Check returns a message for each unsafe plan, and StagingChoices ranks where the safety copy may
 * go. Verify and DeleteTree work on real temporary folders. Part makes a partition whose volume
 * matches its size, and each test changes Layout slightly before calling the planner.
 */
using Spindle.Core;
using Xunit;

namespace Spindle.Tests;

public class SpaceMoverTests
{
    const long MiB = SpaceMover.MiB, GiB = SpaceMover.GiB;

    /// <summary>
    /// Free is derived from used, so a part with used 0 is wholly free.
    /// </summary>
    static PartInfo Part(string letter, long offset, long size, long used, string fs = "NTFS") => new()
    {
        Letter = letter, Offset = offset, Size = size, VolSize = size, Free = size - used, Fs = fs, Type = "Basic",
    };

    /// <summary>Disk 0: C: with 10 GB unallocated after it. Disk 1: E: with F: right after it, 60 GB of F: used.</summary>
    static List<DiskInfo> Layout()
    {
        // C: is left with 80 GiB free. E: ends exactly where F: starts, which is what makes them
        // neighbours in the move cases.
        var c = Part("C", MiB, 100 * GiB, 20 * GiB);
        var e = Part("E", MiB, 100 * GiB, 10 * GiB);
        var f = Part("F", e.End, 99 * GiB, 60 * GiB);
        c.Disk = 0; e.Disk = f.Disk = 1;
        // Disk 0 has 10 GiB plus 1 MiB after C:, yet only 10 GiB is offered to extend it. Disk 1
        // has 1 MiB after F:.
        return
        [
            new DiskInfo { Number = 0, Size = c.End + 10 * GiB + MiB, Bus = "NVMe", Parts = [c] },
            new DiskInfo { Number = 1, Size = f.End + MiB, Bus = "SATA", Parts = [e, f] },
        ];
    }

    [Fact]
    public void Options_extend_into_free_space_and_move_from_the_neighbour()
    {
        var layout = Layout();
        // A 300 MiB unallocated stretch is added after F:, and still only two options are
        // expected, so that stretch is not offered.
        layout[1].Parts.Add(Part("", layout[1].Parts[1].End, 300 * MiB, 0, ""));
        layout[1].Size += 300 * MiB;

        var options = SpaceMover.Options(layout);

        Assert.Equal(2, options.Count);
        Assert.Equal(("extend", "C", 10 * GiB), (options[0].Kind, options[0].Target.Letter, options[0].MaxBytes));
        Assert.Equal("Free space → C:", options[0].Label);
        // F: keeps 5% of its 60 GB used (3 GB) spare, so it can give 99 - 60 - 3.
        Assert.Equal(("move", "E", "F", 36 * GiB), (options[1].Kind, options[1].Target.Letter, options[1].Source!.Letter, options[1].MaxBytes));
        // For 10 GiB used, Keep gives 2 GiB rather than the 0.5 GiB that 5% would be.
        Assert.Equal(2 * GiB, SpaceMover.Keep(10 * GiB));

        // A neighbour that is not NTFS gives nothing.
        layout[1].Parts[1].Fs = "FAT32";
        Assert.Single(SpaceMover.Options(layout));
    }

    /// <summary>
    /// The default plan moves 30 GiB from F: to E: on disk 1, with the copy on C:; unchanged, it
    /// passes Check.
    /// </summary>
    static SpacePlan Move(long bytes = 30 * GiB, string staging = "C") =>
        new() { Disk = 1, Target = "E", Source = "F", Staging = staging, Bytes = bytes };

    [Theory]
    [InlineData("ok", "")]
    [InlineData("not adjacent", "F: does not sit directly after E: on the disk")]
    [InlineData("other disk", "C: is not on the same disk as E:.")]
    [InlineData("system", "F: holds Windows itself")]
    [InlineData("page file", "F: holds the Windows page file.")]
    [InlineData("too much", "F: holds 60.0 GB of files and must keep 3.00 GB spare, so it can give at most 36.0 GB.")]
    [InlineData("too little", "Move at least 1 GB.")]
    [InlineData("no staging", "Choose a drive for the safety copy.")]
    [InlineData("staging on source", "The safety copy must go on a different drive.")]
    [InlineData("staging too small", "C: has 60.0 GB free; the safety copy needs 62.2 GB.")]
    [InlineData("extend too much", "There is not that much unallocated space after C:.")]
    public void Check_refuses_what_would_be_unsafe(string change, string problem)
    {
        var layout = Layout();
        var plan = Move();
        var f = layout[1].Parts[1];
        // Each case changes one thing and expects exactly one problem beginning with the given
        // text. "too much" is 1 GiB over the 36 GiB F: can give, "too little" is one byte under 1
        // GiB, and "extend too much" asks 1 MiB beyond the 10 GiB offered.
        switch (change)
        {
            case "not adjacent": f.Offset += 32 * MiB; break;
            case "other disk": plan.Source = "C"; break;
            case "system": f.IsSystem = true; break;
            case "page file": f.HasPagefile = true; break;
            case "too much": plan.Bytes = 37 * GiB; break;
            case "too little": plan.Bytes = GiB - 1; break;
            case "no staging": plan.Staging = ""; break;
            case "staging on source": plan.Staging = "F"; break;
            // C: normally has 80 GiB free; cutting it to 60 GiB makes it too small for the copy.
            case "staging too small": layout[0].Parts[0].Free = 60 * GiB; break;
            case "extend too much": plan = new SpacePlan { Disk = 0, Target = "C", Bytes = 10 * GiB + MiB }; break;
        }

        var problems = SpaceMover.Check(plan, layout);

        if (problem == "") Assert.Empty(problems);
        else Assert.StartsWith(problem, Assert.Single(problems));
    }

    [Fact]
    public void Staging_prefers_another_drive_then_the_most_free_space()
    {
        var layout = Layout();
        var g = Part("G", layout[1].Parts[1].End, 200 * GiB, 0); g.Disk = 1;
        var h = Part("H", layout[0].Parts[0].End, 70 * GiB, 0, "ReFS"); h.Disk = 0;
        var k = Part("K", h.End, 500 * GiB, 0, "exFAT"); k.Disk = 0;
        var s = Part("S", k.End, 62 * GiB, 0); s.Disk = 0;
        layout[1].Parts.Add(g);
        layout[0].Parts.AddRange([h, k, s]);

        var choices = SpaceMover.StagingChoices(layout, layout[1].Parts[1], layout[1].Parts[0]);

        // G shares disk 1 with F: and E:, so it comes last despite its 200 GiB. C: with 80 GiB
        // free precedes H with 70 GiB, ReFS included. exFAT K and the 62 GiB S are left out.
        Assert.Equal(["C", "H", "G"], choices.Select(p => p.Letter));
    }

    /// <summary>
    /// Creates a new, uniquely named folder under the temp path holding three files at three
    /// depths; the caller must delete it.
    /// </summary>
    static string Tree()
    {
        var root = Path.Combine(Path.GetTempPath(), "spindle-tree-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "one");
        File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "two two");
        File.WriteAllText(Path.Combine(root, "sub", "deeper", "c.txt"), "three");
        return root;
    }

    /// <summary>
    /// Copies the tree to a sibling folder ending in "-copy" and carries over each file's last
    /// write time, so the copy differs from the source only where a test changes it.
    /// </summary>
    static string CopyOf(string from)
    {
        var to = from + "-copy";
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(to, Path.GetRelativePath(from, f));
            File.Copy(f, dst);
            File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(f));
        }
        return to;
    }

    [Fact]
    public void Verify_passes_a_true_copy_and_names_what_is_missing_or_changed()
    {
        var from = Tree();
        var to = CopyOf(from);
        try
        {
            // A faithful copy must pass without throwing.
            SpaceMover.Verify(from, to);

            // Removing one file and rewriting another gives two differences, each named by its
            // path relative to the root.
            File.Delete(Path.Combine(to, "sub", "b.txt"));
            File.WriteAllText(Path.Combine(to, "a.txt"), "changed");
            var e = Assert.Throws<SpaceException>(() => SpaceMover.Verify(from, to));
            Assert.Contains("(2 difference(s))", e.Message);
            Assert.Contains("missing: " + Path.Combine("sub", "b.txt"), e.Message);
            Assert.Contains("differs: a.txt", e.Message);
        }
        finally { SpaceMover.DeleteTree(from); SpaceMover.DeleteTree(to); }
    }

    [Fact]
    public void DeleteTree_removes_everything_read_only_included()
    {
        var root = Tree();
        var locked = Path.Combine(root, "sub", "deeper", "c.txt");
        // The deepest file is made read-only so the test shows that DeleteTree still removes it.
        File.SetAttributes(locked, FileAttributes.ReadOnly);

        SpaceMover.DeleteTree(root);

        Assert.False(Directory.Exists(root));
        // A second call on a folder that no longer exists must not throw.
        SpaceMover.DeleteTree(root);
    }
}
