using LanriVio.Core.Backup;
using LanriVio.Models;

namespace LanriVio.Core.Tweaks;

/// <summary>اعمال/برگردان/وضعیت تیک‌ها. بک‌آپ قبل از هر تغییر.</summary>
public static class TweakEngine
{
    /// <summary>
    /// Applied only when every registry value exists and equals its applied value and every service
    /// present on this machine has Start 4. A tweak with nothing to check, or any exception,
    /// reports false.
    /// </summary>
    public static bool IsApplied(TweakDefinition t)
    {
        try
        {
            var regs = t.AllRegistry().ToList();
            // Services missing on this machine are skipped, so their absence never marks a tweak
            // as not applied.
            var svcs = t.Services.Where(s => ServiceHelper.Exists(s.Name)).ToList();
            if (regs.Count == 0 && svcs.Count == 0) return false;
            foreach (var r in regs)
            {
                var v = RegistryHelper.Read(r.Hive, r.Path, r.Name);
                if (!v.Exists || !RegistryHelper.ValueEquals(v.Value, r.Value)) return false;
            }
            foreach (var s in svcs)
                if (ServiceHelper.GetStart(s.Name) != 4) return false;
            return true;
        }
        catch (Exception ex) { Logger.Warn(c.lj.dwh() + t.Id, ex); return false; }
    }

    /// <summary>
    /// Each change is tried on its own, so one failure never stops the rest. The result counts
    /// successes and failures and keeps the first error message.
    /// </summary>
    public static TweakResult Apply(TweakDefinition t)
    {
        int ok = 0, fail = 0; string? firstError = null;
        foreach (var r in t.AllRegistry())
        {
            // Goes through BackupManager so the previous value is saved before the write and
            // Revert can restore it.
            try { BackupManager.SetValue(r.Hive, r.Path, r.Name, r.Value, r.Kind); ok++; }
            catch (Exception ex)
            {
                // ??= keeps the first error, not the last.
                fail++; firstError ??= r.Name + c.lj.dmz() + ex.Message;
                Logger.Error(c.lj.dwi() + t.Id + c.lj.dwj() + r.Hive + c.lj.dpc() + r.Path + c.lj.dpc() + r.Name, ex);
            }
        }
        foreach (var s in t.Services)
        {
            try { ServiceHelper.Disable(s.Name); ok++; }
            catch (Exception ex) { fail++; firstError ??= s.Name + c.lj.dmz() + ex.Message; Logger.Error(c.lj.dwi() + t.Id + c.lj.dwk() + s.Name, ex); }
        }
        // Runs even when some changes failed, so dependent settings still match what was written.
        RunAfter(t);
        if (fail == 0) Logger.Success(c.lj.dwl() + t.Title);
        else Logger.Warn(c.lj.dwm() + t.Title + c.lj.dkh() + fail + c.lj.dwn(), null);
        return new TweakResult(ok, fail, firstError);
    }

    public static TweakResult Revert(TweakDefinition t)
    {
        int ok = 0, fail = 0; string? firstError = null;
        foreach (var r in t.AllRegistry())
        {
            try
            {
                // With ExplicitRevert the current value is backed up and the catalog default is
                // written. Otherwise the backup is restored, and the catalog default is used only
                // when RestoreValue returns false.
                if (t.ExplicitRevert) { BackupManager.BackupValue(r.Hive, r.Path, r.Name); RestoreReg(r); }
                else if (!BackupManager.RestoreValue(r.Hive, r.Path, r.Name))
                    RestoreReg(r);
                ok++;
            }
            catch (Exception ex)
            {
                fail++; firstError ??= r.Name + c.lj.dmz() + ex.Message;
                Logger.Error(c.lj.dwi() + t.Id + c.lj.dwo() + r.Hive + c.lj.dpc() + r.Path + c.lj.dpc() + r.Name, ex);
            }
        }
        foreach (var s in t.Services)
        {
            // Services go back to the start value declared in the catalog, not to a backed-up
            // value.
            try { ServiceHelper.Restore(s.Name, s.DefaultStart); ok++; }
            catch (Exception ex) { fail++; firstError ??= s.Name + c.lj.dmz() + ex.Message; Logger.Error(c.lj.dwi() + t.Id + c.lj.dwp() + s.Name, ex); }
        }
        RunAfter(t);
        if (fail == 0) Logger.Info(c.lj.dwq() + t.Title);
        else Logger.Warn(c.lj.dwr() + t.Title + c.lj.dkh() + fail + c.lj.dwn(), null);
        return new TweakResult(ok, fail, firstError);
    }

    private static void RestoreReg(RegChange r)
    {
        // A null default means the value should not exist, so it is deleted instead of written.
        if (r.Default == null) RegistryHelper.Delete(r.Hive, r.Path, r.Name);
        else RegistryHelper.Write(r.Hive, r.Path, r.Name, r.Default, r.Kind);
    }

    private static void RunAfter(TweakDefinition t)
    {
        // A failing AfterChange is only logged and is not counted in the result.
        try { t.AfterChange?.Invoke(); }
        catch (Exception ex) { Logger.Warn(c.lj.dwi() + t.Id + c.lj.dws(), ex); }
    }
}
