using Solriria.Core;
using Xunit;

namespace Solriria.Tests;

public class PhoneRulesTests
{
    // The Numbers job as the app joins it: a line read off a screen, under the Windows region's
    // calling code, gives each number once in order, shown, copied and opened in WhatsApp.
    [Fact]
    public void ReadsTwoNumbersAndNoDateUnderTheRegion()
    {
        var words = "Rappel : 06 12 34 56 78 ou 01 42 68 53 00 , RDV le 13.10.2026".Split(' ')
            .Select((w, i) => new NumbersScan.Word(w, i * 60, 100, 50, 24)).ToList();
        var tile = NumbersScan.Tiles(1920, 1080, 2600)[0];
        var found = NumbersScan.InOrder(NumbersScan.Collect([(tile, [new NumbersScan.Line(words)])], PhoneRules.CallingCode("fr")));

        Assert.Equal(["33612345678", "33142685300"], found);
        Assert.Equal(["+33 612 345 678", "+33 142 685 300"], found.Select(PhoneRules.Pretty));
        Assert.Equal(["+33612345678", "+33142685300"], found.Select(PhoneRules.CopyText));
        Assert.Equal(["https://wa.me/33612345678", "https://wa.me/33142685300"], found.Select(PhoneRules.WhatsApp));
    }

    // A sentence's full stop ends a number: two numbers either side of it are not read as one run.
    [Fact]
    public void AFullStopEndsANumber() =>
        Assert.Equal(["9613123456", "96171700022"], PhoneRules.Find("Call 03 123 456. 71 700 022 after six.", "961"));
}
