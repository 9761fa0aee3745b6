using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// <see cref="ProtectedSettings"/> as a JSON file signed with <see cref="IntegrityService"/>: the
/// fields in their declared order are signed, and the signature is stored beside them as "hmac".
/// </summary>
internal static class ProtectedSettingsStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormetec", "protected-settings.json");

    /// <summary>
    /// A missing file is a fresh store; an unparseable file or a signature mismatch is tampering.
    /// </summary>
    public static (ProtectedSettings Settings, bool Tampered) Load()
    {
        if (!File.Exists(FilePath)) return (new ProtectedSettings(), false);

        try
        {
            var root = JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();
            var hmac = root["hmac"]?.GetValue<string>();
            root.Remove("hmac");
            var settings = root.Deserialize<ProtectedSettings>()!;

            // The payload is the re-serialised settings, so any edited value changes the signed
            // bytes.
            return IntegrityService.Verify(JsonSerializer.Serialize(settings), hmac!)
                ? (settings, false)
                : (new ProtectedSettings(), true);
        }
        catch
        {
            return (new ProtectedSettings(), true);
        }
    }

    public static void Save(ProtectedSettings settings)
    {
        try
        {
            var unsigned = JsonSerializer.Serialize(settings);
            var root = JsonNode.Parse(unsigned)!.AsObject();
            root["hmac"] = IntegrityService.Sign(unsigned);

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, root.ToJsonString());
        }
        catch { /* swallowed */ }
    }
}
