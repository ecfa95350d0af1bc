namespace Spindle.Core;

/// Development tools: fabricating a history worth looking at, and writing the numbers
/// out of one without rendering anything. They do nothing without a development folder.
public static class DevTools
{
    /// Fills a development database with days of history for three drives and two
    /// volumes, so the graphs and the report have something to show.
    public static int Demo(int days)
    {
        // 3 is the return value for "no development folder"; nothing is written.
        if (Paths.DevDir == null) return 3;
        using var db = new Db();
        // Rounded down to the hour, so every reading lands on an exact hour and re-running the
        // same day writes the same timestamps.
        var now = Fmt.Now / 3600 * 3600;
        long start = now - days * 86400L;
        // A fixed seed makes the noise repeat from run to run.
        var rnd = new Random(7);

        // The key is serial|model, so repeat runs update these three drives instead of adding new
        // ones.
        Drive AddDrive(string model, string serial, string kind, string bus, long size, int n)
        {
            var d = new Drive { Model = model, Serial = serial, Key = serial + "|" + model, Kind = kind, Bus = bus, Size = size, DiskNumber = n, Firmware = "DEMO" };
            d.Id = db.SaveDrive(d, now);
            return d;
        }
        var hdd = AddDrive("DEMO HDD 4TB", "DEMO-HDD-1", Kind.Hdd, "SATA", 4_000_787_030_016, 90);
        var ssd = AddDrive("DEMO SSD 1TB", "DEMO-SSD-1", Kind.SataSsd, "SATA", 1_000_204_886_016, 91);
        var nvme = AddDrive("DEMO NVMe 2TB", "DEMO-NVME-1", Kind.Nvme, "NVMe", 2_000_398_934_016, 92);

        db.Batch(() =>
        {
        for (long t = start; t <= now; t += 3600)
        {
            // For example, 36 hours in gives day = 1.5; frac runs from 0 at the start to 1 now.
            double day = (t - start) / 86400.0;
            double frac = day / days;
            // A daily sine of the time of day, from -1 to 1, gives the temperature its day/night
            // swing.
            double wave = Math.Sin(((t % 86400) / 86400.0) * Math.PI * 2);

            var h = new Reading { Ts = t, DriveId = hdd.Id, Readable = true, Source = "DEMO" };
            h.V[Col.Temp] = Math.Round(38 + 4 * wave + rnd.NextDouble() * 2);
            h.V[Col.PowerOnHours] = 31000 + day * 24;
            h.V[Col.PowerCycles] = 1210 + Math.Floor(day / 2);
            // Zero until the last 14 days, then rising in steps of 8, so the HDD has a recent
            // trend to show.
            h.V[Col.Realloc] = day > days - 14 ? Math.Floor((day - (days - 14)) * 1.5) * 8 : 0;
            h.V[Col.Pending] = day > days - 5 ? Math.Floor((day - (days - 5)) * 2) : 0;
            h.V[Col.OfflineUnc] = 0;
            h.V[Col.ReportedUnc] = day > days - 3 ? 2 : 0;
            h.V[Col.Crc] = 3;
            h.V[Col.PredictFail] = 0;
            h.V[Col.WinHealth] = 0;
            db.AddReading(h);

            var s = new Reading { Ts = t, DriveId = ssd.Id, Readable = true, Source = "DEMO" };
            s.V[Col.Temp] = Math.Round(34 + 3 * wave + rnd.NextDouble() * 2);
            s.V[Col.PowerOnHours] = 9000 + day * 24;
            s.V[Col.PowerCycles] = 800 + Math.Floor(day / 2);
            s.V[Col.Realloc] = s.V[Col.Pending] = s.V[Col.OfflineUnc] = s.V[Col.ReportedUnc] = 0;
            s.V[Col.Crc] = 0;
            // frac * days / 30 is the number of months elapsed, so this rises by about 1.4 a
            // month.
            s.V[Col.PctUsed] = Math.Floor(61 + frac * days / 30 * 1.4);
            s.V[Col.Written] = (410 + day * 0.31) * 1e12;
            s.V[Col.PredictFail] = 0;
            s.V[Col.WinHealth] = 0;
            db.AddReading(s);

            var n = new Reading { Ts = t, DriveId = nvme.Id, Readable = true, Source = "DEMO" };
            n.V[Col.Temp] = Math.Round(44 + 7 * wave + rnd.NextDouble() * 3);
            n.V[Col.PowerOnHours] = 4100 + day * 24;
            n.V[Col.PowerCycles] = 510 + Math.Floor(day / 2);
            n.V[Col.PctUsed] = Math.Floor(3 + frac * days / 30 * 0.2);
            n.V[Col.Spare] = 100;
            n.V[Col.SpareThreshold] = 10;
            n.V[Col.MediaErrors] = 0;
            n.V[Col.UnsafeShutdowns] = 22 + Math.Floor(day / 40);
            n.V[Col.Written] = (18 + day * 0.04) * 1e12;
            n.V[Col.Read] = (25 + day * 0.07) * 1e12;
            n.V[Col.CriticalWarning] = 0;
            n.V[Col.WinHealth] = 0;
            db.AddReading(n);

            const long xSize = 2_000_000_000_000L, ySize = 4_000_000_000_000L;
            // Free space goes down from 62% to 12% of the size over the run; the volume rows
            // replace any earlier ones at the same (name, ts).
            db.AddVolume(new VolumeRow { Ts = t, Name = "X:", Label = "Demo work", Fs = "NTFS", Size = xSize, Free = (long)(xSize * (0.62 - 0.5 * frac)) + rnd.Next(2_000_000), DriveId = nvme.Id });
            db.AddVolume(new VolumeRow { Ts = t, Name = "Y:", Label = "Demo archive", Fs = "NTFS", Size = ySize, Free = (long)(ySize * 0.41) + rnd.Next(2_000_000), DriveId = hdd.Id });
        }
        });
        return 0;
    }

