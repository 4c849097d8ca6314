/*
 * Suspends running processes matched by executable name, skipping a fixed protected set, the
 * game's PID and the current process, and records each suspended PID with its start time in a
 * shared locked list. After each suspend or resume batch the list is saved as JSON, or the file is
 * deleted when the list is empty. ResumeAll resumes and clears the whole list, while
 * ResumeOrphansFromFile resumes the entries left in the file by a session that ended without
 * resuming them. Resume refuses a PID whose current start time differs from the recorded one, so a
 * reused PID is not resumed.
 */
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace LanriVio.Core.Gaming;

/// <summary>Pausa procesos secundarios durante el juego y los reanuda al soltar.</summary>
public static class ProcessSuspender
{
    /// <summary>
    /// Guards List; every read or change of the list goes through this lock.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Processes suspended here and not yet resumed, kept to one entry per PID by the check in
    /// SuspendByNames.
    /// </summary>
    private static readonly List<Suspended> List = new();

    /// <summary>
    /// Compared case-insensitively against normalized keys; a listed name is never suspended even
    /// when passed in.
    /// </summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "registry", "idle", "csrss", "wininit", "services", "lsass", "svchost",
        "fontdrvhost", "dwm", "explorer", "taskhostw", "sihost", "audiodg", "searchindexer",
        "textinputhost", "applicationframehost", "ctfmon", "conhost", "dllhost", "runtimebroker",
        "rdpsock", "rdpeds", "spoolsv",
        "wallpaperengine", "taskmgr",
        "shellhost", "startmenuexperiencehost", "searchhost", "lockapp", "searchapp", "hotspotagent",
        "cdpsvc", "ntoskrnl",
        "nvcontainer", "nvdisplay.container", "gamefilter.x64",
        "wallpaperservice32", "wallpaperservice64", "amdrun", "amfriensvc", "aspnet_state",
        "vboxtray", "vboxservice", "sxm64", "easyeffects", "easyeffectsservice", "sharex",
        "wpfui.examples", "lanrivio", "registrator", "wmi",
        "xboxstat", "stresscli", "drvmon", "netblock_winforms"
    };

    public static int Count { get { lock (Lock) return List.Count; } }

    /// <summary>
    /// Trims, drops the folder and extension, and lowercases, e.g. " C:\Apps\Foo.EXE " becomes
    /// "foo", the bare name GetProcessesByName takes.
    /// </summary>
    private static string Key(string p) => Path.GetFileNameWithoutExtension(p.Trim()).ToLowerInvariant();

    public static int SuspendByNames(IEnumerable<string> exeNames, int gamePid)
    {
        LanriVio.Core.Stats.SessionTracker.MarkAction(LanriVio.Core.Stats.ActionKeys.Closed);
        var count = 0;
        var self = Environment.ProcessId;
        // Entries that reduce to an empty key are dropped, and "foo" and "FOO.exe" collapse to one
        // lookup.
        foreach (var key in exeNames.Select(Key).Where(k => k.Length > 0).Distinct())
        {
            if (Protected.Contains(key)) continue;              // nunca tocar nada esencial
            Process[] matches;
            // A failed lookup skips only this name, not the rest.
            try { matches = Process.GetProcessesByName(key); } catch { continue; }
            foreach (var p in matches)
            {
                using (p)
                {
                    if (p.Id == gamePid || p.Id == self) continue;   // nunca tocamos el juego ni a nosotros
                    // The lock is released before suspending, so this check and the later Add are
                    // separate locked steps.
                    lock (Lock) { if (List.Any(s => s.Pid == p.Id)) continue; }   // sin duplicar
                    long start = 0;
                    // Start time stays 0 when it can't be read; Resume then skips its PID-reuse
                    // check.
                    try { start = p.StartTime.ToFileTimeUtc(); } catch { }
                    var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_SUSPEND_RESUME, false, p.Id);
                    if (h == IntPtr.Zero) continue;
                    try
                    {
                        // NtSuspendProcess returns an NTSTATUS; only 0 counts as success and is
                        // recorded.
                        if (NativeMethods.NtSuspendProcess(h) == 0)
                        {
                            lock (Lock) List.Add(new Suspended(p.Id, key, start));
                            count++;
                        }
                    }
                    finally { NativeMethods.CloseHandle(h); }
                }
            }
        }
        // Runs even when nothing was suspended, so an empty list deletes any leftover file.
        Persist();
        if (count > 0) Logger.Info($"{count} procesos secundarios pausados.");
        return count;
    }

    public static int ResumeAll()
    {
        List<Suspended> copia;
        // Snapshot and clear under the lock so the native calls run outside it; entries that fail
        // to resume are dropped, not retried.
        lock (Lock) { copia = List.ToList(); List.Clear(); }
        var n = 0;
        foreach (var s in copia)
            if (Resume(s)) n++;
        Persist();
        if (copia.Count > 0) Logger.Info($"{n} procesos reanudados.");
        return n;
    }

    /// <summary>
    /// False when the process is gone, its start time differs, the handle can't be opened, the
    /// resume status is nonzero, or anything throws.
    /// </summary>
    private static bool Resume(Suspended s)
    {
        try
        {
            using var p = Process.GetProcessById(s.Pid);
            if (s.StartFt != 0)
            {
                long now = 0;
                try { now = p.StartTime.ToFileTimeUtc(); } catch { }
                // An unreadable current start time (0) passes the check and the process is
                // resumed.
                if (now != 0 && now != s.StartFt) return false;     // el PID se reusó: no es el nuestro
            }
            var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_SUSPEND_RESUME, false, s.Pid);
            if (h == IntPtr.Zero) return false;
            try { return NativeMethods.NtResumeProcess(h) == 0; }
            finally { NativeMethods.CloseHandle(h); }
        }
        catch { return false; }
    }

    private static void Persist()
    {
        try
        {
            List<Suspended> copia;
            lock (Lock) copia = List.ToList();
            // Deleting instead of writing an empty array means a later start finds no file to
            // recover.
            if (copia.Count == 0) { if (File.Exists(AppPaths.SuspendedFile)) File.Delete(AppPaths.SuspendedFile); return; }
            File.WriteAllText(AppPaths.SuspendedFile, JsonConvert.SerializeObject(copia));
        }
        catch (Exception ex) { Logger.Warn("No se pudo persistir la lista de procesos pausados.", ex); }
    }

    /// <summary>Si quedaron procesos pausados de una sesión anterior (se cerró a lo bruto), los reanuda.</summary>
    public static void ResumeOrphansFromFile()
    {
        try
        {
            if (!File.Exists(AppPaths.SuspendedFile)) return;
            // A file containing JSON null yields an empty list.
            var items = JsonConvert.DeserializeObject<List<Suspended>>(File.ReadAllText(AppPaths.SuspendedFile)) ?? new();
            LanriVio.Core.Stats.SessionTracker.MarkAction(LanriVio.Core.Stats.ActionKeys.Closed);
            // Resume runs once per item; the file is deleted afterwards whatever the count, but a
            // read or parse error leaves it in place.
            var n = items.Count(Resume);
            File.Delete(AppPaths.SuspendedFile);
            if (items.Count > 0) Logger.Warn($"Recuperados {items.Count} procesos pausados de la sesión anterior ({n} reanudados).");
        }
        catch (Exception ex) { Logger.Warn("No se pudo leer la lista de procesos pausados.", ex); }
    }

    /// <summary>
    /// StartFt is the process start time as UTC FILETIME, or 0 when unknown.
    /// </summary>
    private sealed record Suspended(int Pid, string Name, long StartFt);
}
