using LanriVio.Core;
using LanriVio.Core.Licensing;
using LanriVio.UI.ViewModels;

namespace LanriVio.UI.Services;

public static class LicenseGate
{
    public static bool Require(string feature, LicenseTier needed = LicenseTier.Premium)
    {
        // The server keeps the activation limit: a tier is held only for a licence it confirmed.
        if (LicenseService.Has(needed))
            return true;

        var tierName = LicenseService.TierText(needed);
        var ask = DialogService.Confirm(
            c.lj.frp() + tierName,
            c.lj.frq() + feature + c.lj.frr() + tierName + (needed == LicenseTier.Basic ? c.lj.frs() : c.lj.frt()) + c.lj.fru() + LicenseService.PurchaseUrl,
            c.lj.frv(), c.lj.frw());

        // Even when the user agrees, it still returns false; the feature stays blocked until the
        // licence page changes the tier.
        if (ask)
            MainViewModel.Instance.Navigate("License");

        return false;
    }
}
