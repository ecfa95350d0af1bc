namespace Spindle.Core;

/// <summary>What the assessment says, and what it says it is based on.</summary>
public static class Health
{
    public const int LifeMinDays = 30;
    public const int LifeMinRise = 2;
    public const int FillMinDays = 7;

    /// <summary>
    ///     Reads a drive's counters and gives a verdict. The rules are drawn from how drive health is assessed
    ///     (backblaze.com/blog/what-smart-stats-indicate-hard-drive-failures/), not written in from experience:
    ///     certain, moderate and mild indicators of failure, then the combination of moderate ones.
    /// </summary>
    public static Verdict Evaluate(Drive d, Reading latest, IReadOnlyList<Reading> history, Settings cfg)
    {
        var v = new Verdict();
        if (!latest.Readable)
        {
            // "Untested" is not the same as "Good": a virtual disk, an old enclosure or a damaged table
            // tells us nothing, and a green tick under the label Good would say the opposite.
            v.Level = Verdict.Unknown;
            v.Reason = "Spindle cannot read this drive's health data. " + latest.Reason;
            return v;
        }

        // Certain failure indicators: the drive's own reliability prediction and Windows' own verdict of Unhealthy.
        if (latest.V[Col.PredictFail] == 1) Up(Verdict.BackUp, "The drive's own self-check (SMART) reports that it is failing.");
        if (latest.V[Col.WinHealth] == 2) Up(Verdict.BackUp, "Windows reports this drive as unhealthy.");

        // Bits the drive raises about itself (its critical warning).
        if (latest.V[Col.CriticalWarning] is { } w && w != 0)
        {
            int b = (int)w;
            if ((b & 0x01) != 0) Up(Verdict.BackUp, "Its spare capacity has fallen below the drive's own safety threshold.");
            if ((b & 0x04) != 0) Up(Verdict.BackUp, "The drive reports that its reliability is degraded.");
            if ((b & 0x08) != 0) Up(Verdict.BackUp, "The drive has switched itself to read-only mode.");
            if ((b & 0x10) != 0) Up(Verdict.BackUp, "The drive reports that its power-loss protection has failed.");
            if ((b & 0x02) != 0) Up(Verdict.Watch, "The drive reports that its temperature is outside its safe range.");
        }

        // Moderate indicators: counts that rise after the drive has been bought.
        foreach (int col in new[] { Col.Pending, Col.OfflineUnc, Col.Realloc, Col.ReportedUnc, Col.MediaErrors })
        {
            // Null and zero are both skipped, so a column the drive does not report never adds a
            // finding.
            if (latest[col] is not > 0) continue;
            string name = Col.Label(col).ToLowerInvariant();
            var rise = Rise(col, days: 7);
            if (rise is { } r)
                Up(Verdict.BackUp, $"Its count of {name} rose from {Fmt.Count(r.from)} to {Fmt.Count(r.to)} in the last 7 days, so the drive is getting worse.");
            else
                Up(Verdict.Watch, $"It has {Fmt.Count(latest[col] ?? 0)} {(latest[col] == 1 ? Singular(name) : name)}; the count has not risen in the last 7 days.");
        }
        if (Rise(Col.Crc, days: 30) is { } crc)
            Up(Verdict.Watch, "It logged " + Fmt.Count(crc.to - crc.from) + " new cable (CRC) errors in the last 30 days, which usually means a loose or worn data cable.");

        // Life used, and the spare checked against the drive's own threshold, not ours.
        if (latest[Col.PctUsed] is { } pct)
        {
            if (pct >= 100) Up(Verdict.BackUp, $"It has used {pct:0}% of its rated write life.");
            else if (pct >= 90) Up(Verdict.Watch, $"It has used {pct:0}% of its rated write life.");
        }
        // When warning bit 0x01 is set, the spare finding was already added from the bitmap, so
        // this check is skipped to avoid reporting it twice.
        if (latest[Col.Spare] is { } spare && latest[Col.SpareThreshold] is { } thr && (int)(latest[Col.CriticalWarning] ?? 0) is var cw && (cw & 0x01) == 0)
        {
            // Compared with the drive's own threshold: with a threshold of 10, a spare of 10 is
            // level 2 and a spare of 20 is level 1.
            if (spare <= thr) Up(Verdict.BackUp, $"Its available spare is down to {spare:0}%, at the drive's own safety threshold of {thr:0}%.");
            else if (spare <= thr + 10) Up(Verdict.Watch, $"Its available spare is down to {spare:0}%, close to the drive's safety threshold of {thr:0}%.");
        }

        // Windows' own health check: Warning, with no more detail than that.
        if (latest.V[Col.WinHealth] == 1) Up(Verdict.Watch, "Windows reports a warning for this drive.");

        double limit = TempLimit(d, cfg);
        if (latest[Col.Temp] is { } t && t > limit)
            Up(Verdict.Watch, $"It is running at {t:0} °C, above your limit of {limit:0} °C.");

        // Most serious first, so the list and the reason line can simply read from the top.
        v.Findings = v.Findings.OrderByDescending(f => f.Level).ToList();
        // The level comes from the first finding after sorting, so it is the highest level found;
        // with no findings it is 0, which is separate from the -1 used for unreadable drives.
        v.Level = v.Findings.Count == 0 ? Verdict.Healthy : v.Findings[0].Level;
        if (v.Findings.Count == 0)
        {
            // The wording depends on whether any predictive counter was present at all, so a drive
            // that reports none is not described as having clean counters.
            bool predicting = Col.Predictive.Any(c => latest[c] is not null);
            v.Reason = (predicting ? "No failure-predicting counters are raised" : "The drive reports no problems")
                     + (latest[Col.Temp] is { } now ? $" and it is running at {now:0} °C." : ".");
        }
        else
        {
            int extra = v.Findings.Count - 1;
            v.Reason = v.Findings[0].Text + (extra > 0 ? $" ({extra} more finding{(extra == 1 ? "" : "s")} on the drive's page.)" : "");
        }
        return v;

        void Up(int level, string text) => v.Findings.Add(new Finding { Level = level, Text = text });

        (double from, double to)? Rise(int col, int days)
        {
            if (latest[col] is not { } to) return null;
            // Takes the oldest reading inside the window that has this column, so a rise is
            // measured across the whole window; readings at the same timestamp as the latest are
            // left out, and no earlier value means no rise.
            double? from = history.FirstOrDefault(r => r.Ts >= latest.Ts - days * 86400L && r.Ts < latest.Ts && r[col] is not null)?[col];
            // Only a strict increase counts; a count that stays the same or falls, for example
            // after a drive reset, gives null and is treated as steady.
            return from is { } f && to > f ? (f, to) : null;
        }
    }

