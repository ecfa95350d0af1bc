using System.IO;
using Mint.Client;
using Spindle.Core;

namespace Spindle;

/// <summary>The one place Spindle talks to Mint about the licence.
/// Offline verification, the trial clock, activation and update checks all live in
/// the mint-client NuGet package; everything here is Spindle's own configuration, so
/// a change to how Mint works is a package upgrade everywhere.</summary>
public static class Licensing
{
    /// <summary>The live licence server. Overridable so `dotnet run` and the tests can point
    /// at a local server.</summary>
    public const string LiveServerUrl = "https://licensing.example";
    /// <summary>
    /// Also the product slug in the store page path built below, so it has to match the name the
    /// store server knows the product by.
    /// </summary>
    public const string Product = "spindle";

    /// <summary>The Licence Signing Key public half, base64.</summary>
    const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";

    /// <summary>The Release Signing Key public half, base64.</summary>
    const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    /// <summary>The build's release date.</summary>
    public static readonly DateOnly ReleasedOn = new(2026, 10, 9);

    /// <summary>14 days from the first launch.</summary>
    public const int TrialDays = 14;

    /// <summary>What Free keeps: the last week of history.</summary>
    public const int FreeHistoryDays = 7;

    /// <summary>
    /// An empty variable counts as unset. A trailing slash is trimmed because the store and manage
    /// links below append their own.
    /// </summary>
    public static string ServerUrl =>
        Environment.GetEnvironmentVariable("SPINDLE_MINT_URL") is { Length: > 0 } u
            ? u.TrimEnd('/') : LiveServerUrl;

    /// <summary>Spindle's page on the store.</summary>
    public static string StoreUrl => ServerUrl + "/p/" + Product;
    /// <summary>
    /// Follows ServerUrl, so a development run opens the matching page on its own server.
    /// </summary>
    public static string ManageUrl => ServerUrl + "/licence";

    /// <summary>The application version, which is what an installer or a later release is
    /// judged by, as opposed to the data schema version.</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            // Three parts only. The fourth (revision) is dropped, so two builds differing only in
            // revision report the same version.
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    // ---- the client ----

    static MintClient? _client;

    /// <summary>The Mint client, living in its own data folder so it shares nothing with
    /// the snapshot. A development run keeps its trial under a registry key of its own.</summary>
    public static MintClient Client => _client ??= NewClient();

    /// <summary>
    /// Every call builds a fresh client. Client keeps the first one it makes, so callers wanting
    /// the shared client should use Client.
    /// </summary>
    public static MintClient NewClient() => new(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Path.Combine(Paths.DataDir, "Licence"),
        TrialRegistryKey = Paths.DevDir != null ? @"Software\Mint\spindle-dev" : null,
    });

    // ---- status ----

    static long _statusAt;

    /// <summary>Cached for a minute so the status is not read again inside every timer tick.</summary>
    public static LicenceStatus Status
    {
        // The first read always reloads, because _statusAt starts at zero. Reload resets the clock
        // even when it fails, so a failing read is retried at most once a minute.
        get { if (Fmt.Now - _statusAt >= 60) Reload(); return _status; }
    }

    /// <summary>
    /// Until the first successful read this placeholder says Trial, so a failed first read leaves
    /// the app running as a trial.
    /// </summary>
    static LicenceStatus _status = new(LicenceState.Trial, "");

    public static bool Full => Status.CanRun;

    public static void Reload()
    {
        _statusAt = Fmt.Now;
        // If either step throws, the last known status is kept and the error is only logged.
        try { Paths.EnsureDataDir(); _status = Client.GetStatus(); }
        catch (Exception e) { Log.Write("Licence: " + e.Message); }
    }

    /// <summary>Set from somewhere that already knows the answer; every window redraws.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        _statusAt = Fmt.Now;
        // Subscribers such as the main window redraw on this, so it must be raised on the UI
        // thread.
        Changed?.Invoke();
    }

    public static event Action? Changed;

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.CheckFailed => "Licence needs a check",
        LicenceState.NotCoveredForUpgrade => "Version not covered",
        _ => s.State.ToString(),
    };

    /// <summary>A newer release found by the last update check, for the window to offer.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }
}
