using LanriVio.Core.Licensing;
using LanriVio.UI.ViewModels;

namespace LanriVio.UI.Services;

public static class LicenseGate
{
    public static bool Require(string feature, LicenseTier needed = LicenseTier.Premium)
    {
        // The tier alone is not enough; the activation limit for that tier must also hold.
        if (LicenseManager.TierMeets(needed) && ActivationGuard.IsWithinActivationLimit(needed))
            return true;

        var tierName = LicenseManager.GetTierDisplayName(needed);
        var ask = DialogService.Confirm(
            Translations.frp() + tierName,
            Translations.frq() + feature + Translations.frr() + tierName + (needed == LicenseTier.Basic ? Translations.frs() : Translations.frt()) + Translations.fru() + LicenseManager.PurchaseUrl,
            Translations.frv(), Translations.frw());

        // Even when the user agrees, it still returns false; the feature stays blocked until the
        // licence page changes the tier.
        if (ask)
            MainViewModel.Instance.Navigate("License");

        return false;
    }
}
