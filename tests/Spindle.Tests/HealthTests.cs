/*
 * Checks the health rules through small text specs. Read turns "name=value" pairs into a Reading
 * at a given time. Evaluate builds a drive of the given kind, a latest reading and a history
 * sorted oldest first, then passes them with default Settings to Health.Evaluate. The verdict
 * cases compare the exact level, from 0 for no problem up to 2 for the worst, and the exact reason
 * text. Life and Volume build evenly spaced series so that Health.Life and Health.Fill can be
 * checked against trends worked out by hand.
 */
using Spindle.Core;
using Xunit;

namespace Spindle.Tests;

public class HealthTests
{
    const long Now = 1_800_000_000;

    /// <summary>"name=value,name=value" by Col.Names, optionally "@days" ago for a reading of the history.</summary>
    static Reading Read(string spec, long ts = Now)
    {
        // Readable is set so that Health judges the values; columns not named in the spec keep
        // whatever a new Reading starts them with.
        var r = new Reading { Ts = ts, Readable = true };
        foreach (var pair in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var (name, value) = (pair.Split('=')[0], double.Parse(pair.Split('=')[1]));
            // Each name must be one of Col.Names, because its index there picks the slot in V.
            r.V[Array.IndexOf(Col.Names, name)] = value;
        }
        return r;
    }

    /// <summary>
    /// The history is "spec@days;spec@days" with days counted back from Now, so "realloc=8@3" is a
    /// reading three days old.
    /// </summary>
    static Verdict Evaluate(string kind, string latest, string history = "")
    {
        // Days may be fractional: 7.1 days becomes 613440 seconds before Now. Sorting puts the
        // oldest reading first, whatever order the string uses.
        var past = history.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(h => Read(h.Split('@')[0], Now - (long)(double.Parse(h.Split('@')[1]) * 86400)))
            .OrderBy(r => r.Ts).ToList();
        return Health.Evaluate(new Drive { Kind = kind }, Read(latest), past, new Settings());
    }

    /// <summary>
    /// In the pending case the 4 is 7.1 days old, just outside the 7-day window, and the count was
    /// already 8 five days ago, so it has not risen in the window and stays at level 1. In the
    /// second crc case the count was already 5 at 29 days, so no error is new within 30 days and
    /// nothing is raised.
    /// </summary>
    [Theory]
    // The certain indicators.
    [InlineData("HDD", "predict_fail=1,temp=40", "", 2, "The drive's own self-check (SMART) reports that it is failing.")]
    [InlineData("HDD", "win_health=2", "", 2, "Windows reports this drive as unhealthy.")]
    [InlineData("HDD", "win_health=1", "", 1, "Windows reports a warning for this drive.")]
    [InlineData("NVMe", "critical_warning=4", "", 2, "The drive reports that its reliability is degraded.")]
    [InlineData("NVMe", "critical_warning=8", "", 2, "The drive has switched itself to read-only mode.")]
    [InlineData("NVMe", "critical_warning=16", "", 2, "The drive reports that its power-loss protection has failed.")]
    [InlineData("NVMe", "critical_warning=2", "", 1, "The drive reports that its temperature is outside its safe range.")]
    // A predictive count: risen within 7 days, steady, risen only before the window, and singular.
    [InlineData("HDD", "realloc=16", "realloc=8@3", 2, "Its count of reallocated sectors rose from 8 to 16 in the last 7 days, so the drive is getting worse.")]
    [InlineData("HDD", "realloc=8", "realloc=8@3", 1, "It has 8 reallocated sectors; the count has not risen in the last 7 days.")]
    [InlineData("HDD", "pending=8", "pending=4@7.1;pending=8@5", 1, "It has 8 pending sectors; the count has not risen in the last 7 days.")]
    [InlineData("HDD", "pending=1", "", 1, "It has 1 pending sector; the count has not risen in the last 7 days.")]
    [InlineData("HDD", "reported_unc=1", "", 1, "It has 1 uncorrectable error reported; the count has not risen in the last 7 days.")]
    // Cable errors count when new within 30 days.
    [InlineData("HDD", "crc=5", "crc=3@20", 1, "It logged 2 new cable (CRC) errors in the last 30 days, which usually means a loose or worn data cable.")]
    [InlineData("HDD", "crc=5", "crc=3@40;crc=5@29", 0, "No failure-predicting counters are raised.")]
    // Life used.
    [InlineData("SATA SSD", "pct_used=89", "", 0, "The drive reports no problems.")]
    [InlineData("SATA SSD", "pct_used=90", "", 1, "It has used 90% of its rated write life.")]
    [InlineData("SATA SSD", "pct_used=100", "", 2, "It has used 100% of its rated write life.")]
    // Spare against the drive's own threshold, and once only when the drive raised bit 0x01.
    [InlineData("NVMe", "spare=10,spare_threshold=10", "", 2, "Its available spare is down to 10%, at the drive's own safety threshold of 10%.")]
    [InlineData("NVMe", "spare=20,spare_threshold=10", "", 1, "Its available spare is down to 20%, close to the drive's safety threshold of 10%.")]
    [InlineData("NVMe", "spare=21,spare_threshold=10", "", 0, "The drive reports no problems.")]
    [InlineData("NVMe", "spare=5,spare_threshold=10,critical_warning=1", "", 2, "Its spare capacity has fallen below the drive's own safety threshold.")]
    // Temperature against the hard-disk and the SSD limits (55 and 70 by default).
    [InlineData("HDD", "temp=56", "", 1, "It is running at 56 °C, above your limit of 55 °C.")]
    [InlineData("NVMe", "temp=70", "", 0, "The drive reports no problems and it is running at 70 °C.")]
    [InlineData("NVMe", "temp=71", "", 1, "It is running at 71 °C, above your limit of 70 °C.")]
    // Healthy, with and without predictive counters.
    [InlineData("HDD", "realloc=0,crc=0,temp=40", "", 0, "No failure-predicting counters are raised and it is running at 40 °C.")]
    // Several findings: the worst first, and a count of the rest.
    [InlineData("HDD", "temp=60,realloc=3,predict_fail=1", "", 2, "The drive's own self-check (SMART) reports that it is failing. (2 more findings on the drive's page.)")]
    public void Verdict_follows_the_rules(string kind, string latest, string history, int level, string reason)
    {
        var v = Evaluate(kind, latest, history);
        Assert.Equal(level, v.Level);
        Assert.Equal(reason, v.Reason);
    }