    /// <summary>"Uncorrectable error reported" reads better than "uncorrectable errors reported" once.</summary>
    static string Singular(string plural) => plural.EndsWith("errors reported") ? "uncorrectable error reported" : plural.EndsWith('s') ? plural[..^1] : plural;

    /// <summary>Hard disks and solid-state drives each have their own temperature limit.</summary>
    public static double TempLimit(Drive d, Settings cfg) => d.Kind == Kind.Hdd ? cfg.TempLimitHdd : cfg.TempLimitSsd;

    public static string DescribeWarning(int w)
    {
        var parts = new List<string>();
        if ((w & 0x01) != 0) parts.Add("spare below threshold");
        if ((w & 0x02) != 0) parts.Add("temperature out of range");
        if ((w & 0x04) != 0) parts.Add("reliability degraded");
        if ((w & 0x08) != 0) parts.Add("read-only mode");
        if ((w & 0x10) != 0) parts.Add("backup circuit failed");
        // Bits 0xE0 are not named and are shown as raw hex, so an unknown bit still appears in the
        // output.
        if ((w & 0xE0) != 0) parts.Add($"other (0x{w & 0xE0:X2})");
        string s = string.Join(", ", parts);
        // Returns "None" when no bit is set; otherwise only the first letter is capitalised, for
        // example "Spare below threshold, read-only mode".
        return s.Length == 0 ? "None" : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    ///     How fast the drive is being worn out, and when it will be worn out if nothing changes. Wear leveling
    ///     spreads writes so that the rise is close to linear, which is why a straight line through the points
    ///     is a reasonable estimate; it is still only an estimate.
    /// </summary>
    public static LifeEstimate Life(IReadOnlyList<Reading> history)
    {
        var e = new LifeEstimate();
        var pts = history.Where(r => r.Readable && r[Col.PctUsed] is not null).ToList();
        if (pts.Count < 2) { e.Why = pts.Count == 0 ? "This drive does not report how much of its life is used." : "Only one reading so far."; return e; }

        double first = pts[0][Col.PctUsed]!.Value, last = pts[^1][Col.PctUsed]!.Value;
        e.SpanDays = (pts[^1].Ts - pts[0].Ts) / 86400.0;
        e.Rise = last - first;
        // This is checked before the history threshold, so a worn drive reports it is past its
        // life even with only a short history.
        if (last >= 100) { e.Why = "The drive is already past its rated write life."; return e; }
        if (e.SpanDays < LifeMinDays || e.Rise < LifeMinRise)
            e.Why = $"Not enough history yet. An estimate needs at least {LifeMinDays} days of readings and a rise of {LifeMinRise} percentage points in life used; "
                  + "so far there " + (e.SpanDays is >= 0.5 and < 1.5 ? "is 1 day" : $"are {e.SpanDays:0} days") + $" and a rise of {e.Rise:0}.";
        else e.DaysLeft = (100 - last) / (e.Rise / e.SpanDays);
        return e;
    }

    /// <summary>Whether a disk fills up and when, from the free space in the past.</summary>
    public static FillEstimate Fill(IReadOnlyList<VolumeRow> history)
    {
        var e = new FillEstimate();
        if (history.Count == 0) return e;
        var latest = history[^1];
        // Only the last 30 days: an old run of data would smooth over a change of usage and make the answer
        // mean something other than what it says.
        var pts = history.Where(r => r.Ts >= latest.Ts - 30 * 86400L).ToList();
        // The filtered set always contains the latest row, so it is never empty here.
        var span = (pts[^1].Ts - pts[0].Ts) / 86400.0;
        // At least 12 points across at least 7 days are needed; either one alone is not enough.
        if (pts.Count < 12 || span < FillMinDays)
        {
            e.Text = $"Needs {FillMinDays} days of readings to estimate when it fills up; has {span:0.#}.";
            return e;
        }
        // Least squares: how quickly the used space is growing.
        double n = pts.Average(p => (p.Ts - pts[0].Ts) / 86400.0);
        double m = pts.Average(p => p.Size - p.Free);
        double num = 0, den = 0;
        foreach (var p in pts)
        {
            double x = (p.Ts - pts[0].Ts) / 86400.0 - n;
            num += x * (p.Size - p.Free - m);
            den += x * x;
        }
        // With identical timestamps the denominator is 0, and the slope is treated as zero growth
        // rather than divided by zero.
        e.PerDay = den > 0 ? num / den : 0;
        // Growth below 0.1% of the disk in 30 days counts as not filling. For a 1,000 GB disk,
        // that means under 1 GB a month.
        if (e.PerDay * 30 < latest.Size / 1000.0)
        {
            e.Text = e.PerDay < 0 && -e.PerDay * 30 >= latest.Size / 1000.0 ? "Freeing up about " + Fmt.Size(-e.PerDay) + " a day; not filling up." : "Not filling up at the current rate.";
            return e;
        }
        // PerDay is positive here, since the check above returned for anything below the
        // threshold.
        e.DaysLeft = latest.Free / e.PerDay;
        e.Text = e.DaysLeft > 3650 ? "Growing by about " + Fmt.Size(e.PerDay) + " a day; more than 10 years until full." : $"Growing by about {Fmt.Size(e.PerDay)} a day; full in {Fmt.About(e.DaysLeft.Value)}.";
        return e;
    }
}
