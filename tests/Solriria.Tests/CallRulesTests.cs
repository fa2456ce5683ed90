using Solriria.Core;
using Xunit;

namespace Solriria.Tests;

public class CallRulesTests
{
    // The hang-up's ranking of a call window's buttons: a button with no label at all earns no rank,
    // as an empty one doesn't, rather than stopping the walk.
    [Fact]
    public void AButtonWithNoLabelGetsNoRank() => Assert.Null(CallRules.Rank(null));
}
