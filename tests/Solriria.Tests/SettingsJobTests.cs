using Solriria.Core;
using Xunit;

namespace Solriria.Tests;

/// <summary>The licence in Settings: a made-up key of a key's shape is refused, and the free day goes on.</summary>
public sealed class SettingsJobTests
{
    [Fact]
    public void MadeUpKeyFailsTheCheckAndTheFreeDayStays()
    {
        var made = "SOLRIRIA-AQ" + new string('A', 112);   // version 1, 85 bytes, no signature
        Assert.NotNull(LicenseRules.Decode(made));
        var start = DateTimeOffset.UtcNow;
        var v = LicenseRules.Judge(start, start.AddHours(1), LicenseRules.Checked(made, LicenseRules.RealKey!), LicenseRules.Enforced);
        Assert.Equal(new LicenseRules.Verdict(LicenseRules.State.Trial, HoursLeft: 23), v);
    }
}
