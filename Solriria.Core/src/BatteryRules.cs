namespace Solriria.Core;

/// <summary>
/// Reads the machine's power status into what the island shows of the battery.
/// </summary>
public static class BatteryRules
{
    /// <summary>
    /// The battery's percentage, or null when there is no battery or it cannot be told;
    /// and whether it is charging: the charging bit is set, or the machine is on power
    /// and below full.
    /// </summary>
    /// <param name="ac">0 battery, 1 power, 255 unknown.</param>
    /// <param name="flag">
    /// Bit 128 no battery, 255 could not tell, bit 8 charging.
    /// </param>
    /// <param name="percent">0..100, 255 unknown.</param>
    public static (int? Percent, bool Charging) Read(byte ac, byte flag, byte percent)
        => (flag & 128) != 0 || flag == 255 || percent > 100
            ? (null, false)
            : (percent, (flag & 8) != 0 || (ac == 1 && percent < 100));
}
