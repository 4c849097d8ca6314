/*
 * Manages a per-user logon scheduled task named TaskName by running a System32 tool whose file
 * name comes from R. IsEnabledAsync queries the task, EnableAsync registers it from an XML
 * definition written to a temp file, and DisableAsync removes it. Each outcome rests on the Ok
 * flag of ProcessRunner.RunAsync. No state is shared beyond the two constants.
 */
using LanriVio.Native;

namespace LanriVio.Core;

/// <summary>Runs the engine at Windows logon through a highest-privilege scheduled task. The task starts
/// the tray, not the window, so logon pops no console/UAC chrome.</summary>
public static class AutoStartManager
{
    public const string TaskName = "LanriVio Pro";
    /// <summary>
    /// Expression-bodied, so the tool path is resolved again on every access rather than cached.
    /// </summary>
    private static string Run32 => ProcessRunner.System32(R("f1FeTHXBECjZgzIcs//esA=="));

    public static async Task<bool> IsEnabledAsync()
    {
        // Only q.Ok matters here; the query's output is discarded.
        var q = await ProcessRunner.RunAsync(Run32, R("ezn+SnjBB0SXgSUP/6b3+goUjvhHzlUb7Ls18tWkWdgeVA24q0giIyxXJldcRGGhLAgRzSVD/GzhOE25jmXcT07PUQPutU1L6UFtoiDSPPHXxEjC8lE5nKNx+/RHObnF"), 15000);
        return q.Ok;
    }

    /// <summary>Enable autostart by registering the logon task from a temporary XML definition.
    /// Returns (ok, message).</summary>
    public static async Task<(bool ok, string message)> EnableAsync(string? exePath = null)
    {
        // Fallback order is explicit path, then the current process path, then an empty string,
        // which File.Exists rejects before any task is touched.
        var exe = exePath ?? Environment.ProcessPath ?? "";
        if (!File.Exists(exe)) return (false, R("+GGuLdfmL0Yr8pd9Iz7Arb3E72dFQVh/QWOsg9pD0F5m+5nkFpK92noYVSFcWi/QvZhddIqeu9gFyrzxO7kTrZ+qh+8KAVJpyoP6BgBr2cU="));

        string me;
        // The identity is disposed once Name is read. The same name becomes both trigger user and
        // principal, so the task fires only at this user's logon and runs as them.
        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) me = identity.Name;
        // User name, exe path and directory pass through SecurityElement.Escape so characters like
        // & or < cannot break the XML; the R-derived Arguments value is inserted as is.
        var xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>LanriVio Pro autostart (Quiet tray at logon)</Description></RegistrationInfo>
              <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{System.Security.SecurityElement.Escape(me)}</UserId></LogonTrigger></Triggers>
              <Principals><Principal id="Author"><UserId>{System.Security.SecurityElement.Escape(me)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Enabled>true</Enabled>
              </Settings>
              <Actions><Exec><Command>"{System.Security.SecurityElement.Escape(exe)}"</Command><Arguments>{R("Vpy0FaaIYWgZthZUi6I3/HJxSCfqRb10nBlzAjZD4Aog0UF7anRTts4DifKhL00P")}</Arguments><WorkingDirectory>{System.Security.SecurityElement.Escape(Path.GetDirectoryName(exe) ?? "")}</WorkingDirectory></Exec></Actions>
            </Task>
            """;
        var path = Path.Combine(Path.GetTempPath(), R("kwW4wgAX/HmPTGi5j7KiH6IsXmMujCA/uw7EBSoDpRI="));
        // The finally deletes the temp file on success, failure or exception, swallowing delete
        // errors so they cannot mask the result.
        try
        {
            // Encoding.Unicode writes UTF-16, matching the encoding the XML header declares.
            File.WriteAllText(path, xml, System.Text.Encoding.Unicode);
            // TaskName is quoted here because it contains a space.
            var r = await ProcessRunner.RunAsync(Run32, $"{R("ScAMCmqy0eYcC3KYSwQUpYERshU+MXSTmlFw6Fhf7ZNSIOCAKaefe53uvKbaWBq1xHJ735u+/3ws6otI4DeqasKvLuhWjQ==")}\"{TaskName}\" /XML \"{path}\" /F", 20000);
            if (!r.Ok)
            {
                // The same text is logged and returned, with the tool's combined output appended.
                Logger.Error(R("5SwkPxqdkuR1h1I7MGTIItklS+3/J4k5v4EddWwmzZW7N1HUXi9+w0CCEvtH2DKn") + r.Combined);
                return (false, R("5SwkPxqdkuR1h1I7MGTIItklS+3/J4k5v4EddWwmzZW7N1HUXi9+w0CCEvtH2DKn") + r.Combined);
            }

            Logger.Success(R("gQk+BRwfU+94DOh5/3aFDOGTH6gfW4rfMmw5AAKkDzo//YawEvPl2be2mTslXfeB"));
            return (true, R("khyD6j1sNAAftCcVSpmzJFKVmTNho9dB+yWoCemStGBnzU/zthL+7+YOtbJmAt3X"));
        }
        finally { try { File.Delete(path); } catch { } }
    }

    public static async Task<(bool ok, string message)> DisableAsync()
    {
        var r = await ProcessRunner.RunAsync(Run32, $"{R("ScAMCmqy0eYcC3KYSwQUpYERshU+MXSTmlFw6Fhf7ZNSIOCAKaefe53uvKbaWBq1xHJ735u+/3ws6otI4DeqasKvLuhWjQ==")}{TaskName}\" /F", 15000);
        if (r.Ok)
            Logger.Info($"{R("nVDyt1yQFPIDC4pHEnD+MFDP+pe7d0CpgLwn3wWoYvuluSKwOrrycSueeb/jqwVc")}{R("AZ+HjsO2D5DUgANqGaw1/PI=")}).");
        // On failure the raw combined output is the message, without the prefix EnableAsync adds.
        return r.Ok ? (true, R("5BREb5xn2whdQ5+Z3KLVn5G/XZTkemn3XdqBUHK1fB71sFQdWSyA3UTLCw+2IpKj")) : (false, r.Combined);
    }
}
