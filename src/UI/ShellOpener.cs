/*
 * Opens a path or link through the shell's default handler and reports any launch exception as an
 * error toast with its message.
 */
using System;
using System.Diagnostics;

namespace LanriVio.UI;

internal static class ShellOpener
{
    public static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LanriVio.UI.Services.ToastService.Error(c.lj.dgw(), ex.Message);
        }
    }
}
