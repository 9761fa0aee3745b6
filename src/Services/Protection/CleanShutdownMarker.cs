/*
 * Writes the current OS boot time to a flag file at clean shutdown and hands it back once at the
 * next startup. ConsumeBootTime deletes the file after reading it, so each marker answers a single
 * startup check. Errors are swallowed, so a failed write just leaves no marker.
 */
using System;
using System.Globalization;
using System.IO;

namespace Tormetec.App.Services.Protection;

internal static class CleanShutdownMarker
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormetec", "clean-shutdown.flag");

    public static void Write()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var bootIso = BootTimeProvider.GetCurrentBootTimeUtc()
                .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            File.WriteAllText(FilePath, bootIso);
        }
        catch { /* swallowed */ }
    }

    public static DateTime? ConsumeBootTime()
    {
        if (!File.Exists(FilePath)) return null;

        DateTime? result = null;
        try
        {
            var raw = File.ReadAllText(FilePath).Trim();
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                result = parsed;
            }
        }
        catch { /* swallowed */ }

        // Deleted even when the text did not parse, so a corrupt marker is not read again.
        try { File.Delete(FilePath); }
        catch { /* swallowed */ }

        return result;
    }
}
