using Microsoft.Win32;

namespace Tormetec.App.Services.Auth;

/// <summary>
/// Registers the tormetec:// URL scheme under HKEY_CURRENT_USER so the OS launches
/// Tormetec.App.exe with the URL as argv[1] after an OAuth callback.
///
/// HKCU is intentional (no admin needed).
/// </summary>
internal static class UrlSchemeRegistrar
{
    public const string Scheme = "tormetec";

    /// <summary>
    /// Rewrites the keys on every call, so the command keeps pointing at the current exe after it
    /// moves or updates.
    /// </summary>
    public static void RegisterIfNeeded()
    {
        try
        {
            // ProcessPath is the running executable, not a host like dotnet.exe, for a published
            // app.
            var exePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Cannot resolve own exe path.");

            // The quoted entry exe + space + the literal "%1" placeholder Windows replaces with the URI.
            var commandLine = $"\"{exePath}\" \"%1\"";

            using var classKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            classKey?.SetValue(null, $"URL:Tormetec Protocol", RegistryValueKind.String);
            // An empty "URL Protocol" value is what marks this class key as a URL scheme for the
            // shell.
            classKey?.SetValue("URL Protocol", "", RegistryValueKind.String);

            using var iconKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}\DefaultIcon");
            // ",0" selects the first icon resource embedded in the exe.
            iconKey?.SetValue(null, $"{exePath},0", RegistryValueKind.String);

            using var commandKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}\shell\open\command");
            commandKey?.SetValue(null, commandLine, RegistryValueKind.String);
        }
        catch
        {
            // Never block startup over an unwritable registry.
        }
    }
}
