/*
 * Locates winget, defines a fixed catalog of winget packages, marks which catalog entries winget
 * reports as installed, and silently installs one entry at a time. RefreshInstalledAsync and
 * InstallAsync both read WingetPath first and return early when it is null, so neither starts a
 * process without winget. Processes run through ProcessRunner.RunAsync with a millisecond timeout,
 * and outcomes are reported through Logger. Catalog builds a new list on every call, so Installed
 * flags written by RefreshInstalledAsync exist only on the list the caller passed in.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace LanriVio.Core.Tools;

/// <summary>
/// Instalação de programas por winget.
/// </summary>
public static class AppInstaller
{
    /// <summary>
    /// Null when winget.exe (the App Installer alias under Microsoft\WindowsApps in the local
    /// application data folder) is not found; callers treat null as "winget not available" and return early.
    /// </summary>
    public static string? WingetPath
    {
        get
        {
            // The path is rebuilt and checked with File.Exists on every read, so winget installed
            // while the app runs is picked up on the next call.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>
    /// Each Id is used as-is with winget install --id and -e, and is matched case-insensitively
    /// against export output, so it must equal the winget package identifier.
    /// </summary>
    public static List<CatalogApp> Catalog() =>
    [
        new CatalogApp { Id = "Gy9hqo6Oa",   Name = "O&O ShutUp10++",     Category = "essencial",    Description = "Liga dezenas de opções de privacidade do Windows que o padrão desliga por default — telemetria, sugestões, anúncios do sistema"},
        new CatalogApp { Id = "Logi.OptionsPlus", Name = "Logi Options+",        Category = "essencial",    Description = "Drivers/configurador de mouse e teclado Logitech"},
        new CatalogApp { Id = "7zip.7zip",     Name = "7-Zip",             Category = "essencial",    Description = "Compactador open-source"},
        new CatalogApp { Id = "WinRAR.WinRAR", Name = "WinRAR",            Category = "essencial",    Description = "Compactador RAR/ZIP"},
        new CatalogApp { Id = "Telegram.TelegramDesktop", Name = "Telegram", Category = "comunicacao", Description = "Telegram Desktop"},
        new CatalogApp { Id = "Discord.Discord",Name = "Discord",          Category = "comunicacao", Description = "Discord desktop (Store desativada neste perfil)"},
        new CatalogApp { Id = "Nvidia.GeForceExperience", Name = "NVIDIA GeForce Experience", Category = "driver", Description = "Drivers + configurador NVIDIA (substitui a Store do jeito padrão)"},
        new CatalogApp { Id = "Ookla.Speedtest.CLI", Name = "Speedtest",        Category = "internet",     Description = "Speedtest CLI oficial Ookla"},
        new CatalogApp { Id = "Telerik.Fiddler.Classic", Name = "Telerik Fiddler Classic", Category = "internet", Description = "Inspecionador de pacotes/HTTPS"},
        new CatalogApp { Id = "Famatech.AdvancedIPScanner", Name = "Advanced IP Scanner", Category = "internet", Description = "Scanner de rede local"},
        new CatalogApp { Id = "Microsoft.DirectX", Name = "DirectX (end-user)",  Category = "jogos & driver", Description = "Runtime DirectX para jogos"},
        new CatalogApp { Id = "Microsoft.VCRedist.2015+.x64", Name = "Microsoft Visual C++ Redist",  Category = "jogos & driver", Description = "Runtime C++ 2015+ x64"},
        new CatalogApp { Id = "Microsoft.DotNet.DesktopRuntime.8", Name = ".NET Desktop Runtime 8 (x64)", Category = "jogos & driver", Description = "Runtime .NET 8"},
        new CatalogApp { Id = "AMD.RyzenMasterSDK", Name = "AMD Ryzen Master", Category = "driver & voltagem", Description = "Controle de tensão/overclock oficial AMD Ryzen"},
        new CatalogApp { Id = "AMD.RyzenAdrenalin", Name = "AMD Ryzen Adrenalin (armazenamento)", Category = "driver & voltagem", Description = "Central de opções do pacote Adrenalin — ajuste fino da placa de vídeo AMD"},
        new CatalogApp { Id = "Xenon.XSplit.Broadcaster", Name = "XSplit (streaming/gravacao)", Category = "stream", Description = "Gravacao/live capture neste vídeo"},
        new CatalogApp { Id = "OBSProject.OBSStudio", Name = "OBS Studio", Category = "stream", Description = "Alternativa gratuita/open-source"},
        new CatalogApp { Id = "Streamlabs.Streamlabs.OBS", Name = "Streamlabs", Category = "stream", Description = "Live neste streaming"}
    ];

    /// <summary>Marca no catálogo o que já está instalado (winget export).</summary>
    public static async Task<bool> RefreshInstalledAsync(IList<CatalogApp> apps)
    {
        var winget = WingetPath;
        if (winget is null) return false;
        // The export goes to a fixed file name in the temp folder, and the finally block deletes
        // it whether or not parsing succeeds.
        var tempFile = Path.Combine(Path.GetTempPath(), "apexopt_wingetlist.json");
        try
        {
            // Exports only the winget source, with a 120_000 ms (two minute) timeout.
            var r = await ProcessRunner.RunAsync(winget, "export -s winget -o \"" + tempFile + "\" --accept-source-agreements --disable-interactivity", 120_000);
            // With no export file, the flags on apps are left untouched and the result is whatever
            // the process reported.
            if (!File.Exists(tempFile)) return r.Ok;
            var json = JObject.Parse(await File.ReadAllTextAsync(tempFile));
            // Gathers PackageIdentifier from every Sources[].Packages[] entry. A missing Packages
            // array counts as empty, a missing identifier becomes "", and a missing Sources gives
            // an empty set, so every app is marked not installed. Because matching ignores case,
            // "7ZIP.7ZIP" in the export still matches 7zip.7zip.
            var installedIds = (json["Sources"]
                ?.SelectMany(s => s["Packages"] ?? new JArray())
                .Select(p => p["PackageIdentifier"]?.ToString() ?? "")
                .ToHashSet(StringComparer.OrdinalIgnoreCase)) ?? [];

            // Every app is overwritten, so entries absent from the export are reset to false.
            foreach (var app in apps)
                app.Installed = installedIds.Contains(app.Id);
            return true;
        }
        catch (Exception ex)
        {
            // Read or JSON parse failures are logged and reported as false.
            Logger.Warn("Falha ao consultar apps instalados pelo winget", ex);
            return false;
        }
        finally
        {
            // Delete errors are swallowed so cleanup never replaces the method's result.
            try { File.Delete(tempFile); } catch { /* best-effort */ }
        }
    }

    public static async Task<(bool ok, string message)> InstallAsync(CatalogApp app)
    {
        var winget = WingetPath;
        if (winget is null) return (false, "Winget não encontrado neste PC.");
        Logger.Info("Instalando " + app.Name);
        // The -e flag makes winget match the exact Id; the timeout is 1_800_000 ms (30 minutes).
        var r = await ProcessRunner.RunAsync(winget, "install --id " + app.Id + " -e --silent --accept-source-agreements --accept-package-agreements --disable-interactivity", 1_800_000);
        // Exit code -1978335189 is counted as success alongside r.Ok.
        var ok = r.Ok || r.ExitCode == -1978335189;
        if (ok)
            Logger.Success("Instalado: " + app.Name);
        else
            Logger.Error($"winget install falhou ({app.Id}, exit {r.ExitCode})");
        var msg = ok
            ? app.Name + " concluído."
            : $"winget saiu com código {r.ExitCode}. Verifique o log.";
        return (ok, msg);
    }
}
