using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Tormetec.App.Services.Protection;

internal static class AppIdentity
{
    /// <summary>
    /// Assembly version of the running build, or "0.0.0.0" when none is available.
    /// </summary>
    public static string Version { get; } = Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// Last modified time of the running EXE in UTC. This is the actual binary
    /// identity signal: replacing the file changes this value even when the
    /// build version stays the same.
    /// </summary>
    public static DateTime ExeMtimeUtc { get; } = ResolveExeMtime();

    /// <summary>
    /// DateTime.MinValue means the mtime is unknown; any stored real mtime then compares unequal to
    /// it.
    /// </summary>
    private static DateTime ResolveExeMtime()
    {
        try
        {
            // ProcessPath is available on net5.0+, MainModule.FileName is a fallback.
            var path = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            // A missing or unreadable path yields MinValue instead of throwing during static
            // initialization.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return DateTime.MinValue;
            // The file's last write time bumps when an update lands a new binary.
            return File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
