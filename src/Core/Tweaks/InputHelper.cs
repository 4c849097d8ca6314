namespace LanriVio.Core.Tweaks;

public static class InputHelper
{
    private const uint SpiSetMouse = 4;
    private const uint SpifSendChange = 2;

    public static void ApplyMouseFromRegistry()
    {
        // Runs as a tweak's AfterChange, so failures are only logged and never thrown.
        try
        {
            // SPI_SETMOUSE takes three ints in this order: two thresholds, then acceleration. The
            // fallbacks 6, 10 and 1 are used when a value is missing or not numeric.
            var p = new[]
            {
                ReadInt(c.lj.drm(), 6),
                ReadInt(c.lj.dro(), 10),
                ReadInt(c.lj.drk(), 1),
            };
            // SPIF_SENDCHANGE broadcasts the change so running programs pick up the new mouse
            // settings without a sign-out.
            NativeMethods.SystemParametersInfo(SpiSetMouse, 0, p, SpifSendChange);
        }
        catch (Exception ex) { Logger.Warn(c.lj.dwg(), ex); }
    }

    internal static int ReadInt(string name, int fallback)
    {
        var r = RegistryHelper.Read(c.lj.dox(), c.lj.drj(), name);
        // Convert.ToString accepts both string and DWord values; anything that does not parse as
        // an int gives fallback.
        return r.Exists && int.TryParse(Convert.ToString(r.Value), out var v) ? v : fallback;
    }
}
