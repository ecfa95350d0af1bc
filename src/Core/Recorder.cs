using System;
using System.Collections.Generic;
using System.Threading;

namespace Spindle.Core;

/// <summary>What a check concluded about a drive, remembered so that an alert is raised only when it changes.</summary>
public sealed class VerdictState { public int Level { get; set; } }

/// <summary>
/// The loop that records: once at startup, then every hour, one reading per drive and one row
/// per volume. It runs inside the service, and inside the app for as long as it is open, so the
/// app re-checks shortly after it opens rather than waiting out the rest of the service's hour.
/// Whichever gets there records; the other sees the answer and waits.
/// </summary>
public sealed class Recorder
{
    public const int CheckEverySec = 3600;
    /// <summary>
    /// A beat is how often the shared "live" state is rewritten; the 20-second freshness test in
    /// Beat spans four beats.
    /// </summary>
    public const int BeatSec = 5;

    private readonly string _mode;
    private readonly bool _elevated = Paths.Elevated;
    private Db _db = null!;
    private long _next, _lastCheck, _lastRequest;

    public Recorder(string mode) => _mode = mode;

    public void Run(CancellationToken ct)
    {
        try
        {
            _db = new Db();
            var now = Fmt.Now;
            _lastRequest = now;
            // Reading the stored last check lets an app opened mid-hour keep the schedule already
            // running; 0, when nothing is stored, makes a check due at once.
            _lastCheck = _db.GetState<Snapshot>("live")?.LastCheck ?? 0;
            // The service always checks on starting (it is the one thing that notices a change made while the computer was off); the app only when a check is due.
            _next = _mode == "service" ? now : Math.Max(now, _lastCheck + CheckEverySec);
            Log.Write($"Recorder started ({_mode}, {(_elevated ? "administrator" : "not administrator: SATA drives cannot be read")}).");
            while (!ct.IsCancellationRequested)
            {
                try { if (!Beat()) break; }
                catch (Exception ex) { Log.Write("Beat: " + ex); }
                // WaitOne returns true once cancellation is signalled, so shutdown does not wait
                // out the full beat.
                if (ct.WaitHandle.WaitOne(BeatSec * 1000)) break;
            }
        }
        catch (Exception ex) { Log.Write("Recorder stopped: " + ex); }
        finally { _db?.Dispose(); }
    }

    private Snapshot Snap(long now, bool checking) => new()
    {
        Ts = now, Mode = _mode, Pid = Environment.ProcessId, Machine = Environment.MachineName,
        Elevated = _elevated, LastCheck = _lastCheck, NextCheck = _next, Checking = checking,
    };

    private bool Beat()
    {
        var now = Fmt.Now;

        // Only one recorder should run, but only the service is always around: everything
        // else runs its own only while it is open, so one still going after that has been left behind,
        // and should leave rather than keep readings a second time.
        if (_mode != "service")
        {
            var other = _db.GetState<Snapshot>("live");
            // Only a snapshot the service wrote under another process id within 20 seconds counts;
            // an older one means the service is not running.
            if (other != null && other.Mode == "service" && other.Pid != Environment.ProcessId && now - other.Ts < 20)
            {
                Log.Write("Service is recording; in-app recorder stopped.");
                return false;
            }
        }

        var req = _db.GetState<CheckRequest>("check_request");
        // A request counts only if it is newer than the last one handled; starting _lastRequest at
        // startup ignores requests left from before.
        if ((req != null && req.Ts > _lastRequest) || now >= _next)
        {
            _lastRequest = now;
            // Written before checking so the other recorder can see a check in progress.
            _db.SetState("live", Snap(now, true));
            try { Check(); }
            catch (Exception ex) { Log.Write("Check: " + ex); }
            // The next check is timed from when this one ended, and a failed check still counts,
            // so it is not retried every beat.
            now = Fmt.Now; _lastCheck = now; _next = now + CheckEverySec;
        }

        _db.SetState("live", Snap(now, false));
        return true;
    }

    private void Check()
    {
        var s = _db.LoadSettings();
        var disks = DiskReader.ReadAll();
        var vols = DiskReader.ReadVolumes();
        long now = Fmt.Now;

        var diskIds = new Dictionary<int, long>();
        foreach (var dr in disks)
        {
            var drive = dr.Drive;
            var r = dr.Reading;
            drive.Id = r.DriveId = _db.SaveDrive(drive, now);
            if (drive.DiskNumber >= 0) diskIds[drive.DiskNumber] = drive.Id;
            r.Ts = now;

            // Fetched before the new reading is added, so it comes from an earlier check.
            var previous = _db.Latest(drive.Id, true);
            _db.AddReading(r);

            var names = string.Join(", ", vols.Where(v => v.disk == drive.DiskNumber && drive.DiskNumber >= 0).Select(v => v.row.Name));
            var tag = (DiskReader.TestOverlayActive ? "TEST ONLY, NOT REAL: " : "") + (names == "" ? drive.Model : drive.Model + " (" + names + ")");
            Log.Write($"Read {tag}: {(r.Readable ? r.Source : "not readable. " + r.Reason)}");

            // Predictive counters climbing means trouble coming.
            if (r.Readable && previous != null)
                foreach (var id in Col.Predictive)
                    if (r[id] is double current && previous[id] is double was && current > was)
                        _db.AddAlert($"counter:{drive.Id}:{id}", "counter", id == Col.Crc ? 1 : 2,
                            Col.Label(id) + " rose on " + tag,
                            $"From {Fmt.Count(was)} to {Fmt.Count(current)} since the check {Fmt.Ago(now - previous.Ts)}. " +
                            (id == Col.Crc
                                ? "This usually points at the data cable rather than the drive."
                                : "A rising count is a sign the drive is wearing out; make sure its contents are backed up."));

            // Health, decided by the one engine.
            var v = Health.Evaluate(drive, r, _db.Readings(drive.Id, now - 31 * 86400, now), s);
            // No stored state counts as Healthy, so a drive first seen healthy raises nothing; a
            // change to a level below Watch is stored without an alert.
            var last = _db.GetState<VerdictState>("verdict:" + drive.Id)?.Level ?? Verdict.Healthy;
            if (v.Level != last)
            {
                _db.SetState("verdict:" + drive.Id, new VerdictState { Level = v.Level });
                if (v.Level >= Verdict.Watch) _db.AddAlert("verdict:" + drive.Id, "verdict", v.Level, $"{tag}: {v.Label.ToLowerInvariant()}", v.Reason);
            }

            var limit = Health.TempLimit(drive, s);
            if (r[Col.Temp] is double t && t > limit)
                _db.AddAlert("temp:" + drive.Id, "temp", 1, tag + " is running hot", $"It is at {t:0} °C, above your limit of {limit:0} °C.", 6 * 3600);
        }

        foreach (var (v, disk) in vols)
        {
            v.Ts = now; v.DriveId = diskIds.TryGetValue(disk, out var id) ? id : null;
            _db.AddVolume(v);
            if (v.FreePct < s.FreeSpacePct)
                _db.AddAlert("space:" + v.Name, "space", 1, v.Name + " is running out of space",
                    $"{Fmt.Size(v.Free)} free of {Fmt.Size(v.Size)} ({v.FreePct:0.#}%), below your limit of {s.FreeSpacePct:0}%.", 7 * 24 * 3600);
        }
    }
}
