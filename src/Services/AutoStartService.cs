using Microsoft.Win32;

namespace Tormetec.App.Services;

/// <summary>
/// Run-at-login entry under HKCU\...\Run. Per-user, so no elevation is needed.
/// </summary>
internal static class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Tormetec";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(ValueName) is string;
        }
        catch
        {
            return false;
        }
    }

    public static bool Enable()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            key.SetValue(ValueName, Command(), RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The quoted path of this exe, as the Run value holds it.</summary>
    private static string Command() =>
        $"\"{Environment.ProcessPath ?? throw new InvalidOperationException("Cannot resolve own exe path.")}\"";

    /// <summary>
    /// Rewrites an existing entry that points at another path; a missing entry stays missing.
    /// </summary>
    public static void RefreshIfStale()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            if (key?.GetValue(ValueName) is string current
                && !string.Equals(current, Command(), StringComparison.OrdinalIgnoreCase))
            {
                Enable();
            }
        }
        catch
        {
            // Never block startup over the registry.
        }
    }
}
