using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanriVio.Core.Tweaks;
using LanriVio.Core.Licensing;
using LanriVio.Models;
using LanriVio.UI.Services;
using Wpf.Ui.Controls;

namespace LanriVio.UI.ViewModels
{
    /// <summary>
    /// Wraps a TweakDefinition with runtime applied-state.
    /// Reusable across Dashboard service switches and the Tweaks category view.
    /// </summary>
    public sealed class TweakItemViewModel : ObservableObject
    {
        private readonly TweakDefinition _def;
        private readonly SymbolRegular _icon;
        private bool _isApplied;
        private bool _isBusy;
        private readonly AsyncRelayCommand _toggle;

        public TweakDefinition Def => _def;

        public TweakItemViewModel(TweakDefinition def)
        {
            _def = def;
            // A missing or unknown icon name falls back to a question-mark symbol instead of
            // throwing.
            _icon = Enum.TryParse(def.Icon, out SymbolRegular symbol)
                ? symbol
                : SymbolRegular.QuestionCircle24;
            _toggle = new AsyncRelayCommand(ToggleAsync);
        }

        // ---------- Definition passthrough (read-only) ----------
        public string Title => Def.Title;
        public string Description => Def.Description;
        public bool IsAdvanced => Def.Level == TweakLevel.Advanced;
        public string LevelText => IsAdvanced ? Loc.Level_Advanced : Loc.Level_Standard;
        public bool RequiresRestart => Def.RequiresRestart;
        /// <summary>Part of the one‑click Smart Boost bundle (Dashboard highlights these).</summary>
        public bool InSmartBoost => Def.InSmartBoost;
        public SymbolRegular Icon => _icon;

        public bool IsApplied
        {
            get => _isApplied;
            private set { _isApplied = value; OnPropertyChanged(nameof(IsApplied)); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set => Set(ref _isBusy, value);
        }

        public AsyncRelayCommand ToggleCommand => _toggle;

        /// <summary>Read real state (off-thread — registry/service reads may block).</summary>
        public async Task RefreshAsync()
        {
            IsApplied = await Task.Run(() => TweakEngine.IsApplied(Def));
        }

        /// <summary>
        /// True when this tweak is locked for the current license. Tier is derived
        /// from Level/Category (see MinTier): Basic = free toolkit, Standard =
        /// performance core, Premium = network + Advanced.
        /// </summary>
        public bool RequiresFull => MinTier != LicenseTier.Basic;

        public string MinTierText => MinTier switch
        {
            LicenseTier.Premium => Loc.Tier_Premium,
            LicenseTier.Standard => Loc.Tier_Standard,
            _ => Loc.Tier_Free
        };

        /// <summary>Derived so we never had to migrate existing tweak definitions.</summary>
        public LicenseTier MinTier
        {
            get
            {
                // Advanced and network tweaks need Premium; anything outside the
                // Basic category needs Standard; the Basic category is free.
                if (Def.Level == TweakLevel.Advanced || Def.Category == TweakCategory.Network)
                    return LicenseTier.Premium;
                // Any non-network tweak outside the Basic category needs Standard, even when its
                // level is Standard.
                if (Def.Category != TweakCategory.Basic)
                    return LicenseTier.Standard;
                return LicenseTier.Basic;
            }
        }

        private async Task ToggleAsync()
        {
            // Captured before any await so the direction stays fixed even if a refresh changes
            // IsApplied mid-toggle.
            bool turningOn = !_isApplied;
            // License and safety gates run on the UI thread (they own the consent
            // dialog / restore-point creation). All registry/service work is then
            // dispatched off-thread so the UI stays responsive.
            if (turningOn && RequiresFull && !LicenseGate.Require(_def.Title, MinTier))
            {
                // IsApplied has not changed yet, so re-assigning it only raises PropertyChanged,
                // which pulls a toggle the user flipped back to the real state.
                IsApplied = _isApplied; // revert visual
                return;
            }
            // The safety gate runs for reverts as well as applies, and cancelling it keeps the
            // current state.
            if (!await SafetyGate.EnsureAsync())
            {
                IsApplied = _isApplied;
                return;
            }

            IsBusy = true;
            try
            {
                TweakResult result = await Task.Run(() => turningOn
                    ? TweakEngine.Apply(Def)
                    : TweakEngine.Revert(Def));
                // State is re-read rather than set to turningOn, because a partial apply or revert
                // can leave the tweak in either state.
                await RefreshAsync();

                if (!result.Success)
                    ToastService.Warning(turningOn ? Loc.TweakFailed : Loc.TweakRevertFailed,
                                         _def.Title + " — " + result.FirstError);
                else if (turningOn)
                    ToastService.Success(Loc.TweakApplied,
                                         _def.Title + (_def.RequiresRestart ? Loc.Suffix_RestartHint : Loc.Suffix_Applied));
                else
                    ToastService.Info(Loc.TweakReverted, _def.Title);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Smart Boost: apply every unapplied tweak in the given view-models (UI thread only for
        /// read; the actual registry/service work is dispatched off-thread just like ToggleAsync).
        /// Already-applied and Pro-locked tweaks are skipped.
        /// Returns counts and whether any applied tweak needs a restart.
        /// </summary>
        public static async Task<(int ok, int failed, bool needsRestart)> ApplyManyAsync(
            IEnumerable<TweakItemViewModel> items)
        {
            int ok = 0, failed = 0;
            bool needsRestart = false;
            foreach (TweakItemViewModel vm in items)
            {
                // Applied and licence-locked tweaks are skipped silently and count as neither ok
                // nor failed; unlike ToggleAsync, no consent dialog or safety gate runs here.
                if (vm.IsApplied || (vm.RequiresFull && !Core.LicenseService.Has(vm.MinTier))) continue;
                vm.IsBusy = true;
                // Tweaks run one at a time, so each finishes its registry/service work before the
                // next one starts.
                TweakResult result = await Task.Run(() => TweakEngine.Apply(vm.Def));
                await vm.RefreshAsync();
                // If Apply or RefreshAsync throws, this line is skipped and the item stays busy.
                vm.IsBusy = false;
                // needsRestart only gathers from tweaks that succeeded; a failed tweak never asks
                // for a restart.
                if (result.Success) { ok++; needsRestart |= vm.RequiresRestart; }
                else failed++;
            }
            return (ok, failed, needsRestart);
        }
    }
}
