using System.Linq;
using System.Xml.Linq;

namespace Tormetec.App.Services;

/// <summary>
/// Per-user scheduled task that starts this exe every few minutes, so a killed app comes back; a
/// launch while the app runs exits at once through SingleInstance.
/// </summary>
internal static class WatchdogTaskService
{
    private const string TaskName = "Tormetec Watchdog";
    private const string EveryMinutes = "5";

    public static void Install()
    {
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot resolve own exe path.");
        var (code, output) = ConsoleCommand.Run("schtasks.exe",
            "/Create", "/F", "/IT", "/SC", "MINUTE", "/MO", EveryMinutes, "/TN", TaskName, "/TR", $"\"{exe}\"");
        if (code != 0) throw new InvalidOperationException($"schtasks failed ({code}): {output}");
    }

    /// <summary>
    /// Registers the task again when it exists and its command is not the current exe path.
    /// </summary>
    public static void RefreshIfStale()
    {
        try
        {
            var (code, xml) = ConsoleCommand.Run("schtasks.exe", "/Query", "/TN", TaskName, "/XML");
            // A non-zero exit means the task does not exist; installing it is the activation's job.
            if (code != 0) return;

            var command = XDocument.Parse(xml).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Command")?.Value.Trim().Trim('"');
            if (!string.Equals(command, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            {
                Install();
            }
        }
        catch
        {
            // Never block startup over the task scheduler.
        }
    }
}
