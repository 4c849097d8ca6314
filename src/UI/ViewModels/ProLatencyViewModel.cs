/*
 * Backs a page of low-latency system tweaks: MSI mode and port priority for each PCI device, CPU
 * core parking, VBS and Memory Integrity, and the game affinity mode. Navigating to the page runs
 * the device scan, then the parking and VBS status reads, which fill the bound collection and
 * status properties. Each change follows the same order: a license check for the restricted
 * direction, an optional confirmation, SafetyGate, then the blocking work on a thread-pool task,
 * then a toast. When a step refuses, notifications are raised again so that toggles which flipped
 * visually snap back. Registry-backed device changes set PendingRestart, which stays true once
 * set.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LanriVio.Core;
using LanriVio.Core.Licensing;
using LanriVio.Core.ProTweaks;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels
{
    public sealed class ProLatencyViewModel : ObservableObject, IPage
    {
        public const string AntiCheatWarning = "ATENȚIE – anti-cheat:\n• Valorant (Riot Vanguard) poate cere VBS / Memory Integrity active pe Windows 11.\n• FACEIT AC și alte anti-cheat de kernel pot refuza pornirea fără ele.\n\nDacă un joc nu mai pornește, reactivează-le aici sau folosește „Undo All”.";

        /// <summary>
        /// The collection is created once and is only cleared and refilled, so bindings to Devices
        /// keep the same instance across rescans.
        /// </summary>
        private readonly ObservableCollection<PciDevice> _devices = new ObservableCollection<PciDevice>();
        public ObservableCollection<PciDevice> Devices => _devices;

        public AsyncRelayCommand ScanCommand { get; }
        public AsyncRelayCommand ToggleMsiCommand { get; }
        public AsyncRelayCommand TogglePriorityCommand { get; }
        public AsyncRelayCommand ApplyRecommendedCommand { get; }
        public AsyncRelayCommand ToggleParkingCommand { get; }
        public AsyncRelayCommand ToggleHvciCommand { get; }
        public AsyncRelayCommand ToggleVbsCommand { get; }

        public string TopologyText => CpuTopology.Describe;
        public bool HasSmt => CpuTopology.HasSmt;

        public ProLatencyViewModel()
        {
            ScanCommand              = new AsyncRelayCommand(ScanAsync);
            // The command passes its parameter as an object. Anything that is not a PciDevice
            // becomes null, and the handler then returns immediately.
            ToggleMsiCommand         = new AsyncRelayCommand(async p => await ToggleMsiAsync(p as PciDevice));
            TogglePriorityCommand    = new AsyncRelayCommand(async p => await TogglePriorityAsync(p as PciDevice));
            ApplyRecommendedCommand  = new AsyncRelayCommand(ApplyRecommendedAsync);
            ToggleParkingCommand     = new AsyncRelayCommand(ToggleParkingAsync);
            ToggleHvciCommand        = new AsyncRelayCommand(ToggleHvciAsync);
            ToggleVbsCommand         = new AsyncRelayCommand(ToggleVbsAsync);
        }

        /// <summary>
        /// The three reads run one after another rather than in parallel, so the device list is
        /// filled before the parking and VBS reads start.
        /// </summary>
        public async Task OnNavigatedToAsync()
        {
            await ScanAsync();
            await RefreshParkingAsync();
            await RefreshVbsAsync();
        }

        private bool _pendingRestart;
        public bool PendingRestart
        {
            get => _pendingRestart;
            // This class only ever sets it to true and never clears it, so it means that at least
            // one registry change is waiting for a reboot.
            private set => Set(ref _pendingRestart, value);
        }

        private async Task ScanAsync()
        {
            // The scan runs on the thread pool; the bound collection is cleared and refilled only
            // after the await returns.
            var list = await Task.Run(MsiModeManager.Scan);
            Devices.Clear();
            foreach (var d in list) Devices.Add(d);
        }

        /// <summary>
        /// Used when a toggle is refused or fails, because the control in the view has already
        /// flipped while the model value stayed the same. Assigning -1 first makes the restore a
        /// real change that the view re-reads; for example, MsiValue goes 1 → -1 → 1.
        /// </summary>
        private void ForceRefresh(PciDevice d)
        {
            var msi = d.MsiValue;
            d.MsiValue = -1; d.MsiValue = msi;           // re-trigger notify
            var prio = d.Priority;
            d.Priority = -1; d.Priority = prio;
        }

        private async Task ToggleMsiAsync(PciDevice? d)
        {
            if (d == null) return;
            // The target state is the opposite of the model's current MsiOn, read before any gate
            // runs, even though the bound control may already show the new state.
            bool enable = !d.MsiOn;

            // Only enabling needs the Premium check; turning MSI off passes straight through.
            if (enable && !LicenseGate.Require("Activarea MSI Mode este disponibilă în planul Premium.", LicenseTier.Premium))
            { ForceRefresh(d); return; }   // undo visual toggle

            // A device outside the recommended list needs extra confirmation only when MSI is
            // being enabled.
            if (enable && !d.Recommended &&
                !DialogService.Confirm($"„{d.Name}” NU face parte din whitelist-ul recomandat",
                    "MSI mode pe device-uri critice (NIC, chipset) poate afecta conectivitatea sau stabilitatea. Continui doar dacă știi exact ce faci.",
                    "Continuă", "Anulează", danger: false))
            { ForceRefresh(d); return; }

            // Configurația MSI atinge registry-ul PnP → risc DPC watchdog → trece prin SafetyGate.
            if (!await SafetyGate.EnsureAsync())
            { ForceRefresh(d); return; }

            // Busy is set only after every gate passes, and it is cleared in finally, so it resets
            // even when SetMsi throws.
            d.Busy = true;
            try
            {
                await Task.Run(() => MsiModeManager.SetMsi(d, enable));
                PendingRestart = true;   // MSI / Line-Based e înregistry → reboot pentru a lua efect
                ToastService.Success(enable ? "MSI Mode activat" : "MSI Mode dezactivat", d.Name + " — efect după restart.");
            }
            catch (Exception ex)
            {
                Core.Logger.Error("MSI toggle failed: " + d.Name, ex);
                ToastService.Error("Eroare", ex.Message);
                ForceRefresh(d);
            }
            finally { d.Busy = false; }
        }

        private async Task TogglePriorityAsync(PciDevice? d)
        {
            if (d == null) return;
            bool hp = !d.HighPriority;
            // As with MSI, only switching to high priority needs Premium. Unlike MSI, there is no
            // extra confirmation for devices that are not recommended.
            if (hp && !LicenseGate.Require("Prioritatea portului PCIe (High) este disponibilă în planul Premium.", LicenseTier.Premium))
            { ForceRefresh(d); return; }   // undo visual toggle
            if (!await SafetyGate.EnsureAsync())     // atinge registry-ul PnP → DPC watchdog
            { ForceRefresh(d); return; }

            d.Busy = true;
            try
            {
                await Task.Run(() => MsiModeManager.SetHighPriority(d, hp));
                // DevicePriority e cheie de registry citită la enumerarea PnP → reboot
                PendingRestart = true;
                ToastService.Success(hp ? "Port High Priority" : "Port Normal", d.Name + " — efect după restart.");
            }
            catch (Exception ex)
            {
                Core.Logger.Error("Priority toggle failed: " + d.Name, ex);
                ToastService.Error("Eroare", ex.Message);
                ForceRefresh(d);
            }
            finally { d.Busy = false; }
        }

        private async Task ApplyRecommendedAsync()
        {
            if (!LicenseGate.Require("Aplicarea automată MSI + High Priority este disponibilă în planul Premium.", LicenseTier.Premium)) return;
            // A recommended device qualifies when either setting is still off. For example, a
            // device with MSI on and priority off is listed, and only SetHighPriority runs for it
            // below.
            var todo = Devices.Where(d => d.Recommended && (!d.MsiOn || !d.HighPriority)).ToList();
            if (todo.Count == 0) { ToastService.Info("Tot la zi", "Nu sunt device-uri recomandate de schimbat."); return; }
            if (!DialogService.Confirm("Aplică latency tune recomandat",
                    "Va modifica:\n\n" + string.Join("\n", todo.Select(d => "• " + d.Name)) +
                    "\n\nRequiredă restart pentru efect complet.",
                    "Aplică", "Anulează", danger: false)) return;

            // MSI + Priority → scriere registry PnP → DPC watchdog → trece prin SafetyGate.
            if (!await SafetyGate.EnsureAsync())
                return;

            // The counter is changed inside the Task.Run lambda by a sequential loop and read only
            // after that task is awaited.
            int failed = 0;
            await Task.Run(() =>
            {
                foreach (var d in todo)
                {
                    try
                    {
                        // If SetMsi throws, SetHighPriority is skipped for that device, and the
                        // device counts once as failed.
                        if (!d.MsiOn) MsiModeManager.SetMsi(d, true);
                        if (!d.HighPriority) MsiModeManager.SetHighPriority(d, true);
                    }
                    catch (Exception ex) { failed++; Core.Logger.Error("apply recommended failed: " + d.Name, ex); }
                }
            });
            // Example: three devices with one failure produce a warning reading 2 of 3. If all
            // three fail, an error is shown and PendingRestart is left unchanged.
            if (failed == todo.Count) { ToastService.Error("Eroare", "Niciun device nu a putut fi modificat."); return; }
            PendingRestart = true;
            if (failed > 0) ToastService.Warning("Latency tune parțial", $"{todo.Count - failed} din {todo.Count} device(s) optimizate — restul au eșuat, vezi jurnalul.");
            else ToastService.Success("Latency tune aplicat", $"{todo.Count} device(s) optimizate — efect complet după restart.");
        }

        private bool _parkingDisabled;
        /// <summary>
        /// The setter raises the change every time instead of using Set, so assigning the current
        /// value still notifies. The undo branches in ToggleParkingAsync rely on this to snap the
        /// toggle back.
        /// </summary>
        public bool ParkingDisabled { get => _parkingDisabled; private set { _parkingDisabled = value; OnPropertyChanged(nameof(ParkingDisabled)); } }

        private string _parkingText = "Status necunoscut";
        public string ParkingText { get => _parkingText; private set => Set(ref _parkingText, value); }

        private async Task RefreshParkingAsync()
        {
            var st = await CoreParkingManager.GetStatusAsync();
            // A null status shows the unavailable text and reports parking as not disabled.
            if (st == null) { ParkingText = "Indisponibil"; ParkingDisabled = false; return; }
            ParkingDisabled = st.ParkingDisabled;
            ParkingText = $"Schemă {st.SchemeName}: AC {st.Ac}% / DC {st.Dc}% nuclee minime active";
        }

        private async Task ToggleParkingAsync()
        {
            // Only disabling parking needs a license; restoring it does not.
            bool disable = !ParkingDisabled;
            if (disable && !LicenseGate.Require("Dezactivarea Core Parking este disponibilă în planul Premium.", LicenseTier.Premium))
            {
                ParkingDisabled = !disable;          // undo visual
                return;
            }
            // Schimbare Power Scheme → trece prin SafetyGate înainte de flip
            if (!await SafetyGate.EnsureAsync())
            {
                ParkingDisabled = !disable;          // undo visual
                return;
            }
            (bool Ok, string Detail) r;
            // The busy scope covers only the manager call and is disposed before any toast is
            // shown.
            using (new BusyScope(disable ? "Dezactivare Core Parking…" : "Restaurare CPU…", "Poate dura câteva secunde…"))
            {
                r = disable ? await CoreParkingManager.DisableParkingAsync()
                            : await CoreParkingManager.RestoreParkingAsync();
            }
            if (r.Ok)
                ToastService.Success(disable ? "CPU optimizat" : "Restaurare completă", r.Detail);
            else
                ToastService.Error("Eroare", r.Detail);
            // Status is read again after both success and failure, so ParkingDisabled reflects the
            // actual scheme rather than the requested one.
            await RefreshParkingAsync();
        }

        // ── VBS / Memory Integrity ───────────────────────────────────────────
        private VbsStatus? _vbs;
        /// <summary>
        /// Every flag reads false, and both status texts show the unknown text, until the first
        /// RefreshVbsAsync completes.
        /// </summary>
        public bool HvciOn          => _vbs?.HvciConfigured ?? false;
        public bool VbsOn           => _vbs?.VbsConfigured  ?? false;
        public bool VbsLocked       => _vbs?.Locked          ?? false;
        public bool CredentialGuard => _vbs?.CredentialGuard  ?? false;
        public bool VbsRestartPending => _vbs?.RestartPending ?? false;

        public string HvciStatusText
            => _vbs == null ? "Status necunoscut"
               : $"Status: {(_vbs.HvciConfigured ? "ON" : "OFF")} (config)  –  {(_vbs.HvciRunning ? "rulează" : "NU rulează")}";

        public string VbsStatusText
            => _vbs == null ? "Status necunoscut"
               : $"Status: {(_vbs.VbsConfigured ? "ON" : "OFF")} (config)  –  {(_vbs.VbsRunning ? "rulează" : "NU rulează")}";

        private async Task RefreshVbsAsync()
        {
            _vbs = await Task.Run(VbsManager.GetStatus);
            // _vbs is replaced as a whole on each read, so every property derived from it is
            // raised together.
            OnPropertiesChanged(nameof(HvciOn), nameof(VbsOn), nameof(VbsLocked),
                                nameof(CredentialGuard), nameof(VbsRestartPending),
                                nameof(HvciStatusText), nameof(VbsStatusText));
        }

        private async Task ToggleHvciAsync()
        {
            // Here the license check applies when enable is false, because switching HVCI off is
            // the restricted direction.
            bool enable = !HvciOn;   // OFF = latency mai bună
            if (!enable && !LicenseGate.Require("Dezactivarea Memory Integrity (HVCI) este disponibilă în planul Premium.", LicenseTier.Premium))
            {
                // Reading status again on a refusal raises the notifications, which resets the
                // bound toggle to the configured value.
                await RefreshVbsAsync();
                return;
            }
            bool confirmed = enable
                ? DialogService.Confirm(
                    "Reactivare HVCI / Memory Integrity",
                    "Reactivarea Memory Integrity poate relua funcții de securitate Windows și poate afecta FPS/latency. Continui?",
                    "Activează", "Anulează", danger: false)
                : DialogService.Confirm(
                    "Dezactivare HVCI / Memory Integrity",
                    "Dezactivarea Memory Integrity reduce protecția kernel-ului Windows, iar unele anti-cheat pot refuza pornirea. Continui?",
                    "Dezactivează", "Anulează", danger: true);
            // SafetyGate runs only after the user confirms, so cancelling the dialog never reaches
            // it.
            if (!confirmed || !await SafetyGate.EnsureAsync())
            {
                await RefreshVbsAsync();
                return;
            }
            await Task.Run(() => VbsManager.SetHvci(enable));
            // The refreshed configured flag drives the toggle after the write, instead of the
            // state the user clicked.
            await RefreshVbsAsync();
            ToastService.Success(enable ? "Memory Integrity reactivat" : "Memory Integrity dezactivat",
                                 "Restart necesar pentru efect.");
        }

        private async Task ToggleVbsAsync()
        {
            bool enable = !VbsOn;
            if (!enable && !LicenseGate.Require("Dezactivarea VBS este disponibilă în planul Premium.", LicenseTier.Premium))
            {
                await RefreshVbsAsync();
                return;
            }
            bool confirmed = enable
                ? DialogService.Confirm(
                    "Reactivare VBS",
                    "VBS include HVCI/Memory Integrity și, pe unele sisteme, Credential Guard. Reactivarea poate reduce performanța la jocul competitiv.",
                    "Activează", "Anulează", danger: false)
                : DialogService.Confirm(
                    "Dezactivare VBS",
                    "Dezactivarea VBS oprește și Memory Integrity." +
                    (CredentialGuard ? " Credential Guard este activ și va fi afectat." : "") +
                    "\n\nUnele anti-cheat pot refuza pornirea. Continui?",
                    "Dezactivează", "Anulează", danger: true);
            if (!confirmed || !await SafetyGate.EnsureAsync())
            {
                await RefreshVbsAsync();
                return;
            }
            await Task.Run(() => VbsManager.SetVbs(enable));
            await RefreshVbsAsync();
            ToastService.Success(enable ? "VBS reactivat" : "VBS dezactivat",
                                 "Restart necesar pentru efect.");
        }

        /// <summary>
        /// Both properties read the same stored mode, 0 or 1, so at most one is true. Assigning
        /// false does nothing, so only the selected option changes the mode.
        /// </summary>
        public bool AffinityAll      { get => SettingsManager.Current.GameAffinityMode == 0; set { if (value) SetAffinity(0); } }
        public bool AffinityPhysical { get => SettingsManager.Current.GameAffinityMode == 1; set { if (value) SetAffinity(1); } }

        public MainViewModel Main => MainViewModel.Instance;

        /// <summary>
        /// Mode 1 needs Basic or a higher tier, while mode 0 is always allowed. The mode is stored
        /// and saved before the notification, so the getters already return the new value when the
        /// view re-reads them.
        /// </summary>
        private void SetAffinity(int mode)
        {
            // Hard/Physical = smart isolation, doar Basic/Premium.
            if (mode == 1 && !LicenseGate.Require("Hard Affinity + Real Physical Core Isolation sunt disponibile în planul Basic sau Premium.", LicenseTier.Basic))
            {
                // On refusal nothing is stored, and both properties are raised so the view falls
                // back to the saved mode.
                OnPropertiesChanged(nameof(AffinityAll), nameof(AffinityPhysical));
                return;
            }

            SettingsManager.Current.GameAffinityMode = mode;
            SettingsManager.Save();
            OnPropertiesChanged(nameof(AffinityAll), nameof(AffinityPhysical));
            Logger.Info("Game affinity mode → " + (mode == 1 ? "Smart Physical Isolation" : "Soft / dynamic"));
        }
    }
}
