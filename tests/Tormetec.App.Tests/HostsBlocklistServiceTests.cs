/*
 * Points the hosts path at a temporary folder and checks how the blocklist is written to and
 * detected in a file that already has user lines. Applying twice must leave the original lines
 * first and only one marked block. Deleting a single block line must make the block count as not
 * applied.
 */
using Tormetec.App.Services.Protection;
using Xunit;

namespace Tormetec.App.Tests;

/// <summary>
/// On Linux Environment.SystemDirectory is empty, so the service's hosts path is drivers/etc/hosts
/// under the working directory, which these tests point at a temp folder.
/// </summary>
public sealed class HostsBlocklistServiceTests : IDisposable
{
    private readonly string _previousDirectory = Environment.CurrentDirectory;
    private readonly string _hostsPath;

    public HostsBlocklistServiceTests()
    {
        // The redirect to the temp folder only works where the system directory is empty, so the
        // test stops early anywhere else.
        Assert.Equal(string.Empty, Environment.SystemDirectory);
        var root = Directory.CreateTempSubdirectory("tormetec-hosts-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "drivers", "etc"));
        Environment.CurrentDirectory = root;
        _hostsPath = Path.Combine(root, "drivers", "etc", "hosts");
        File.WriteAllLines(_hostsPath, new[] { "# user comment", "127.0.0.1 localhost", "10.0.0.5 nas.local" });
    }

    public void Dispose() => Environment.CurrentDirectory = _previousDirectory;

    [Fact]
    public void ApplyingTwice_KeepsTheOtherLinesAndLeavesOneBlock()
    {
        HostsBlocklistService.Apply();
        HostsBlocklistService.Apply();

        var lines = File.ReadAllLines(_hostsPath);
        // The user's three lines must stay first and unchanged, with the block placed after them.
        Assert.Equal(new[] { "# user comment", "127.0.0.1 localhost", "10.0.0.5 nas.local" }, lines[..3]);
        Assert.Single(lines, l => l == "# BEGIN Tormetec blocklist");
        Assert.Single(lines, l => l == "0.0.0.0 www.pornhub.com");
        Assert.True(HostsBlocklistService.IsApplied());
    }

    [Fact]
    public void ARemovedBlockLine_IsNoLongerApplied()
    {
        HostsBlocklistService.Apply();

        // Removing one entry is enough to make IsApplied false.
        File.WriteAllLines(_hostsPath, File.ReadAllLines(_hostsPath).Where(l => l != "0.0.0.0 xvideos.com"));

        Assert.False(HostsBlocklistService.IsApplied());
    }
}
