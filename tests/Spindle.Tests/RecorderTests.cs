/*
 * Runs a Recorder in app mode against a fresh DataDir and Db and watches the "live" Snapshot it
 * stores to see when checks happen and whether it keeps running. Until polls that state every 200
 * ms until a condition holds, and throws TimeoutException when the time runs out.
 */
using Spindle.Core;
using Xunit;

namespace Spindle.Tests;

public class RecorderTests
{
    static Snapshot? Live(Db db) => db.GetState<Snapshot>("live");

    static T Until<T>(Func<T?> get, Func<T, bool> done, int seconds = 20) where T : class
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (get() is { } v && done(v)) return v;
            Thread.Sleep(200);
        }
        throw new TimeoutException("The recorder did not get there in time.");
    }

    [Fact]
    public void App_recorder_beats_and_answers_a_check_request()
    {
        using var dir = new DataDir();
        using var db = new Db();
        using var stop = new CancellationTokenSource();
        var run = Task.Run(() => new Recorder("app").Run(stop.Token));

        // A fresh history has never been checked, so the first beat checks at once; the drives
        // cannot be read here, which is logged, and the check still counts.
        var first = Until(() => Live(db), s => s.LastCheck > 0 && !s.Checking);
        Assert.Equal("app", first.Mode);
        Assert.Equal(Environment.ProcessId, first.Pid);

        // The test expects a request stamped after the first check to start another check, after
        // which NextCheck lies at least one full CheckEverySec beyond it.
        db.SetState("check_request", new CheckRequest { Ts = Fmt.Now + 1 });
        var second = Until(() => Live(db), s => s.LastCheck > first.LastCheck && !s.Checking);
        Assert.True(second.NextCheck >= second.LastCheck + Recorder.CheckEverySec);

        stop.Cancel();
        Assert.True(run.Wait(TimeSpan.FromSeconds(10)));
        Assert.Contains("Check: ", File.ReadAllText(Paths.LogFile));
    }

    [Fact]
    public void App_recorder_leaves_while_the_service_is_recording()
    {
        using var dir = new DataDir();
        using var db = new Db();
        // A recent live snapshot in service mode from a different process id makes the app
        // recorder end by itself. That is why it can run with CancellationToken.None and still
        // finish, leaving the service's snapshot in place.
        db.SetState("live", new Snapshot { Mode = "service", Pid = Environment.ProcessId + 1, Ts = Fmt.Now, LastCheck = Fmt.Now });

        var run = Task.Run(() => new Recorder("app").Run(CancellationToken.None));

        Assert.True(run.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("service", Live(db)!.Mode);
        Assert.Contains("in-app recorder stopped", File.ReadAllText(Paths.LogFile));
    }
}
