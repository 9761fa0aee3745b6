using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// Points every operational adapter at a family-filter resolver (Cloudflare for Families, which
/// blocks malware and adult content). Applying needs Administrator.
/// </summary>
internal static class DnsProtectionService
{
    private static readonly string[] FilterServers = { "1.1.1.3", "1.0.0.3" };

    /// <summary>
    /// True when each operational adapter that is not loopback or a tunnel has IPv4 resolvers and
    /// all of them are the filter's.
    /// </summary>
    public static bool IsApplied()
    {
        try
        {
            return FilteredAdapters().All(adapter =>
            {
                var servers = adapter.GetIPProperties().DnsAddresses
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                    .Select(ip => ip.ToString())
                    .ToList();
                return servers.Count > 0 && servers.All(FilterServers.Contains);
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sets the filter's resolvers on each adapter with netsh; throws on a failed call.</summary>
    public static void Apply()
    {
        foreach (var adapter in FilteredAdapters())
        {
            Netsh("interface", "ipv4", "set", "dnsservers", adapter.Name, "static", FilterServers[0], "primary", "validate=no");
            Netsh("interface", "ipv4", "add", "dnsservers", adapter.Name, FilterServers[1], "index=2", "validate=no");
        }
    }

    private static IEnumerable<NetworkInterface> FilteredAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up
            && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
            && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

    private static void Netsh(params string[] arguments)
    {
        var (code, output) = ConsoleCommand.Run("netsh.exe", arguments);
        if (code != 0) throw new InvalidOperationException($"netsh failed ({code}): {output.Trim()}");
    }
}