    [Fact]
    public void An_unreadable_drive_is_not_judged()
    {
        var r = new Reading { Ts = Now, Readable = false, Reason = "Memory cards do not report health data." };
        // PredictFail is set on a reading marked unreadable, and the test still expects Unknown
        // with no findings, so values are not judged; the reading's own Reason is appended to the
        // fixed sentence.
        r.V[Col.PredictFail] = 1;
        var v = Health.Evaluate(new Drive(), r, [], new Settings());
        Assert.Equal(Verdict.Unknown, v.Level);
        Assert.Equal("Not readable", v.Label);
        Assert.Equal("Spindle cannot read this drive's health data. Memory cards do not report health data.", v.Reason);
        Assert.Empty(v.Findings);
    }

    /// <summary>
    /// Each point is (days after Now, percent of life used), so (30, 25) is a reading 30 days later
    /// at 25%.
    /// </summary>
    static List<Reading> Life(params (double days, double pct)[] points) =>
        points.Select(p => Read($"pct_used={p.pct}", Now + (long)(p.days * 86400))).ToList();

    [Fact]
    public void Life_estimate_needs_history_and_carries_the_trend_forward()
    {
        // In order: a reading with no pct_used value, a single reading, and a last reading already
        // at 100%.
        Assert.Equal("This drive does not report how much of its life is used.", Health.Life([Read("temp=30")]).Why);
        Assert.Equal("Only one reading so far.", Health.Life(Life((0, 10))).Why);
        Assert.Equal("The drive is already past its rated write life.", Health.Life(Life((0, 99), (1, 100))).Why);

        // Twenty days with a rise of 10 is refused as too short; sixty days with a rise of only 1
        // gives no estimate either.
        var young = Health.Life(Life((0, 10), (20, 20)));
        Assert.Null(young.DaysLeft);
        Assert.StartsWith("Not enough history yet.", young.Why);
        Assert.EndsWith("so far there are 20 days and a rise of 10.", young.Why);
        Assert.Null(Health.Life(Life((0, 10), (60, 11))).DaysLeft);

        // 30 points in 60 days: the 60 points left take 120 days.
        var e = Health.Life(Life((0, 10), (30, 25), (60, 40)));
        // Traced: the rise is 40 - 10 = 30 over 60 days, which is 0.5 a day, and the remaining 100
        // - 40 = 60 points at that rate take 120 days. The 6 is the number of decimal places
        // compared.
        Assert.Equal(120, e.DaysLeft!.Value, 6);
        Assert.Equal(60, e.SpanDays, 6);
        Assert.Equal(30, e.Rise, 6);
    }

    /// <summary>
    /// Builds days * perDay + 1 volume rows spaced 86400 / perDay seconds apart. Free space starts
    /// at half of a 1 TB size and drops by usedPerDay per day, so a negative rate makes it grow.
    /// </summary>
    static List<VolumeRow> Volume(int days, double usedPerDay, int perDay = 2)
    {
        const long size = 1_000_000_000_000;
        return Enumerable.Range(0, days * perDay + 1).Select(i => new VolumeRow
        {
            Ts = Now + i * 86400L / perDay, Size = size, Free = (long)(size / 2 - usedPerDay * i / perDay),
        }).ToList();
    }

    [Fact]
    public void Fill_estimate_needs_points_and_days_and_reads_the_trend()
    {
        Assert.Null(Health.Fill([]).DaysLeft);
        // Five days at four readings a day is 21 rows but too few days. Ten days at one a day is
        // refused as well, so the number of points matters too.
        Assert.Equal("Needs 7 days of readings to estimate when it fills up; has 5.", Health.Fill(Volume(5, 1e10, perDay: 4)).Text);
        Assert.Equal("Needs 7 days of readings to estimate when it fills up; has 10.", Health.Fill(Volume(10, 1e10, perDay: 1)).Text);
        // Losing 10 MB a day on a half-empty 1 TB volume counts as not filling up.
        Assert.Equal("Not filling up at the current rate.", Health.Fill(Volume(20, 1e7)).Text);
        Assert.StartsWith("Freeing up about ", Health.Fill(Volume(20, -1e10)).Text);

        // 10 GB a day, with 300 GB left free at the end: 30 days.
        var e = Health.Fill(Volume(20, 1e10));
        // Volume(20, 1e10) has 41 rows, and the last one has 5e11 - 20 × 1e10 = 3e11 bytes free;
        // at 1e10 a day that lasts 30 days.
        Assert.Equal(1e10, e.PerDay, 0);
        Assert.Equal(30, e.DaysLeft!.Value, 6);
        Assert.StartsWith("Growing by about ", e.Text);
    }
}
