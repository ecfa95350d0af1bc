/*
 * Checks that under a fresh DataDir, Licensing.Status reports a trial with all TrialDays left,
 * full features on, and the short label "Trial: 14 days left".
 */
using Mint.Client;
using Xunit;

namespace Spindle.Tests;

public class LicensingTests
{
    [Fact]
    public void A_fresh_install_is_a_fourteen_day_trial_with_every_feature()
    {
        using var dir = new DataDir();

        var status = Licensing.Status;

        Assert.Equal(LicenceState.Trial, status.State);
        Assert.Equal(Licensing.TrialDays, status.TrialDaysLeft);
        Assert.True(Licensing.Full);
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(status));
    }
}
