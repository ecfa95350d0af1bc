/*
 * Shows this PC's licence state and lets the user activate a key, re-check, deactivate, open the
 * store or management pages, and check for and install updates. Render draws everything from
 * Licensing.Status and switches between the key entry panel and the owner panel. It runs on
 * construction, on each Licensing.Changed and whenever the page is shown. Every button action goes
 * through Busy, which lets one action run at a time and turns unexpected exceptions into a problem
 * note. A found update is kept in Licensing.PendingUpdate, so the offer comes back when the page
 * is shown again, and Install reads it from there.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Mint.Client;

namespace Spindle.Ui;

public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    private readonly TextBlock _state = Kit.T("", 24, bold: true);
    private readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);

    private readonly StackPanel _keyPanel;   // shown when there is no licence
    /// <summary>
    /// Input is upper-cased as it is entered.
    /// </summary>
    private readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left,
                                            CharacterCasing = CharacterCasing.Upper,
                                            Margin = new Thickness(0, 0, 10, 0) };
    private readonly Button _activate = Btn("Activate");
    private readonly Button _buy = Btn("Buy a licence");

    private readonly StackPanel _ownerPanel; // shown when licensed
    private readonly Button _check = Btn("Check licence now");
    private readonly Button _deactivate = Btn("Deactivate this PC");
    private readonly Button _manage = Btn("Manage licence online");

    private readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    private readonly Button _updateCheck = Btn("Check for updates");
    private readonly Button _install = Btn("Download and install");

    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Set while an action awaits, so Busy drops anything started meanwhile; a click on Activate
    /// plus an Enter press in the key box activates only once.
    /// </summary>
    private bool _busy;

    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    public LicencePage()
    {
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to use Spindle on this PC.", 13, Kit.Dim, wrap: true),
            Kit.Inline(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Kit.Inline(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var uses = new Table(new[] { ("", 1d, false) }) { Wrap = new[] { 0 } };
        uses.SetRows(new[]
        {
            new[] { "Hourly checks of every drive, with a plain verdict and the reason for it" },
            new[] { "Every health value, what it means and whether it changed, with charts over all history" },
            new[] { "Estimates: SSD life remaining, and when a volume fills up" },
            new[] { "Free space per volume, CSV export and the one-page PDF drive report" },
            new[] { "Windows notifications for rising counters, verdict changes, heat and low space" }
        }, (_, _) => Kit.Fg, "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12, uses,
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that. Spindle is free to try for 14 days; after that it needs a licence. The background service keeps taking readings meanwhile, so the history has no gap once a key is entered.",
                    12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Kit.Inline(_updateCheck, _install))));

        _updateText.Text = "You have version " + Licensing.Version + ".";
        // The install button stays hidden until an update is pending; ShowPendingUpdate shows it
        // and CheckUpdate hides it again at its start.
        _install.Visibility = Visibility.Collapsed;
        // Render runs on every Licensing.Changed as well as here and in Shown, so the page follows
        // status changes made elsewhere.
        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// Clears the previous action's note before Render, which then hides the empty note, and
    /// restores a found update offer from Licensing.PendingUpdate.
    /// </summary>
    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // Green only for Licensed; any other state that can still run uses the accent colour, and
        // a state that cannot run uses the watch colour.
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good
            : s.CanRun ? Kit.Accent : Kit.Watch;
        // Both trial states get fixed wording, and every other state shows the status's own
        // message.
        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, Spindle needs a licence key to keep working.",
            LicenceState.TrialExpired => "The trial has ended, and Spindle needs a licence to work. Enter a licence key below to open it again. Your drive history has been kept.",
            _ => s.Message
        };

        var detail = new System.Collections.Generic.List<string>();
        if (s.Licence is { } l)
        {
            detail.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means no offline deadline; otherwise the instant is converted to
            // local time before formatting.
            detail.Add((l.OfflineUntil is { } u)
                ? $"Works without reaching the licence server until {u.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) detail.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", detail);
        // The sentences are joined with spaces into one block, which is hidden when none apply.
        _detail.Visibility = detail.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The panels follow whether a licence object exists, not State, so any state carrying a
        // licence shows the owner actions and any state without one shows the key entry.
        var licensed = s.Licence is not null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // Recomputed from the note's text, so a re-render keeps an empty note hidden and a current
        // one visible.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// problem picks the bad colour and otherwise the good colour; empty text hides the note.
    /// </summary>
    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute must be true to open a URL, since .NET Core defaults it to false.
            // The null-conditional covers Start returning null.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) { Core.Log.Write("Open link: " + e.Message); }
    }

    /// <summary>
    /// Returns at once while another action runs. It logs any exception in full, shows its message
    /// as a problem note, and clears the flag in finally so a failure never leaves the page stuck.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e) { Core.Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, true); }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        // The key is trimmed first, and an empty one is refused before the note is cleared or the
        // server is called.
        var key = _key.Text.Trim();
        if (key == "") { Say("Enter your licence key first.", true); return; }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // Only a successful activation clears the box, so a rejected key stays there to be
        // corrected.
        if (result.Success) _key.Clear();
        // The returned status is applied whether or not the activation succeeded.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
        return;
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(skipThrottle: true);
        Licensing.Set(result.Status);
        // Any outcome not listed here sets no note.
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The dialog opens inside Busy, so other actions are dropped while it is open; Cancel
        // leaves everything unchanged.
        var confirm = MessageBox.Show(Window.GetWindow(this),
            "Deactivate this PC so the licence can be used on another one?",
            "Spindle", MessageBoxButton.OKCancel);
        if (confirm != MessageBoxResult.OK) return;
        var ok = await Licensing.Client.DeactivateAsync();
        // The status is reloaded and applied in both cases, so the page reflects the result
        // whether or not the server was reached.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
               : "The licence server could not be reached, so this PC is still activated.", !ok);
    });

    private void ShowPendingUpdate()
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        // Size is in bytes and divided by 1048576 for MB, so 15728640 bytes shows as 15.0 MB.
        // TrimEnd drops the trailing newline when Notes is empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The old offer is cleared before the request, so a failed check leaves no stale install
        // button or pending update behind.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            // Only verification and unreachable errors are caught here; any other exception
            // reaches Busy's handler and shows as a problem note.
            var check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update is not null) { ShowPendingUpdate(); return; }

            // With no installable update, Entitled false means the newer version lies outside the
            // licence's update period.
            if (!check.Entitled)
            {
                _updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update period has ended. " +
                    $"Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            }
            else
                _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        try
        {
            // Progress posts each report back to the UI thread it was created on, and a fraction
            // of 0.42 shows as 42%.
            var progress = new Progress<double>(p =>
                _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
            // The app quits so the installer can replace its files; the new copy is relaunched.
            _updateText.Text = "Verified. Windows will ask for permission to install it.";
            Licensing.Client.LaunchInstaller(path, update,
                interactiveArgs: "/SILENT /SUPPRESSMSGBOXES /NORESTART", relaunch: true);
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception)
        {
            // A declined permissions prompt ends here; say so.
            _updateText.Text = "The installer was not allowed to start. Nothing was installed.";
        }
    });
}
