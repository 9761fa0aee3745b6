using System.Linq;
using Microsoft.Win32;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// Machine policies that turn off the browsers' own DNS-over-HTTPS, which would otherwise go
/// around the filtering resolver. Writing needs Administrator.
/// </summary>
internal static class BrowserDoHPolicyService
{
    private static readonly (string KeyPath, string Name, object Value)[] Policies =
    {
        (@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode", "off"),
        (@"SOFTWARE\Policies\Microsoft\Edge", "DnsOverHttpsMode", "off"),
        (@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0),
        (@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", 1),
    };

    public static bool IsApplied()
    {
        try
        {
            return Policies.All(policy =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(policy.KeyPath, writable: false);
                return Equals(key?.GetValue(policy.Name), policy.Value);
            });
        }
        catch
        {
            return false;
        }
    }

    public static void Apply()
    {
        foreach (var policy in Policies)
        {
            using var key = Registry.LocalMachine.CreateSubKey(policy.KeyPath, writable: true);
            // A string becomes REG_SZ and an int REG_DWORD, the types the browsers read.
            key.SetValue(policy.Name, policy.Value);
        }
    }
}
