using LanriVio.Core;
using LanriVio.Core.Analytics;
using LanriVio.Core.Backup;

namespace LanriVio.UI.Services;

/// <summary>
/// Barieră la <b>prima scriere pe sistem</b>.
/// Asigură un instantaneu de referință de bază + un punct de restaurare ÎNAINTE ca
/// aplicația să modifice Windows-ul.
/// </summary>
public static class SafetyGate
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static bool _passed;

    /// <summary>True dacă bariera a fost deja trecută.</summary>
    public static bool Passed => _passed;

    /// <summary>Returnează <b>true</b> când se poate scrie pe sistem; la prima trecere
    /// creează instantaneul de referință și punctul de restaurare.</summary>
    public static async Task<bool> EnsureAsync()
    {
        // This quick check skips the lock once passed; the check is repeated inside the lock for
        // callers that were waiting.
        if (_passed) return true;

        // Non-admin callers are refused before the lock, and _passed stays false, so a later admin
        // run still goes through all steps.
        if (!AppPaths.IsAdmin)
        {
            ToastService.Error(c.lj.frx(), c.lj.fry());
            return false;
        }

        // Only one caller at a time may prompt or create restore points; others wait and then see
        // _passed.
        await Gate.WaitAsync();
        try
        {
            if (_passed) return true;

            // 1) Activează protecția sistemului (dacă lipsește și utilizatorul o cere)
            if (!RestorePointManager.IsEnabled() && DialogService.Confirm(
                c.lj.frz(),
                c.lj.fsa(),
                c.lj.fsb(), c.lj.fsc()))
            {
                // A failure to enable is only a warning; creating the restore point below is still
                // attempted.
                using var busy = new BusyScope(c.lj.fsd(), c.lj.fse());
                var (ok, message) = await RestorePointManager.EnableAsync();
                if (!ok) ToastService.Warning(c.lj.fsf(), message);
            }

            // 2) Instantaneul de referință de bază (capturat O SINGURĂ DATĂ)
            if (!SnapshotService.HasBaseline)
            {
                using var busy = new BusyScope(c.lj.fsg(), c.lj.fsh());
                // The baseline is taken before the restore point and before any change, so it
                // records the untouched system.
                await SnapshotService.EnsureBaselineAsync();
            }

            // 3) Punct de restaurare
            using (var busy = new BusyScope(c.lj.fsi(), c.lj.fsj()))
            {
                var (ok, message) = await RestorePointManager.CreateAsync(c.lj.fsk());
                if (ok)
                {
                    // The gate is passed only on success or with the user's explicit consent; if
                    // they decline, the next call runs all steps again.
                    _passed = true;
                    ToastService.Success(c.lj.fsl(), c.lj.fsm());
                    return true;
                }

                var proceed = DialogService.Confirm(
                    c.lj.fsn(),
                    message + c.lj.fso(),
                    c.lj.fsp(), c.lj.fddx());

                if (proceed) _passed = true;
                return proceed;
            }
        }
        finally { Gate.Release(); }
    }
}
