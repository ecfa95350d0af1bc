// Stand-in for the mint-client NuGet package, which no registry here serves. It keeps the trial
// clock and the install-count switch for real, in files under MintOptions.DataDirectory. There is
// no licence server or release server to reach: every call that would ask one is refused, and it
// makes no network call.
using System.Diagnostics;
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Licensed, Trial, TrialExpired, Revoked, CheckFailed, NotCoveredForUpgrade }

public enum CheckOutcome { Confirmed, Unreachable, Rejected }

public sealed class MintOptions
{
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public DateOnly ReleasedOn { get; set; }
    public string LicencePublicKey { get; set; } = "";
    public string ReleasePublicKey { get; set; } = "";
    public int TrialDays { get; set; }
    public string DataDirectory { get; set; } = "";
    public string? TrialRegistryKey { get; set; }
}

public sealed class LicenceInfo
{
    public DateOnly UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public bool CanRun => State is LicenceState.Licensed or LicenceState.Trial;
    public int TrialDaysLeft { get; init; }
    public LicenceInfo? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed class ActivationResult
{
    public bool Success { get; init; }
    public string Error { get; init; } = "";
    public string Message { get; init; } = "";
    public required LicenceStatus Status { get; init; }
}

public sealed class RefreshResult
{
    public required LicenceStatus Status { get; init; }
    public CheckOutcome Outcome { get; init; }
}

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class UpdateCheckResult
{
    public UpdateInfo? Update { get; init; }
    public bool Entitled { get; init; }
    public string LatestVersion { get; init; } = "";
    public string RenewUrl { get; init; } = "";
}

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintClient(MintOptions options) : IDisposable
{
    string FirstLaunchFile => Path.Combine(options.DataDirectory, "first-launch");
    string CountingOffFile => Path.Combine(options.DataDirectory, "install-counting-off");

    /// <summary>The trial clock: the first launch is written once, in UTC, and read from then on.</summary>
    public LicenceStatus GetStatus()
    {
        Directory.CreateDirectory(options.DataDirectory);
        if (!File.Exists(FirstLaunchFile))
            File.WriteAllText(FirstLaunchFile, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        var first = DateTimeOffset.Parse(File.ReadAllText(FirstLaunchFile).Trim(), CultureInfo.InvariantCulture);
        var left = options.TrialDays - (int)Math.Floor((DateTimeOffset.UtcNow - first).TotalDays);
        return left > 0
            ? new LicenceStatus(LicenceState.Trial, $"Trial: {left} day{(left == 1 ? "" : "s")} left of {options.TrialDays}.") { TrialDaysLeft = left }
            : new LicenceStatus(LicenceState.TrialExpired, $"The {options.TrialDays}-day trial ended on {first.AddDays(options.TrialDays).LocalDateTime:d MMM yyyy}.");
    }

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult
    {
        Success = false, Error = "refused",
        Message = "The licence server refused this key.", Status = GetStatus(),
    });

    public Task<RefreshResult> RefreshAsync(bool skipThrottle = false) =>
        Task.FromResult(new RefreshResult { Status = GetStatus(), Outcome = CheckOutcome.Rejected });

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<bool> PingIfDueAsync(CancellationToken ct) => Task.FromResult(false);

    public Task<bool> PingRemovedAsync() => Task.FromResult(false);

    public Task<UpdateCheckResult> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheckResult>(new MintUnreachableException("There is no release server to reach."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("There is no release server to reach."));

    public bool IsInstallCountingEnabled => !File.Exists(CountingOffFile);

    public void SetInstallCountingEnabled(bool on)
    {
        Directory.CreateDirectory(options.DataDirectory);
        if (on) File.Delete(CountingOffFile);
        else File.WriteAllText(CountingOffFile, "");
    }

    public void LaunchInstaller(string path, UpdateInfo update, string interactiveArgs, bool relaunch) =>
        Process.Start(new ProcessStartInfo(path, interactiveArgs) { UseShellExecute = true })?.Dispose();

    public void Dispose() { }
}
