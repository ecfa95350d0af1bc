/*
 * Picks one job from the command-line flags and starts the WPF app when none match. The flags are
 * checked in a fixed order, so the first match wins. Jobs include running as a Windows service
 * with a recorder and an install-count worker, an uninstall ping, and a JSON dump of drive
 * readings and volumes. Others are development fixtures and copy tests, the elevated space move
 * and its self-test, and licence activation, status and deactivation. Each job logs through
 * Log.Write and reports its result only as the process exit code, which the uninstaller, setup or
 * tooling reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mint.Client;
using Spindle.Core;

namespace Spindle;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            // The generic host runs both hosted services side by side, and AddWindowsService gives
            // the service its name and ties the host's lifetime to the service control manager
            // when the process is started as a service.
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(o => o.ServiceName = "Spindle");
            builder.Services.AddHostedService<RecorderWorker>();
            builder.Services.AddHostedService<InstallCounter>();
            builder.Build().Run();
            return 0;
        }

        // Tell Mint the install is gone. Run by the uninstaller.
        if (args.Contains("--mint-uninstall-ping"))
        {
            try
            {
                using var mint = Licensing.NewClient();
                var task = mint.PingRemovedAsync();
                // Waits at most 15 seconds, and on timeout the && short-circuits, so task.Result
                // is never read and "not sent" is logged. A faulted ping makes Wait throw an
                // AggregateException, which the catch below logs.
                Log.Write("Uninstall count: " + (task.Wait(TimeSpan.FromSeconds(15)) && task.Result ? "sent" : "not sent"));
            }
            catch (Exception e) { Log.Write("Uninstall count: " + e.Message); }
            // Always 0, so a failed or slow ping never fails the uninstaller.
            return 0;
        }
        // Dump drive readings and volume space as JSON, for tooling.
        var probe = Array.IndexOf(args, "--probe");
        // Each valued flag needs its value after it, so "--probe" as the last argument is skipped
        // and the later checks run instead.
        if (probe >= 0 && probe + 1 < args.Length)
        {
            var frames = DiskReader.ReadAll();
            var vols = DiskReader.ReadVolumes();
            // values maps each column name to its reading and drops nulls. missing lists the
            // columns Col.For gives for the drive's kind whose reading is null.
            File.WriteAllText(args[probe + 1], JsonSerializer.Serialize(new
            {
                elevated = Paths.Elevated,
                frames = frames.Select(f => new
                {
                    disk = f.Drive.DiskNumber,
                    model = f.Drive.Model,
                    serial = f.Drive.Serial,
                    firmware = f.Drive.Firmware,
                    kind = f.Drive.Kind,
                    bus = f.Drive.Bus,
                    size = f.Drive.Size,
                    readable = f.Reading.Readable,
                    reason = f.Reading.Reason,
                    source = f.Reading.Source,
                    values = Col.Names.Select((n, i) => new { n, v = f.Reading.V[i] })
                               .Where(x => x.v != null).ToDictionary(x => x.n, x => x.v),
                    missing = Col.For(f.Drive.Kind).Where(c => f.Reading.V[c] == null).Select(c => Col.Names[c]),
                    table = f.Reading.Table
                }),
                volumes = vols.Select(v => new
                {
                    name = v.row.Name, label = v.row.Label, fs = v.row.Fs,
                    size = v.row.Size, free = v.row.Free, disk = v.disk
                })
            }, new JsonSerializerOptions { WriteIndented = true }));
            // Exit 0 needs at least one drive and every drive readable: no drives at all, or one
            // unreadable drive among three, gives 1.
            return frames.Count > 0 && frames.All(f => f.Reading.Readable) ? 0 : 1;
        }

        // Development fixtures.
        var demo = Array.IndexOf(args, "--demo");
        if (demo >= 0 && demo + 1 < args.Length) return DevTools.Demo(int.Parse(args[demo + 1]));
        var files = Array.IndexOf(args, "--files");
        if (files >= 0 && files + 1 < args.Length) return DevTools.Files(args[files + 1]);
        // Dev tooling for the space move: verify a copy and prove that links come back as links.
        // Refused outside dev mode.
        var verify = Array.IndexOf(args, "--verify-tree");
        // Needs a source and a target after the flag and a non-null Paths.DevDir; otherwise the
        // flag is ignored and the checks continue down to the UI.
        if (verify >= 0 && verify + 2 < args.Length && Paths.DevDir != null)
        {
            try { SpaceMover.Verify(args[verify + 1], args[verify + 2]); Log.Write("Verify: match"); return 0; }
            catch (Exception e) { Log.Write("Verify: " + e.Message); return 1; }
        }
        var link = Array.IndexOf(args, "--link-test");
        if (link >= 0 && link + 2 < args.Length && Paths.DevDir != null)
        {
            try
            {
                SpaceMover.BackupMode = false;
                SpaceMover.Copy(args[link + 1], args[link + 2], 0, null);
                SpaceMover.Verify(args[link + 1], args[link + 2]);
                // The second copy onto the same target checks that a rerun re-creates the links
                // and still matches the source.
                SpaceMover.Copy(args[link + 1], args[link + 2], 0, null);
                SpaceMover.Verify(args[link + 1], args[link + 2]);
                SpaceMover.DeleteTree(args[link + 2]);
                Log.Write("Link test: links re-created, copy matched, copy deleted");
                return 0;
            }
            catch (Exception e) { Log.Write("Link test: " + e.Message); return 1; }
        }
        // The elevated move: --move-space <plan args>.
        if (args.Contains("--move-space")) return MoveSpace(args);
        // Run one self-test case of the space move.
        var selftest = Array.IndexOf(args, "--space-selftest");
        if (selftest >= 0 && selftest + 1 < args.Length)
            return SpaceSelfTest.Run(args[selftest + 1]);
        // Activate then exit, so setup can pre-activate.
        var activate = Array.IndexOf(args, "--activate");
        if (activate >= 0 && activate + 1 < args.Length)
        {
            // Main is synchronous, so activation is blocked on here, and GetResult rethrows a
            // failure unwrapped rather than as an AggregateException.
            var r = Licensing.Client.ActivateAsync(args[activate + 1]).GetAwaiter().GetResult();
            Log.Write("Activate: " + (r.Success ? "ok" : r.Error) + " - " + r.Message);
            return r.Success ? 0 : 1;
        }
        if (args.Contains("--licence"))
        {
            var status = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(status)} | full features: {status.CanRun} | {status.Message}");
            return status.CanRun ? 0 : 2;
        }
        if (args.Contains("--deactivate"))
        {
            bool ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (ok ? "ok" : "the licence server could not be reached"));
            return ok ? 0 : 1;
        }

        // With no recognised flag the WPF app runs, and the value Run returns becomes the process
        // exit code.
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>Run one move in this elevated process, writing its status as it goes.
    /// Single flight system-wide: a second one is refused.</summary>
    private static int MoveSpace(string[] args)
    {
        string Arg(string name)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
        }
        // Missing or unparsable numbers fall back: "--disk x" gives Disk -1 and a missing --bytes
        // gives 0. Paths are upper-cased, and an absent one stays an empty string.
        var plan = new SpacePlan
        {
            Disk = int.TryParse(Arg("--disk"), out var d) ? d : -1,
            Target = Arg("--target").ToUpperInvariant(),
            Source = Arg("--source").ToUpperInvariant(),
            Staging = Arg("--staging").ToUpperInvariant(),
            Bytes = long.TryParse(Arg("--bytes"), out var b) ? b : 0
        };
        // The Global\ prefix makes the mutex one object across all sessions, so moves started from
        // different sessions still exclude each other, and WaitOne(0) tests it without waiting.
        using var mutex = new Mutex(false, @"Global\Spindle.SpaceMove");
        if (!mutex.WaitOne(0))
        {
            SpaceMover.WriteStatus(new SpaceStatus
                { Plan = plan, Done = true, Error = "Another move is already running.",
                  Message = "Another move is already running." });
            return 2;
        }
        // The try begins only after WaitOne succeeded, so the finally always releases a mutex this
        // thread owns; the busy return above never reaches it.
        try
        {
            if (!Paths.Elevated)  // a refused UAC prompt lands here
            {
                SpaceMover.WriteStatus(new SpaceStatus
                    { Plan = plan, Done = true, Error = "Needs administrator rights.",
                      Message = "Windows did not give Spindle administrator rights, so nothing was changed." });
                return 3;
            }
            var st = SpaceMover.Run(plan, SpaceMover.WriteStatus, "");
            try
            {
                // Have the service re-read the disk now that free space changed.
                using var db = new Db();
                db.SetState("check_request", new CheckRequest { Ts = Fmt.Now });
            }
            catch { }
            // The exit code reflects only the move; a failure to store the check request is
            // swallowed above and cannot change it.
            return st.Ok ? 0 : 1;
        }
        finally { mutex.ReleaseMutex(); }
    }
}

/// <summary>
/// Runs inside the service host and creates and disposes a fresh client for each attempt. It wakes
/// hourly to ask PingIfDueAsync, and "Install count sent." is logged only when that returns true.
/// </summary>
internal sealed class InstallCounter : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The Mint anonymous install count, tried hourly; failures are logged, never thrown.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var mint = Licensing.NewClient();
                if (await mint.PingIfDueAsync(stoppingToken)) Log.Write("Install count sent.");
            }
            catch (Exception e) when (e is not OperationCanceledException) { Log.Write("Install count: " + e.Message); }
            // A stop during the delay breaks the loop instead of throwing, while a stop during a
            // ping lets OperationCanceledException pass the filter above and end ExecuteAsync.
            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }
}

/// <summary>
/// The task from StartNew is what the host watches, so this worker counts as running until
/// Recorder.Run returns.
/// </summary>
internal sealed class RecorderWorker : BackgroundService
{
    // LongRunning so the sampling loop gets its own thread.
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Factory.StartNew(() => new Recorder("service").Run(stoppingToken),
            stoppingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
