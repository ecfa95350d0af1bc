using System.Text;
using Spindle.Core;
using Xunit;

namespace Spindle.Tests;

public class ExportTests
{
    [Fact]
    public void Demo_then_files_write_each_drive_report_and_the_volumes()
    {
        using var dir = new DataDir();
        var output = Path.Combine(dir.Path, "out");
        Assert.Equal(0, DevTools.Demo(30));
        Assert.Equal(0, DevTools.Files(output));

        using var db = new Db();
        Assert.Equal(3, db.Drives().Count);
        foreach (var d in db.Drives())
        {
            // File names replace every non-letter, non-digit in the model with '-' and append the
            // drive id.
            var name = string.Concat(d.Model.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')) + "-" + d.Id;
            var csv = File.ReadAllLines(Path.Combine(output, name + ".csv"));
            Assert.Equal(30 * 24 + 2, csv.Length);   // the header and one reading an hour, both ends included

            var latest = db.Latest(d.Id)!;
            // The verdict is recomputed here so the label it gives can be looked for in the PDF.
            var verdict = Health.Evaluate(d, latest, db.Readings(d.Id, Fmt.Now - 31 * 86400, Fmt.Now), new Settings());
            // Latin1 maps each byte to one character, so the PDF bytes can be searched as text.
            var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(output, name + ".pdf")));
            Assert.StartsWith("%PDF-", pdf);
            Assert.EndsWith("%%EOF\n", pdf);
            Assert.Contains("(" + verdict.Label.ToUpperInvariant() + ") Tj", pdf);
            Assert.Contains("(" + d.Model + ") Tj", pdf);
        }
        var volumes = File.ReadAllLines(Path.Combine(output, "volumes.csv"));
        // Two volumes with 30 * 24 + 1 readings each, under one header.
        Assert.Equal(2 * (30 * 24 + 1) + 1, volumes.Length);

        // Without a development folder, neither writes anything.
        Environment.SetEnvironmentVariable("SPINDLE_DATA_DIR", null);
        Assert.Equal(3, DevTools.Demo(1));
        Assert.Equal(3, DevTools.Files(Path.Combine(dir.Path, "none")));
        // The refused export must not even create its output folder.
        Assert.False(Directory.Exists(Path.Combine(dir.Path, "none")));
    }
}
