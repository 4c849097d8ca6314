using System.Runtime.InteropServices;

namespace LanriVio.Core.Gaming;

/// <summary>Resolución del temporizador del sistema. Se pide "por petición": alta
/// (1 ms) mientras se juega y liberada al soltar, así nada queda residente fuera de las partidas.</summary>
public static class TimerResolutionService
{
    private static readonly object Lock = new();
    /// <summary>
    /// Units of 100 ns: 1 ms is 10000, 0.5 ms is 5000.
    /// </summary>
    private static uint _requested;             // 100 ns que HEMOS pedido (0 = ninguna petición activa)
    private static bool _throttleDisabled;

    /// <summary>
    /// Read without the lock, so it may briefly lag a concurrent Set or Release.
    /// </summary>
    public static bool IsActive => _requested != 0;
    public static double RequestedMs => _requested / 10000.0;

    /// <summary>Consulta la resolución actual del sistema.</summary>
    public static (double MinMs, double MaxMs, double CurrentMs) Query()
    {
        try
        {
            NativeMethods.NtQueryTimerResolution(out var min, out var max, out var cur);
            return (min / 10000.0, max / 10000.0, cur / 10000.0);
        }
        catch { return (15.625, 0.5, 15.625); }
    }

    /// <summary>Pide una resolución en ms. Devuelve false si el sistema lo deniega.</summary>
    public static bool Set(double ms)
    {
        lock (Lock)
        {
            try
            {
                DisableThrottling();
                // E.g. 0.5 ms gives 5000 and 1.0 ms gives 10000.
                var want = (uint)Math.Round(ms * 10000.0);
                if (_requested == want) return true;
                // The previous request is dropped before the new one so only one stays active.
                if (_requested != 0) NativeMethods.NtSetTimerResolution(_requested, false, out _);   // suelta la anterior
                var st = NativeMethods.NtSetTimerResolution(want, true, out var actual);
                if (st != 0)
                {
                    Logger.Error($"El sistema rechazó la petición de resolución (NTSTATUS 0x{st:X}).");
                    // After a rejection no request is held, because the old one was already
                    // released.
                    _requested = 0;
                    return false;
                }
                _requested = want;
                Logger.Success($"Resolución del sistema: pedida {ms:0.00} ms, actual {actual / 10000.0:0.00} ms.");
                return true;
            }
            catch (Exception ex) { Logger.Error("Error al pedir la resolución del sistema.", ex); return false; }
        }
    }

    /// <summary>Suelta la petición y devuelve el sistema a su valor por defecto.</summary>
    public static void Release()
    {
        lock (Lock)
        {
            if (_requested == 0) return;
            try
            {
                NativeMethods.NtSetTimerResolution(_requested, false, out _);
                Logger.Info("Resolución del sistema liberada (vuelve al valor por defecto).");
            }
            catch (Exception ex) { Logger.Warn("No se pudo liberar la resolución del sistema.", ex); }
            // Cleared even when the native release throws, so a later Set starts afresh.
            _requested = 0;
        }
    }

    /// <summary>
    /// Called only from Set, already inside the lock.
    /// </summary>
    private static void DisableThrottling()
    {
        // Flag set before trying, so a failed attempt is not repeated.
        if (_throttleDisabled) return;
        _throttleDisabled = true;
        try
        {
            // Que el sistema no ignore la resolución que pedimos. Se aplica UNA vez, a nivel de proceso.
            var state = new NativeMethods.PROCESS_POWER_THROTTLING_STATE
            {
                Version = NativeMethods.PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = NativeMethods.PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION,
                StateMask = 0
            };
            NativeMethods.SetProcessInformation(NativeMethods.GetCurrentProcess(),
                NativeMethods.ProcessPowerThrottling, ref state, Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>());
        }
        catch { /* no es crítico */ }
    }

    /// <summary>Aplica el modo: 0 no tocar, 1 estándar (1 ms), 2 agresiva (0,5 ms).
    /// Con <paramref name="onlyInGame"/> la resolución se libera cuando no hay juego detectado.</summary>
    public static void ApplyMode(int mode, bool onlyInGame, bool gameRunning)
    {
        // Mode 0, or no game while onlyInGame is set, releases; any other mode except 2 asks for 1
        // ms.
        if (mode == 0 || (onlyInGame && !gameRunning)) { Release(); return; }
        Set(mode == 2 ? 0.5 : 1.0);
    }
}
