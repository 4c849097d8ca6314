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
            c.lj.frp() + tierName,
            c.lj.frq() + feature + c.lj.frr() + tierName + (needed == LicenseTier.Basic ? c.lj.frs() : c.lj.frt()) + c.lj.fru() + LicenseManager.PurchaseUrl,
            c.lj.frv(), c.lj.frw());

        // Even when the user agrees, it still returns false; the feature stays blocked until the
        // licence page changes the tier.
        if (ask)
            MainViewModel.Instance.Navigate("License");

        return false;
    }
}
