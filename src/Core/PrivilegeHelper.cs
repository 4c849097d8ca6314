using System.Runtime.InteropServices;

namespace LanriVio.Core;

/// <summary>Turns on a privilege that the process token holds but keeps disabled.</summary>
public static class PrivilegeHelper
{
    private const uint TokenAdjustPrivileges = 0x20, TokenQuery = 0x8, SePrivilegeEnabled = 0x2;

    /// <summary>
    /// True only when the privilege is enabled afterwards: AdjustTokenPrivileges also succeeds for
    /// a token without it, reporting ERROR_NOT_ALL_ASSIGNED, which gives false here.
    /// </summary>
    public static bool Enable(string privilege)
    {
        try
        {
            if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token)) return false;
            try
            {
                if (!NativeMethods.LookupPrivilegeValue(null, privilege, out long luid)) return false;
                var tp = new NativeMethods.TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
                return NativeMethods.AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                       && Marshal.GetLastPInvokeError() == 0;
            }
            finally { NativeMethods.CloseHandle(token); }
        }
        catch (Exception ex) { Logger.Warn("Privilege not enabled: " + privilege, ex); return false; }
    }
}
