/*
 * Turns byte counts into short display text by scaling them down by powers of 1024.
 */
namespace LanriVio.Models;

/// <summary>
/// Shared formatting helpers.
/// </summary>
public static class Format {
    public static string Bytes(double bytes) {
        if (bytes < 0) bytes = 0;
        string[] units = [c.lj.dkm(), c.lj.dkn(), c.lj.dko(), c.lj.dkp(), c.lj.dkq()];
        int index = 0;
        // Stops at the last unit; for example, 3145728 is divided twice to 3, giving index 2.
        while (bytes >= 1024 && index < units.Length - 1) {
            bytes /= 1024;
            index++;
        }

        // Unscaled values use their own number format.
        return index == 0
            ? bytes.ToString(c.lj.dkt()) + c.lj.dks() + units[index]
            : bytes.ToString(c.lj.dkr()) + c.lj.dks() + units[index];
    }

    public static string Gb(double bytes) => (bytes / 1024 / 1024 / 1024).ToString(c.lj.dku());
}
