/*
 * Checks the report text helpers: Delta's wording for how one column changed between two readings,
 * and the CSV exports for drive readings and for volume rows. Each test sets the invariant culture
 * first, because the expected strings use its thousands separators and decimal points.
 */
using System.Globalization;
using Spindle.Core;
using Xunit;

namespace Spindle.Tests;

public class ReportTests
{
    [Theory]
    [InlineData(Col.Temp, 45.0, 40.0, "+5 °C")]
    [InlineData(Col.PowerOnHours, 1100.0, 100.0, "+1,000 h")]
    [InlineData(Col.PctUsed, 61.0, 60.0, "+1 point")]
    [InlineData(Col.Spare, 90.0, 100.0, "-10 points")]
    [InlineData(Col.Written, 3072.0, 1024.0, "+2.00 KB")]
    [InlineData(Col.PredictFail, 1.0, 0.0, "+changed")]
    [InlineData(Col.Realloc, 1234.0, 0.0, "+1,234")]
    [InlineData(Col.Crc, 3.0, 3.0, "No change")]
    [InlineData(Col.Crc, 3.0, null, "First reading")]
    [InlineData(Col.Crc, null, 3.0, "")]
    public void Delta_says_what_changed(int col, double? now, double? was, string text)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(text, Report.Delta(col, now, was));
    }

    [Fact]
    public void Csv_has_a_header_and_a_quoted_row_per_reading()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var d = new Drive { Model = "Disk, \"big\"", Serial = "S1", Kind = Kind.Hdd };
        var r = new Reading { Ts = Fmt.Unix(new DateTime(2026, 3, 4, 5, 6, 7)), Readable = false, Reason = "line\nbreak" };
        r.V[Col.Temp] = 41.5;
        r.V[Col.WinHealth] = 0;

        // Splitting on "\r\n" keeps the bare "\n" inside the quoted reason within one field. The
        // header has five columns before the values and two after them.
        var lines = Report.Csv(d, [r]).Split("\r\n");
        Assert.Equal(Col.Names.Length + 7, lines[0].Split(',').Length);
        Assert.StartsWith("Time,Drive,Serial,Type,Readable,Temperature C,", lines[0]);
        // In the expected row Temp is the first value column and WinHealth the last, followed by
        // one empty field and the quoted reason. The comma and quotes in the model force quoting,
        // with each quote doubled.
        Assert.Equal("2026-03-04 05:06:07,\"Disk, \"\"big\"\"\",S1,HDD,no,41.5," + new string(',', Col.Names.Length - 2) + "0,,\"line\nbreak\"", lines[1]);
    }

    [Fact]
    public void Volumes_csv_has_a_row_per_volume_reading()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var v = new VolumeRow { Ts = Fmt.Unix(new DateTime(2026, 3, 4, 5, 6, 7)), Name = "C:", Label = "Work, old", Fs = "NTFS", Size = 1000, Free = 333 };
        // Free % is 333 / 1000 = 33.3, and the label is quoted because of its comma.
        Assert.Equal("Time,Volume,Label,File system,Size bytes,Free bytes,Free %\r\n2026-03-04 05:06:07,C:,\"Work, old\",NTFS,1000,333,33.3\r\n",
            Report.VolumesCsv([v]));
    }
}