    /// Writes every drive's report and the audit file into a folder, so the numbers can be
    /// checked with a calculator instead of by looking at a PDF.
    public static int Files(string folder)
    {
        if (Paths.DevDir == null) return 3;
        Directory.CreateDirectory(folder);
        using var db = new Db();
        var s = db.LoadSettings();
        long now = Fmt.Now;
        var volumes = db.LatestVolumes();

        foreach (var d in db.Drives())
        {
            var r = db.Latest(d.Id);
            if (r == null) continue;
            var all = db.Readings(d.Id, 0, now);
            // Anything other than a letter or digit becomes '-', and the drive's id follows, so two
            // drives of one model, or of models that differ only in punctuation, keep their own files.
            var name = string.Concat(d.Model.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')) + "-" + d.Id;
            File.WriteAllText(Path.Combine(folder, name + ".csv"), Report.Csv(d, all));
            // The verdict is based on the last 31 days only; the CSV and the lifetime figure use
            // every reading up to now.
            var verdict = Health.Evaluate(d, r, db.Readings(d.Id, now - 31 * 86400, now), s);
            var mine = volumes.Where(v => v.DriveId == d.Id).Select(v => (v, Health.Fill(db.VolumeHistory(v.Name, now - 30 * 86400)).Text)).ToList();
            File.WriteAllBytes(Path.Combine(folder, name + ".pdf"), Report.Pdf(d, r, db.Before(d.Id, r.Ts), verdict, Health.Life(all), mine, Environment.MachineName, Licensing.Version));
        }
        // One file with the full history of every volume present at the latest timestamp.
        File.WriteAllText(Path.Combine(folder, "volumes.csv"), Report.VolumesCsv(volumes.SelectMany(v => db.VolumeHistory(v.Name, 0))));
        return 0;
    }
}
