using System.IO;
using System.Linq;
using System.Reflection;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// Keeps one marked block of <c>0.0.0.0 domain</c> lines in the Windows hosts file; every other
/// line stays as it was. Writing needs Administrator.
/// </summary>
internal static class HostsBlocklistService
{
    private const string BeginMarker = "# BEGIN Tormetec blocklist";
    private const string EndMarker = "# END Tormetec blocklist";
    private const string DomainListResource = "Tormetec.App.hosts-blocklist.txt";

    private static string HostsPath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>
    /// The embedded list is read and parsed once per process, on first use.
    /// </summary>
    private static readonly Lazy<string[]> BlockLines = new(LoadBlockLines);

    public static bool IsApplied()
    {
        try
        {
            var lines = File.ReadAllLines(HostsPath).Select(l => l.Trim()).ToList();
            var (start, end) = FindBlock(lines);
            // Lines are trimmed, so indentation does not matter. Every listed line must lie
            // between the markers; end > start also requires both markers, END after BEGIN. A
            // missing or unreadable file counts as not applied.
            return end > start && BlockLines.Value.All(lines.GetRange(start, end - start).Contains);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Replaces the marked block, or appends it when there is none.</summary>
    public static void Apply()
    {
        var lines = File.Exists(HostsPath) ? File.ReadAllLines(HostsPath).ToList() : new List<string>();
        var block = new List<string> { BeginMarker };
        block.AddRange(BlockLines.Value);
        block.Add(EndMarker);

        // The trimmed copy is used only to find indexes; it has one entry per line, so they match
        // lines, and the lines written back keep their spacing.
        var (start, end) = FindBlock(lines.Select(l => l.Trim()).ToList());
        if (end > start)
        {
            // Removes BEGIN through END inclusive, then inserts the fresh block at the same place.
            lines.RemoveRange(start, end - start + 1);
            lines.InsertRange(start, block);
        }
        else
        {
            lines.AddRange(block);
        }

        File.WriteAllLines(HostsPath, lines);
    }

    private static (int Start, int End) FindBlock(List<string> lines)
    {
        var start = lines.IndexOf(BeginMarker);
        // END is searched only from BEGIN onward; without BEGIN both are -1, so Apply appends.
        return (start, start < 0 ? -1 : lines.IndexOf(EndMarker, start));
    }

    private static string[] LoadBlockLines()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(DomainListResource)
            ?? throw new InvalidOperationException($"Embedded resource '{DomainListResource}' missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(domain => "0.0.0.0 " + domain)
            .ToArray();
    }
}
