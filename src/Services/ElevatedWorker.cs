using System.IO;
using Tormetec.App.Services.Protection;

namespace Tormetec.App.Services;

/// <summary>
/// The body of the elevated run that <see cref="ElevationLauncher"/> starts: applies the machine-wide
/// layers and writes the result file the launcher parses. No window, no tray.
/// </summary>
internal static class ElevatedWorker
{
    private const string ApplyArg = "--apply-protection";

    /// <summary>Returns the process exit code: 0 when every part was applied.</summary>
    public static int Run()
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, ApplyArg);
        var resultPath = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;

        string? error = null;
        // Each part runs on its own, so one failure does not keep the others from being applied.
        var network = TryApply(DnsProtectionService.Apply, ref error);
        var hosts = TryApply(HostsBlocklistService.Apply, ref error);
        var browserDoh = TryApply(BrowserDoHPolicyService.Apply, ref error);

        var lines = new List<string>
        {
            "network=" + (network ? "ok" : "failed"),
            "hosts=" + (hosts ? "ok" : "failed"),
            "browserdoh=" + (browserDoh ? "ok" : "failed"),
        };
        if (error is not null) lines.Add("error=" + error);

        if (resultPath is not null)
        {
            try { File.WriteAllLines(resultPath, lines); }
            catch { /* the launcher then reports every part as failed */ }
        }

        return network && hosts && browserDoh ? 0 : 1;
    }

    private static bool TryApply(Action apply, ref string? firstError)
    {
        try
        {
            apply();
            return true;
        }
        catch (Exception ex)
        {
            // The launcher reads the file line by line, so the message must stay on one line.
            firstError ??= ex.Message.ReplaceLineEndings(" ");
            return false;
        }
    }
}
