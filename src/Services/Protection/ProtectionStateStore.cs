using System.IO;
using System.Text.Json;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// A null StartedAtUtc means no protection session is active.
/// </summary>
internal sealed class ProtectionState
{
    public DateTime? StartedAtUtc { get; set; }
}

internal static class ProtectionStateStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormetec", "protection-state.json");

    /// <summary>A new state when the file is missing or unreadable.</summary>
    public static ProtectionState Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ProtectionState>(File.ReadAllText(FilePath)) ?? new ProtectionState();
        }
        catch { /* unreadable: start over */ }
        return new ProtectionState();
    }

    public static void Save(ProtectionState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
        catch { /* swallowed */ }
    }

    /// <summary>
    /// Keeps an existing start instant, so a re-apply does not reset the streak anchor; otherwise
    /// starts the session now and saves it.
    /// </summary>
    public static DateTime EnsureStartedAt(ProtectionState state)
    {
        if (state.StartedAtUtc is { } startedAt) return startedAt;
        var now = DateTime.UtcNow;
        state.StartedAtUtc = now;
        Save(state);
        return now;
    }
}
