using Microsoft.Data.Sqlite;
using Spindle.Core;
using Xunit;

namespace Spindle.Tests;

public class DbTests
{
    [Fact]
    public void A_reading_comes_back_with_its_values_and_smart_table()
    {
        using var dir = new DataDir();
        using var db = new Db();
        var drive = new Drive { Key = "S1|M", Model = "M", Serial = "S1", Kind = Kind.Hdd, Size = 500, DiskNumber = 2 };
        drive.Id = db.SaveDrive(drive, 1000);
        // Saving the same drive again returns its existing id and moves LastSeen to 2000.
        Assert.Equal(drive.Id, db.SaveDrive(drive, 2000));

        var r = new Reading { Ts = 1500, DriveId = drive.Id, Readable = true, Source = "SMART" };
        r.V[Col.Realloc] = 8;
        r.V[Col.Written] = 1.5e12;
        r.Table.Add(new SmartRow { Id = 5, Value = 100, Worst = 99, Threshold = 36, Raw = 8 });
        db.AddReading(r);
        // This newer reading is unreadable, so readableOnly skips it and returns the one at 1500.
        db.AddReading(new Reading { Ts = 1600, DriveId = drive.Id, Readable = false, Reason = "gone" });

        var back = db.Latest(drive.Id, readableOnly: true)!;
        Assert.Equal(8, back[Col.Realloc]);
        Assert.Equal(1.5e12, back[Col.Written]);
        // A column that was never set reads back as null, not zero.
        Assert.Null(back[Col.Temp]);
        var row = Assert.Single(back.Table);
        Assert.Equal((5, 100, 99, 36, 8L), (row.Id, row.Value, row.Worst, row.Threshold, row.Raw));
        Assert.Equal("gone", db.Latest(drive.Id)!.Reason);
        // Before returns the latest reading strictly earlier than the given time: 1500, not 1600.
        Assert.Equal(1500, db.Before(drive.Id, 1600)!.Ts);
        Assert.Equal(2000, Assert.Single(db.Drives()).LastSeen);
    }

    [Fact]
    public void Alerts_keep_their_cooldown_and_are_taken_once()
    {
        using var dir = new DataDir();
        using var db = new Db();
        // Within the cooldown the same key is refused; a different key is added.
        Assert.True(db.AddAlert("temp:1", "temp", 1, "hot", "m", 3600));
        Assert.False(db.AddAlert("temp:1", "temp", 1, "hot", "m", 3600));
        Assert.True(db.AddAlert("temp:2", "temp", 1, "hot", "m", 3600));
        // Without a cooldown the same key is added every time.
        Assert.True(db.AddAlert("counter:1:3", "counter", 2, "rose", "m"));
        Assert.True(db.AddAlert("counter:1:3", "counter", 2, "rose", "m"));

        // The four added alerts come out once and are then marked shown; the refused one was never
        // stored.
        Assert.Equal(4, db.TakeUnshownAlerts().Count);
        Assert.Empty(db.TakeUnshownAlerts());
        db.AddAlert("space:C:", "space", 1, "low", "m");
        Assert.Equal("space:C:", Assert.Single(db.TakeUnshownAlerts()).Key);
        // Alerts lists shown alerts too: all five stored.
        Assert.Equal(5, db.Alerts(10).Count);
    }

    [Fact]
    public void State_that_no_longer_fits_reads_as_null()
    {
        using var dir = new DataDir();
        using var db = new Db();
        // A value that does not deserialize as Settings reads as null, and LoadSettings falls back
        // to the defaults.
        db.SetState("settings", "not settings");
        Assert.Null(db.GetState<Settings>("settings"));
        Assert.Equal(55, db.LoadSettings().TempLimitHdd);
        Assert.Null(db.GetState<Snapshot>("missing"));
    }

    [Fact]
    public void An_older_readings_table_gains_the_missing_columns()
    {
        using var dir = new DataDir();
        using (var old = new SqliteConnection("Data Source=" + Paths.DbFile))
        {
            old.Open();
            using var c = old.CreateCommand();
            // A readings table without the newer columns such as win_health; Db must add them on
            // open.
            c.CommandText = "CREATE TABLE readings (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, drive_id INTEGER NOT NULL, readable INTEGER NOT NULL, reason TEXT NOT NULL DEFAULT '', source TEXT NOT NULL DEFAULT '', temp REAL, smart TEXT)";
            c.ExecuteNonQuery();
        }
        // Releases the pooled handle on the file before Db opens it.
        SqliteConnection.ClearAllPools();

        using var db = new Db();
        var r = new Reading { Ts = 10, DriveId = 1, Readable = true };
        r.V[Col.Temp] = 30;
        r.V[Col.WinHealth] = 1;
        db.AddReading(r);
        var back = db.Latest(1)!;
        Assert.Equal(30, back[Col.Temp]);
        Assert.Equal(1, back[Col.WinHealth]);
    }
}
