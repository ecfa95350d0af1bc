/*
 * Keeps one sqlite connection to the history file and builds its tables when constructed, adding
 * any reading columns an older file lacks. Every query goes through Cmd, which binds parameters
 * and attaches the current transaction, and one lock serializes all use of the connection. Batch
 * holds that lock and sets the transaction, so the Exec calls its writes make join it. Reading
 * value columns follow the order of Col.Names in the schema, the insert and the selects, and state
 * values are stored as JSON.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Spindle.Core;

/// The history database: sqlite, in WAL mode, one file. Everything Spindle has ever seen
/// lives here - drives, the readings taken from them, the volumes and their space, the
/// settings and what is still owed a balloon.
public sealed class Db : IDisposable
{
    /// <summary>
    /// Shared by every method; it is used only while _gate is held.
    /// </summary>
    private readonly SqliteConnection _c;
    /// <summary>
    /// Set only while Batch runs; Cmd attaches it, so every command created during a batch joins
    /// that transaction.
    /// </summary>
    private SqliteTransaction? _tx;
    /// <summary>
    /// A C# lock is reentrant on one thread, which lets Exec take it again inside the writes passed
    /// to Batch.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets reads continue while a write is in progress; busy_timeout makes a locked
        // database wait up to 5000 ms instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");

        // One REAL column per name in Col.Names, joined with commas and placed between source and
        // smart in the readings table.
        var cols = string.Join(", ", Col.Names.Select(n => $"{n} REAL"));
        // IF NOT EXISTS leaves an existing file untouched, so names added to Col.Names later do
        // not appear here; AddMissingColumns covers that. Volumes are keyed by (name, ts), so one
        // volume has at most one row per pass.
        Exec($$"""
            CREATE TABLE IF NOT EXISTS drives (id INTEGER PRIMARY KEY AUTOINCREMENT, key TEXT NOT NULL UNIQUE, model TEXT NOT NULL, serial TEXT NOT NULL,
                firmware TEXT NOT NULL, kind TEXT NOT NULL, bus TEXT NOT NULL, size INTEGER NOT NULL, disk_number INTEGER NOT NULL, first_seen INTEGER NOT NULL, last_seen INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS readings (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, drive_id INTEGER NOT NULL, readable INTEGER NOT NULL,
                reason TEXT NOT NULL DEFAULT '', source TEXT NOT NULL DEFAULT '', {{cols}}, smart TEXT);
            CREATE INDEX IF NOT EXISTS readings_drive_ts ON readings (drive_id, ts);
            CREATE TABLE IF NOT EXISTS volumes (name TEXT NOT NULL, ts INTEGER NOT NULL, label TEXT NOT NULL, fs TEXT NOT NULL, size INTEGER NOT NULL, free INTEGER NOT NULL, drive_id INTEGER,
                PRIMARY KEY (name, ts)) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, kind TEXT NOT NULL, severity INTEGER NOT NULL,
                title TEXT NOT NULL, message TEXT NOT NULL, shown INTEGER NOT NULL DEFAULT 0);
            """);
        // Must run after the CREATE statements so the readings table exists to be inspected.
        AddMissingColumns();
    }

    /// A newer column is added to a database that did not have it; everything older stays.
    private void AddMissingColumns()
    {
        var have = new HashSet<string>();
        lock (_gate)
        {
            using var c = Cmd("SELECT name FROM pragma_table_info('readings')");
            using var r = c.ExecuteReader();
            while (r.Read()) have.Add(r.GetString(0));
        }
        // A failed ALTER is swallowed so construction still finishes; the other columns are still
        // tried.
        foreach (var name in Col.Names.Where(n => !have.Contains(n)))
            try { Exec($"ALTER TABLE readings ADD COLUMN {name} REAL"); } catch (SqliteException) { }
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Takes no lock itself: callers hold _gate while they build and run the command. A null value
    /// is bound as DBNull, so it is stored as SQL NULL.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        c.Transaction = _tx;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    }

    /// Runs a group of writes in one transaction, so they cost one trip to the disk
    /// instead of one each.
    public void Batch(Action writes)
    {
        lock (_gate)
        {
            // If writes throws, Commit is skipped and disposing the transaction rolls it back. The
            // finally clears _tx so later commands are not attached to a finished transaction.
            // Writes must run on this thread, because another thread blocks on _gate until the
            // batch ends.
            using var tx = _tx = _c.BeginTransaction();
            try { writes(); tx.Commit(); }
            finally { _tx = null; }
        }
    }

    private long Scalar(string sql, params (string, object?)[] args)
    {
        // A NULL or non-integer result comes back as 0.
        lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteScalar() is long value ? value : 0; }
    }

    // ---- State: the things that are one value each ----

    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    public T? GetState<T>(string key) where T : class
    {
        string? json;
        // A missing key gives null here, and so does JSON that no longer matches T in the next
        // step.
        lock (_gate) { using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key)); json = c.ExecuteScalar() as string; }
        if (json == null) return null;
        try { return JsonSerializer.Deserialize<T>(json); } catch { return null; }
    }

    /// <summary>
    /// When nothing is stored or it cannot be decoded, default Settings are returned.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new();

    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---- Drives ----

    /// Adds a drive, or updates the one with the same key, and returns its id.
    public long SaveDrive(Drive d, long now)
    {
        lock (_gate)
        {
            // Upsert on the unique key. Model, serial and first_seen are left out of the update
            // list, so they keep their first values. For example, first saved at now=100 and again
            // at 200 gives first_seen 100 and last_seen 200. RETURNING gives the id on both paths.
            using var c = Cmd("""
                INSERT INTO drives (key, model, serial, firmware, kind, bus, size, disk_number, first_seen, last_seen)
                VALUES (@key, @model, @serial, @fw, @kind, @bus, @size, @n, @now, @now)
                ON CONFLICT(key) DO UPDATE SET firmware = excluded.firmware, kind = excluded.kind, bus = excluded.bus, size = excluded.size,
                    disk_number = excluded.disk_number, last_seen = excluded.last_seen
                RETURNING id
                """,
                ("@key", d.Key), ("@model", d.Model), ("@serial", d.Serial), ("@fw", d.Firmware),
                ("@kind", d.Kind), ("@bus", d.Bus), ("@size", d.Size), ("@n", d.DiskNumber), ("@now", now));
            // 0 if no row came back.
            return c.ExecuteScalar() is long id ? id : 0;
        }
    }

    public List<Drive> Drives()
    {
        var list = new List<Drive>();
        lock (_gate)
        {
            // Most recently seen first, with ties ordered by disk number.
            using var c = Cmd("SELECT id, key, model, serial, firmware, kind, bus, size, disk_number, first_seen, last_seen FROM drives ORDER BY last_seen DESC, disk_number");
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new Drive
            {
                Id = r.GetInt64(0), Key = r.GetString(1), Model = r.GetString(2), Serial = r.GetString(3), Firmware = r.GetString(4),
                Kind = r.GetString(5), Bus = r.GetString(6), Size = r.GetInt64(7), DiskNumber = r.GetInt32(8), FirstSeen = r.GetInt64(9), LastSeen = r.GetInt64(10),
            });
        }
        return list;
    }

    // ---- Readings ----

    public void AddReading(Reading x)
    {
        // Parameters @v0, @v1 and onward pair by index with Col.Names, so V[i] lands in the column
        // Col.Names[i]; this relies on V having one entry per name.
        var sql = new StringBuilder("INSERT INTO readings (ts, drive_id, readable, reason, source, smart, ")
            .Append(string.Join(", ", Col.Names)).Append(") VALUES (@ts, @d, @ok, @reason, @source, @smart");
        // An empty table is stored as NULL rather than as an empty JSON array.
        var args = new List<(string, object?)>
        {
            ("@ts", x.Ts), ("@d", x.DriveId), ("@ok", x.Readable ? 1 : 0), ("@reason", x.Reason), ("@source", x.Source),
            ("@smart", x.Table.Count > 0 ? JsonSerializer.Serialize(x.Table) : null),
        };
        for (int i = 0; i < x.V.Length; i++) { sql.Append(", @v").Append(i); args.Add(("@v" + i, x.V[i])); }
        sql.Append(')');
        Exec(sql.ToString(), args.ToArray());
    }

    /// <summary>
    /// Leaves out smart; Latest appends it, which puts it at index 6 + V.Length.
    /// </summary>
    static readonly string ReadingCols = "id, ts, drive_id, readable, reason, source, " + string.Join(", ", Col.Names);

    private List<Reading> ReadReadings(string sql, bool table, params (string, object?)[] args)
    {
        var list = new List<Reading>();
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var x = new Reading
                {
                    Id = r.GetInt64(0), Ts = r.GetInt64(1), DriveId = r.GetInt64(2), Readable = r.GetInt64(3) != 0, Reason = r.GetString(4), Source = r.GetString(5),
                };
                // Value columns start at index 6, after id, ts, drive_id, readable, reason and
                // source; NULL stays null.
                for (int i = 0; i < x.V.Length; i++) x.V[i] = r.IsDBNull(6 + i) ? null : r.GetDouble(6 + i);
                // The table is read only when the caller selected smart. JSON that fails to decode
                // leaves Table at its default.
                if (table && !r.IsDBNull(6 + x.V.Length))
                    try { x.Table = JsonSerializer.Deserialize<List<SmartRow>>(r.GetString(6 + x.V.Length)) ?? new(); } catch { }
                list.Add(x);
            }
        }
        return list;
    }

    /// <summary>
    /// Both ends are inclusive and results are oldest first, without the SMART table.
    /// </summary>
    public List<Reading> Readings(long driveId, long from, long to) =>
        ReadReadings($"SELECT {ReadingCols} FROM readings WHERE drive_id = @d AND ts >= @from AND ts <= @to ORDER BY ts",
            false, ("@d", driveId), ("@from", from), ("@to", to));

    public Reading? Latest(long driveId, bool readableOnly = false) => ReadReadings(
        $"SELECT {ReadingCols}, smart FROM readings WHERE drive_id = @d AND (@ok = 0 OR readable = 1) ORDER BY ts DESC LIMIT 1",
        true, ("@d", driveId), ("@ok", readableOnly ? 1 : 0)).FirstOrDefault();

    /// The last reading the drive answered before a given time.
    public Reading? Before(long driveId, long ts) => ReadReadings(
        $"SELECT {ReadingCols} FROM readings WHERE drive_id = @d AND ts < @ts AND readable = 1 ORDER BY ts DESC LIMIT 1",
        false, ("@d", driveId), ("@ts", ts)).FirstOrDefault();

    public long ReadingCount() => Scalar("SELECT count(*) FROM readings");

    /// <summary>
    /// 0 when there are no readings.
    /// </summary>
    public long FirstReading() => Scalar("SELECT coalesce(min(ts), 0) FROM readings");

    // ---- Volumes ----

    public void AddVolume(VolumeRow v) => Exec(
        "INSERT OR REPLACE INTO volumes (name, ts, label, fs, size, free, drive_id) VALUES (@n, @ts, @l, @fs, @size, @free, @d)",
        ("@n", v.Name), ("@ts", v.Ts), ("@l", v.Label), ("@fs", v.Fs), ("@size", v.Size), ("@free", v.Free), ("@d", v.DriveId));

    private List<VolumeRow> ReadVolumes(string sql, params (string, object?)[] args)
    {
        var list = new List<VolumeRow>();
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new VolumeRow
            {
                Name = r.GetString(0), Ts = r.GetInt64(1), Label = r.GetString(2), Fs = r.GetString(3), Size = r.GetInt64(4), Free = r.GetInt64(5),
                DriveId = r.IsDBNull(6) ? null : r.GetInt64(6),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns only rows stamped with the newest ts across all volumes, so a volume missing from
    /// the latest pass is left out.
    /// </summary>
    public List<VolumeRow> LatestVolumes() => ReadVolumes(
        "SELECT name, ts, label, fs, size, free, drive_id FROM volumes WHERE ts = (SELECT max(ts) FROM volumes) ORDER BY name");

    public List<VolumeRow> VolumeHistory(string name, long from) => ReadVolumes(
        "SELECT name, ts, label, fs, size, free, drive_id FROM volumes WHERE name = @n AND ts >= @from ORDER BY ts", ("@n", name), ("@from", from));

    /// <summary>
    /// Strictly earlier than ts, newest first.
    /// </summary>
    public VolumeRow? VolumeBefore(string name, long ts) => ReadVolumes(
        "SELECT name, ts, label, fs, size, free, drive_id FROM volumes WHERE name = @n AND ts < @ts ORDER BY ts DESC LIMIT 1",
        ("@n", name), ("@ts", ts)).FirstOrDefault();

    // ---- Alerts ----

    /// Writes an alert unless the same alert has gone out within the cooldown: a problem
    /// that lasts would otherwise raise another alert of the same thing on every pass.
    public bool AddAlert(string key, string kind, int severity, string title, string message, int cooldownSec = 0)
    {
        // The check and the insert run under one lock, so two callers in this process cannot both
        // pass the check. For example, with a cooldown of 3600 and an alert with the same key at
        // now-1000, the count is 1 and nothing is written; at now-4000 it is written.
        var now = Fmt.Now;
        lock (_gate)
        {
            if (cooldownSec > 0)
            {
                using var recent = Cmd("SELECT count(*) FROM alerts WHERE key = @k AND ts > @since", ("@k", key), ("@since", now - cooldownSec));
                if (recent.ExecuteScalar() is long n && n > 0) return false;
            }
            using var c = Cmd("INSERT INTO alerts (ts, key, kind, severity, title, message) VALUES (@ts, @k, @kind, @s, @t, @m)",
                ("@ts", now), ("@k", key), ("@kind", kind), ("@s", severity), ("@t", title), ("@m", message));
            c.ExecuteNonQuery();
            return true;
        }
    }

    /// <summary>
    /// The caller holds _gate. Field positions follow the column order of the callers' SELECT.
    /// </summary>
    private List<AlertRow> ReadAlerts(SqliteCommand cmd)
    {
        var list = new List<AlertRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new AlertRow
        {
            Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Kind = r.GetString(3),
            Severity = r.GetInt32(4), Title = r.GetString(5), Message = r.GetString(6),
        });
        return list;
    }

    /// What the GUI still has to show as a balloon. Marked shown when it is taken.
    public List<AlertRow> TakeUnshownAlerts()
    {
        lock (_gate)
        {
            List<AlertRow> list;
            using (var c = Cmd("SELECT id, ts, key, kind, severity, title, message FROM alerts WHERE shown = 0 ORDER BY id"))
                list = ReadAlerts(c);
            if (list.Count > 0)
            {
                // Marks every id up to the last one taken. It runs under the same lock as the
                // read, so an alert from AddAlert cannot arrive between them and be marked unseen.
                using var c = Cmd("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", list[^1].Id));
                c.ExecuteNonQuery();
            }
            return list;
        }
    }

    public List<AlertRow> Alerts(int limit)
    {
        lock (_gate)
        {
            // Newest first, at most limit rows.
            using var c = Cmd("SELECT id, ts, key, kind, severity, title, message FROM alerts ORDER BY id DESC LIMIT @n", ("@n", limit));
            return ReadAlerts(c);
        }
    }

    /// What the database files take on disk: the sqlite database itself and its write-ahead log.
    public static long FileSize()
    {
        // Static, so it needs no open connection. It adds the main file and the -wal file; a
        // missing file adds nothing.
        long n = 0;
        foreach (var suffix in new[] { "", "-wal" })
        {
            var f = new FileInfo(Paths.DbFile + suffix);
            if (f.Exists) n += f.Length;
        }
        return n;
    }
}
