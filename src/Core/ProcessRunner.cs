using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace LanriVio.Core
{
    /// <summary>Exit code and output of one finished (or stopped) process.</summary>
    public sealed record RunResult(int ExitCode, string Output, string Error, bool TimedOut = false)
    {
        public bool Ok => ExitCode == 0 && !TimedOut;
        /// <summary>Standard output and standard error, trimmed and joined.</summary>
        public string Combined => string.Join(Environment.NewLine, new[] { Output.Trim(), Error.Trim() }).Trim();
    }

    /// <summary>Runs external tools hidden, with a timeout. Never throws: a start failure is exit code -1.</summary>
    public static class ProcessRunner
    {
        public static string System32(string name)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), name);

        public static async Task<RunResult> RunAsync(string exe, string args, int timeoutMs = 60000)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            try
            {
                using var p = Process.Start(psi);
                if (p == null) return new RunResult(-1, "", "process did not start");
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                var exited = p.WaitForExitAsync();
                if (await Task.WhenAny(exited, Task.Delay(timeoutMs)) != exited)
                {
                    // The whole tree is stopped, so a tool that started children does not linger.
                    try { p.Kill(entireProcessTree: true); } catch { }
                    return new RunResult(-1, await stdout, await stderr, TimedOut: true);
                }
                return new RunResult(p.ExitCode, await stdout, await stderr);
            }
            catch (Exception ex)
            {
                return new RunResult(-1, "", ex.Message);
            }
        }

        /// <summary>Runs a script in Windows PowerShell without a profile.</summary>
        public static Task<RunResult> PowerShellAsync(string script, int timeoutMs = 60000)
            => RunAsync(System32(@"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                timeoutMs);
    }
}
