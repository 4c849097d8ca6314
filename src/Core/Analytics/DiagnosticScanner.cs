/*
 * Builds a "why is my PC slow" report by running a fixed sequence of system checks and turning
 * each result into a DiagnosticIssue. The checks cover disk space, junk files, RAM, temperatures,
 * Windows tweaks, power plan, startup programs, restore points, TRIM, reboot state and drivers.
 * Healthy results are recorded as Ok entries rather than skipped, so the report shows what passed
 * as well as what failed. Non-Ok entries carry a Weight that Score subtracts from 100. The final
 * list is sorted so that higher severities and heavier weights come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriVio.Core.Backup;
using LanriVio.Core.Cleaner;
using LanriVio.Core.Gaming;
using LanriVio.Core.Hardware;
using LanriVio.Core.Tools;
using LanriVio.Core.Tweaks;
using LanriVio.Models;

namespace LanriVio.Core.Analytics;

/// <summary>
/// "Por que meu PC esta lento?"
/// Scoring por penalidades (-Weight por problema) sobre 100, e cada problema
/// carrega uma acao de 1 clique que entrega a propria tela ou a regulagem.
/// </summary>
public static class DiagnosticScanner
{
    /// <summary>
    /// Runs every check in order on the caller's context, awaiting each async probe before starting
    /// the next; progress, when given, receives a short status text at the start of most phases.
    /// </summary>
    public static async Task<DiagnosticReport> ScanAsync(IProgress<string>? progress = null)
    {
        // Collects both problem and Ok entries; the final score and sort are computed from this
        // one list.
        var issues = new List<DiagnosticIssue>();
        progress?.Report("Analisando discos...");

        // Every drive returned is judged on its own, so two nearly full drives add two separate
        // penalties of 12 each.
        var drives = await SsdOptimizer.GetDrivesAsync();
        foreach (var d in drives)
        {
            // A drive reporting Total of 0 is treated as 100% free and lands in the healthy
            // branch. For example, 40 GB free of 500 GB gives 8%, which is below 10 and produces a
            // Critical issue with weight 12.
            var pct = d.Total > 0 ? d.Free * 100.0 / d.Total : 100;
            if (pct < 10)
            {
                issues.Add(new DiagnosticIssue
                {
                    Category = TxtS.PerfDiagCatDisk, Severity = IssueSeverity.Critical, Weight = 12,
                    Title = $"Disco {d.Letter} quase cheio",
                    Detail = $"{pct:0}% livre ({Format.Bytes(d.Free)}). Com pouco espaco o Windows nao tem area para o arquivo de paginacao, atualizacoes e temporarios - e o principal causador de travadinhas.",
                    Fix = FixKind.Navigate, FixArg = N.Cleaner, FixLabel = "Abrir Limpeza Profunda"
                });
            }
            else if (pct < 20)
            {
                issues.Add(new DiagnosticIssue
                {
                    Category = TxtS.PerfDiagCatDisk, Severity = IssueSeverity.Warning, Weight = 5,
                    Title = $"Disco {d.Letter} ficando cheio",
                    Detail = $"{pct:0}% livre ({Format.Bytes(d.Free)}). Mantenha pelo menos 20% livre em unidades NTFS.",
                    Fix = FixKind.Navigate, FixArg = N.Cleaner, FixLabel = "Abrir Limpeza Profunda"
                });
            }
            else
            {
                issues.Add(new DiagnosticIssue
                {
                    Category = TxtS.PerfDiagCatDisk, Severity = IssueSeverity.Ok,
                    Title = $"Disco {d.Letter} com espaco saudavel",
                    Detail = $"{pct:0}% livre ({Format.Bytes(d.Free)})."
                });
            }
        }

        // Temporarios + spool: um TEMP enorme entope o disco em silencio.
        progress?.Report("Analisando arquivos temporarios...");
        // Only the Windows temp, program temp and print spooler categories are measured here; the
        // other cleaner categories are filtered out before scanning.
        var diagCats = DeepCleaner.BuildCategories().Where(c =>
            c.Id == CleanCategories.WindowsTemp ||
            c.Id == CleanCategories.ProgramTemp ||
            c.Id == CleanCategories.PrintSpooler).ToList();
        // The scan fills in SizeBytes on the filtered category objects themselves, which is why
        // the sum on the next line reads from diagCats.
        await DeepCleaner.ScanAsync(diagCats);
        long junk = diagCats.Sum(c => c.SizeBytes);
        // 1L << 30 is 1 GiB, so 1.5 GiB of junk gives a Warning with weight 4, while exactly 1 GiB
        // or less counts as Ok.
        issues.Add(junk > 1L << 30
            ? new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatDisk, Severity = IssueSeverity.Warning, Weight = 4,
                Title = "Lixo e temporarios acumulados",
                Detail = $"{Format.Bytes(junk)} de temporarios/cache em C:\\Windows\\Temp, %TEMP% e spool.",
                Fix = FixKind.Navigate, FixArg = N.Cleaner, FixLabel = "Abrir Limpeza Profunda"
            }
            : new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatDisk, Severity = IssueSeverity.Ok,
                Title = "Temporarios sob controle",
                Detail = $"{Format.Bytes(junk)} de cache/temporarios."
            });

        progress?.Report("Analisando memoria e temperaturas...");
        var mem = MemoryCleaner.GetInfo();
        // Load is compared as a percentage: 84 is Ok, and 85 or more becomes a Warning whose fix
        // purges RAM.
        issues.Add(mem.Load < 85
            ? new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatMem, Severity = IssueSeverity.Ok,
                Title = "Memoria RAM livre",
                Detail = $"{mem.Load}% em uso ({Format.Gb(mem.Total)} total)."
            }
            : new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatMem, Severity = IssueSeverity.Warning, Weight = 6,
                Title = "Memoria RAM no limite",
                Detail = $"{mem.Load}% da RAM em uso. Apps fechando sozinhos? Pressao na memoria e causa classica de travadinhas.",
                Fix = FixKind.PurgeRam, FixLabel = "Liberar RAM"
            });

        // Reads the last sample the monitor already holds instead of taking a new one; if that
        // sample is null, no thermal entry is added at all.
        var hw = HardwareMonitor.Instance.Last;
        // The lifted nullable comparison is false when the sample or its CPU temperature is null,
        // so a missing reading never counts as overheating.
        if (hw?.CpuTemp > 90)
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatThermal, Severity = IssueSeverity.Critical, Weight = 10,
                Title = "CPU superaquecendo",
                Detail = $"{hw.CpuTemp:0}C. Acima de ~90C a CPU reduz o clock sozinha (thermal throttling) e o PC perde desempenho. Verifique cooler/pasta termica e poeira."
            });
        if (hw?.GpuTemp > 85)
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatThermal, Severity = IssueSeverity.Warning, Weight = 6,
                Title = "GPU superaquecendo",
                Detail = $"{hw.GpuTemp:0}C. Temperatura alta de GPU reduz o desempenho em jogos (throttling termico)."
            });
        // Repeats both temperature tests in negated form so the Ok entry appears only when neither
        // part is hot. A null temperature counts as not hot and is shown as "-" in the detail.
        if (hw is not null && !(hw.CpuTemp > 90) && !(hw.GpuTemp > 85))
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatThermal, Severity = IssueSeverity.Ok,
                Title = "Temperaturas normais",
                Detail = "CPU " + (hw.CpuTemp.HasValue ? $"{hw.CpuTemp:0}C" : "-")
                         + ", GPU " + (hw.GpuTemp.HasValue ? $"{hw.GpuTemp:0}C" : "-")
            });

        // Every add made from the tweak checks goes through this lock, because those checks run
        // inside the Task.Run below on a thread-pool thread.
        void AddIssue(DiagnosticIssue issue)
        {
            lock (issues)
            {
                issues.Add(issue);
            }
        }

        // Ajuste do motor de Tweaks que ainda nao foi aplicado vira uma acao de 1 clique.
        void AddTweakCheck(string tweakId, string title, string detail, string okTitle, int weight, IssueSeverity severity = IssueSeverity.Warning)
        {
            // An unapplied tweak becomes an issue whose fix carries the tweak id. An applied one
            // becomes an Ok entry that uses the catalog's own title.
            var tweak = TweakCatalog.Get(tweakId);
            if (!TweakEngine.IsApplied(tweak))
                AddIssue(new DiagnosticIssue
                {
                    Category = "Ajustes", Severity = severity, Weight = weight,
                    Fix = FixKind.Tweak, FixArg = tweakId, FixLabel = "Aplicar ajuste",
                    Title = title,
                    Detail = detail
                });
            else
                AddIssue(new DiagnosticIssue
                {
                    Category = "Ajustes", Severity = IssueSeverity.Ok,
                    Title = okTitle,
                    Detail = tweak.Title + " ja aplicado."
                });
        }

        progress?.Report("Analisando ajustes do Windows...");
        // The five tweak checks run one after another on a background thread, and the method
        // awaits them all before it reads the power plan.
        await Task.Run(() =>
        {
            // The severities and weights here are fixed per tweak: game mode and DVR are Warnings
            // (6 and 4), and the last three are Info (3 each). Info still counts toward the
            // penalty in Score.
            AddTweakCheck("game_mode", "Modo de Jogo desativado",
                "O Modo de Jogo do Windows prioriza o jogo em primeiro plano e reduz interrupcoes.",
                "Modo de Jogo ativo", 6, IssueSeverity.Warning);
            AddTweakCheck("disable_game_dvr", "Gravacao em segundo plano ativa",
                "A gravacao continua de jogos consome CPU/GPU mesmo quando nao e usada.",
                "Gravacao em segundo plano desligada", 4, IssueSeverity.Warning);
            AddTweakCheck("disable_background_apps", "Apps em segundo plano liberados",
                "Apps da loja seguem rodando escondidos e ocupam memoria e CPU.",
                "Apps em segundo plano contidos", 3, IssueSeverity.Info);
            AddTweakCheck("disable_telemetry", "Telemetria do Windows ativa",
                "A coleta de dados de uso roda em segundo plano e gera acesso constante ao disco.",
                "Telemetria reduzida", 3, IssueSeverity.Info);
            AddTweakCheck("visual_effects_performance", "Efeitos visuais no maximo",
                "Animacoes e transparencias pesam em PCs modestos.",
                "Efeitos visuais otimizados", 3, IssueSeverity.Info);
        });

        // O Windows 11 vem em Equilibrado: o Modo Turbo e o plano Ultimate ficam
        // escondidos e o PC nunca entrega a frequencia maxima.
        progress?.Report("Analisando plano de energia...");
        var plan = await PowerPlanManager.GetActiveAsync();
        // A null plan is shown as "(desconhecido)", and that placeholder also goes through the
        // name checks below.
        var planName = plan?.Name ?? "(desconhecido)";
        // A plan counts as high performance if its GUID matches Ultimate Performance or if its
        // name contains any of three keywords, compared case-insensitively.
        var ultimate = (plan?.Guid == PowerPlanManager.UltimatePerformanceGuid)
                       || planName.Contains(TxtS.PerfCtrlKwHighPerfChk, StringComparison.OrdinalIgnoreCase)
                       || planName.Contains(TxtS.UtilPerfYouTubePowerChk, StringComparison.OrdinalIgnoreCase)
                       || planName.Contains(TxtS.UtilPerfUltimateChk, StringComparison.OrdinalIgnoreCase);
        var battery = PowerPlanManager.HasBattery();
        // A machine with a battery is never penalized here. If it has a battery but no
        // high-performance plan, the Ok detail explains that a balanced plan suits a notebook.
        issues.Add(!ultimate && !battery
            ? new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatPower, Severity = IssueSeverity.Warning, Weight = 6,
                Title = "Ganho de desempenho desativado",
                Detail = $"Plano: {planName}. O plano Ultimate Performance deixa a CPU na frequencia maxima o tempo todo (ganho maior que o Modo Turbo).",
                Fix = FixKind.UltimatePlan, FixLabel = "Ativar Ultimate"
            }
            : new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatPower, Severity = IssueSeverity.Ok,
                Title = "Energia em alto desempenho",
                Detail = battery && !ultimate ? $"Plano: {planName} (notebook - equilibrado e o indicado pela bateria)." : $"Plano: {planName}."
            });

        // Muitos programas abrindo junto com o Windows deixam o boot e o uso lentos.
        progress?.Report("Analisando programas de inicializacao...");
        // Only enabled startup entries are counted, and the enumeration runs off the calling
        // thread.
        var startupCount = await Task.Run(() => StartupManager.GetAll().Count(s => s.Enabled));
        // Up to 10 enabled entries is Ok; an 11th turns this into a Warning with weight 4.
        issues.Add(startupCount <= 10
            ? new DiagnosticIssue
            {
                Category = "Inicializacao", Severity = IssueSeverity.Ok,
                Title = $"{startupCount} programa(s) na inicializacao",
                Detail = "Quantidade saudavel de programas abrindo junto com o Windows."
            }
            : new DiagnosticIssue
            {
                Category = "Inicializacao", Severity = IssueSeverity.Warning, Weight = 4,
                Title = $"{startupCount} programas abrindo com o Windows",
                Detail = "Muitos programas na inicializacao deixam o boot lento e ocupam memoria o tempo todo.",
                Fix = FixKind.Navigate, FixArg = N.Startup, FixLabel = "Abrir Inicializacao"
            });

        // Ponto de restauracao.
        if (RestorePointManager.IsEnabled())
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatHealth, Severity = IssueSeverity.Ok,
                Title = "Ponto de restauracao ativo",
                Detail = "Reverte o Windows a um estado bom caso algum ajuste cause problema."
            });
        else
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatHealth, Severity = IssueSeverity.Warning, Weight = 5,
                Title = "Sem ponto de restauracao",
                Detail = "A protecao do sistema esta desligada - se algo der errado, nao ha como reverter.",
                Fix = FixKind.EnableRestore, FixLabel = "Ativar na unidade C:"
            });

        // TRIM desligado compromete o SSD com o tempo.
        if (await SsdOptimizer.IsTrimEnabledAsync() == false)
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatDisk, Severity = IssueSeverity.Warning, Weight = 5,
                Title = "TRIM do SSD desativado",
                Detail = "Sem TRIM o SSD pode perder desempenho com o tempo - normalmente foi desligado por software de 'limpeza'.",
                Fix = FixKind.EnableTrim, FixLabel = "Reativar TRIM"
            });

        // Reinicializacao pendente e tempo ligado sem reiniciar.
        var rebootPending = RegistryHelper.KeyExists("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        // Environment.TickCount64 counts milliseconds since boot, so this TimeSpan is the current
        // uptime.
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // A pending reboot takes precedence over uptime. Otherwise, 8.5 days of uptime gives an
        // Info entry titled with 8 days (the value is truncated) and weight 2, and anything up to
        // 7 days is Ok, reported in whole hours.
        if (rebootPending)
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatHealth, Severity = IssueSeverity.Warning, Weight = 3,
                Title = "Reinicializacao pendente",
                Detail = "Ha reinicializacoes pendentes (atualizacao/instalacao/ajuste aplicado). Reinicie quando puder."
            });
        else if (uptime.TotalDays > 7)
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatHealth, Severity = IssueSeverity.Info, Weight = 2,
                Title = $"PC ligado sem reiniciar ha {(int)uptime.TotalDays} dia(s)",
                Detail = "Reiniciar de vez em quando libera memoria e conclui atualizacoes pendentes."
            });
        else
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatHealth, Severity = IssueSeverity.Ok,
                Title = "Reiniciado recentemente",
                Detail = $"Ligado ha {(int)uptime.TotalHours}h."
            });

        // Drivers antigos causam BSOD/DPC e perda de desempenho.
        progress?.Report("Verificando drivers...");
        // The same driver list feeds both the graphics check and the old-driver count below.
        var drivers = await DriverScanner.ScanAsync(false);
        // Among non-generic graphics drivers, the one with the smallest AgeDays is chosen, so the
        // newest graphics driver decides the result. If there is none, no video-driver entry is
        // added.
        var graphics = drivers.Where(d => d.Category == CleanCategories.UtilGraphics && !d.IsGeneric)
                              .OrderBy(d => d.AgeDays).FirstOrDefault();
        // 180 days is the cutoff: 181 days gives a Warning with weight 6, while 180 or fewer
        // counts as Ok.
        if (graphics is not null)
            issues.Add(graphics.AgeDays > 180
                ? new DiagnosticIssue
                {
                    Category = TxtS.PerfDiagCatDriver, Severity = IssueSeverity.Warning, Weight = 6,
                    Title = "Driver de video desatualizado",
                    Detail = $"{graphics.Name} (versao {graphics.Version}, {graphics.AgeText}). Drivers recentes corrigem travadinhas em jogos e games.",
                    Fix = FixKind.Navigate, FixArg = N.Drivers, FixLabel = "Ver Central de Drivers"
                }
                : new DiagnosticIssue
                {
                    Category = TxtS.PerfDiagCatDriver, Severity = IssueSeverity.Ok,
                    Title = "Driver de video atualizado",
                    Detail = $"{graphics.Name} - {graphics.Version} ({graphics.AgeText})."
                });

        // This count includes graphics drivers, so a non-generic graphics driver older than 730
        // days adds both the 6-point and the 2-point penalty.
        var oldDrivers = drivers.Count(d => !d.IsGeneric && d.AgeDays > 730);
        if (oldDrivers > 0)
            issues.Add(new DiagnosticIssue
            {
                Category = TxtS.PerfDiagCatDriver, Severity = IssueSeverity.Info, Weight = 2,
                Title = $"{oldDrivers} driver(s) com mais de 2 anos",
                Detail = "Drivers muito antigos podem causar instabilidade e telas azuis.",
                Fix = FixKind.Navigate, FixArg = N.Drivers, FixLabel = "Revisar drivers"
            });

        // The score is taken before sorting, which does not matter because it is a plain sum over
        // all entries.
        var score = Score(issues);
        // Problemas primeiro (Critico > Atencao), maior impacto no topo.
        var ordered = issues.OrderByDescending(i => i.Severity).ThenByDescending(i => i.Weight).ToList();
        // The logged count covers every non-Ok entry, Info ones included.
        Logger.Info($"Diagnostico de desempenho: nota {score}/100, {issues.Count(i => i.Severity != IssueSeverity.Ok)} ponto(s) de atencao");
        // The timestamp is local time, taken when the report is built.
        return new DiagnosticReport(score, ordered, DateTime.Now);
    }

    /// <summary>
    /// Public so the score can be recomputed from any set of issues, independent of a scan.
    /// </summary>
    public static int Score(IEnumerable<DiagnosticIssue> issues)
    {
        // Ok entries contribute nothing even if they had a Weight; every other severity, Info
        // included, subtracts its full Weight.
        var penalty = issues.Sum(i => i.Severity == IssueSeverity.Ok ? 0 : i.Weight);
        // For example, a Critical disk (12), full RAM (6) and one Info tweak (3) give 100 − 21 =
        // 79. Penalties of 95 or more all floor at 5, so the score never drops below 5.
        return Math.Clamp(100 - penalty, 5, 100);
    }
}
