/*
 * Manages Windows services through three sources: the service's Start value under HKLM, Service
 * Control Manager calls, and ServiceController status checks. Disable records the service through
 * BackupManager before changing anything, then sets Start=4 in the registry and through
 * ChangeServiceConfig and stops the service. Restore reverses this from the backed-up Start value
 * and running state, falling back to a given default. Stop and Start wait up to a timeout and log
 * failures rather than throw them.
 */
using System;
using Microsoft.Win32;
using LanriVio.Core.Backup;

namespace LanriVio.Core.Tweaks
{
    /// <summary>
    /// Windows hizmetlerini (Services) idare eden yardımcı sınıf.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// Exists and GetStart both read this HKLM path, so a service counts as present whenever
        /// its key exists.
        /// </summary>
        private static string Svc(string name) => @"SYSTEM\CurrentControlSet\Services\" + name;

        public static bool Exists(string name)
            => RegistryHelper.KeyExists("HKLM", Svc(name));

        public static int? GetStart(string name)
        {
            var r = RegistryHelper.Read("HKLM", Svc(name), "Start");
            // Only an int, which is how Read returns a DWORD, is reported; a missing value or any
            // other type gives null.
            return r.Exists && r.Value is int i ? i : null;
        }

        public static bool IsRunning(string name)
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(name);
                // StartPending counts as running. Any exception, such as for a service that is not
                // installed, gives false.
                return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running
                    || sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending;
            }
            catch { return false; }
        }

        /// <summary>
        /// Hizmetin başlangıç tipini SCM API'si (ChangeServiceConfig) ile değiştirir.
        /// </summary>
        public static bool ChangeStartType(string name, int start)
        {
            // Both handles start as zero so the finally block closes only those actually opened,
            // the service handle before the manager handle.
            IntPtr scm = IntPtr.Zero, svc = IntPtr.Zero;
            try
            {
                // SC_MANAGER_CONNECT
                scm = NativeMethods.OpenSCManager(null, null, 0x0001u);
                if (scm == IntPtr.Zero) return false;

                // SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG
                svc = NativeMethods.OpenService(scm, name, 0x0003u);
                if (svc == IntPtr.Zero) return false;

                // SERVICE_NO_CHANGE = uint.MaxValue
                return NativeMethods.ChangeServiceConfig(
                    svc,
                    uint.MaxValue,
                    (uint)start,
                    uint.MaxValue,
                    null, null, IntPtr.Zero, null, null, null, null);
            }
            catch (Exception ex)
            {
                Logger.Warn("ChangeServiceConfig failed: " + name, ex);
                return false;
            }
            finally
            {
                if (svc != IntPtr.Zero) NativeMethods.CloseServiceHandle(svc);
                if (scm != IntPtr.Zero) NativeMethods.CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Devre dışı bırakma: önce hizmetin durumu yedeklenir, Start=4 yazılır
        /// (registry ve SCM), çalışıyorsa durdurulur. Hizmet yoksa atlanır.
        /// </summary>
        public static void Disable(string name)
        {
            if (!Exists(name))
            {
                Logger.Info("Service not found: " + name + ", skipping");
                return;
            }

            // The backup is taken before Start is changed or the service stopped, so it holds the
            // original start type and whether the service was running.
            BackupManager.BackupService(name, IsRunning(name));

            // Hem registry yazımı hem de SCM ChangeServiceConfig.
            BackupManager.SetValue("HKLM", Svc(name), "Start", 4, RegistryValueKind.DWord);
            // The same start type is applied through the service manager as well as written to the
            // key.
            ChangeStartType(name, 4);
            // Stopping comes last, after the start type is already 4 (disabled).
            Stop(name);

            Logger.Info("Service disabled: " + name);
        }

        /// <summary>
        /// Geri açma: Önce backup'taki start değeri, yoksa verilen varsayılan.
        /// Backup'taki WasRunning == true ise (backup yoksa Start == 2 ise)
        /// servis başlatılır. Hizmet yoksa hiçbir şeye dokunulmaz.
        /// </summary>
        public static void Restore(string name, int defaultStart)
        {
            if (!Exists(name))
                return;

            // Yedekteki Start değeri geri yüklenemezse varsayılan değer yazılır.
            if (!BackupManager.RestoreValue("HKLM", Svc(name), "Start"))
            {
                // This fallback writes through RegistryHelper directly rather than through
                // BackupManager.
                RegistryHelper.Write("HKLM", Svc(name), "Start", defaultStart, RegistryValueKind.DWord);
            }

            // Geçerli başlangıç tipi okunur ve SCM'ye de uygulanır.
            int start = GetStart(name) ?? defaultStart;
            // The value read back, or defaultStart if it cannot be read, is passed to the SCM so
            // the registry and the service manager agree.
            ChangeStartType(name, start);
            var entry = BackupManager.TakeService(name);
            // With a backup entry, its WasRunning flag decides. Without one, the service starts
            // only when Start is 2 (automatic); for example, no entry and defaultStart 3 leave the
            // service stopped.
            if (entry?.WasRunning == true || (entry == null && start == 2))
                Start(name);

            Logger.Info($"Service restored: {name} (Start = {start})");
        }

        /// <summary>
        /// Servisi durdurur ve durmasını bekler.
        /// </summary>
        public static void Stop(string name, int timeoutSec = 15)
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(name);
                // A service that is stopped or already stopping returns at once without waiting,
                // and one reporting CanStop false is left as it is.
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped
                    || sc.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                    return;
                if (!sc.CanStop) return;
                sc.Stop();
                // WaitForStatus throws on timeout; the catch logs it, so callers such as Disable
                // carry on.
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,
                                 TimeSpan.FromSeconds(timeoutSec));
            }
            catch (Exception ex)
            {
                Logger.Warn("Stop service failed: " + name, ex);
            }
        }

        /// <summary>
        /// Servisi başlatır ve çalışır duruma gelmesini bekler.
        /// </summary>
        public static void Start(string name, int timeoutSec = 15)
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(name);
                // A service already running or starting returns without waiting. Otherwise a start
                // failure, or a timeout after timeoutSec seconds, is logged rather than thrown.
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running
                    || sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending)
                    return;
                sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,
                                 TimeSpan.FromSeconds(timeoutSec));
            }
            catch (Exception ex)
            {
                Logger.Warn("Start service failed: " + name, ex);
            }
        }
    }
}
