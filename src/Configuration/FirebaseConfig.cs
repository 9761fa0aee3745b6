/*
 * Loads the Firebase client settings once per process from a JSON resource embedded in the
 * assembly and shares that single instance through Current. The first read of Current runs Load,
 * and because Lazy caches a thrown exception, a failed load rethrows on every later read.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tormetec.App.Configuration;

internal sealed class FirebaseConfig
{
    /// <summary>
    /// With the default thread-safety mode, Lazy runs Load at most once, even when several threads
    /// read Current at the same time.
    /// </summary>
    private static readonly Lazy<FirebaseConfig> _instance = new(Load);
    public static FirebaseConfig Current => _instance.Value;

    /// <summary>
    /// System.Text.Json matches names case-sensitively by default, so these attributes are what
    /// bind the camelCase JSON keys to the properties.
    /// </summary>
    [JsonPropertyName("projectId")]     public string ProjectId  { get; set; } = string.Empty;
    [JsonPropertyName("apiKey")]        public string ApiKey     { get; set; } = string.Empty;
    [JsonPropertyName("clientId")]      public string ClientId   { get; set; } = string.Empty;
    [JsonPropertyName("gcmSenderId")]   public string GcmSenderId { get; set; } = string.Empty;

    private static FirebaseConfig Load()
    {
        var asm = Assembly.GetExecutingAssembly();
        // A null stream means no resource with this exact manifest name is embedded.
        using var stream = asm.GetManifestResourceStream("Tormetec.App.firebase-config.json")
            ?? throw new InvalidOperationException(
                "Embedded resource 'Tormetec.App.firebase-config.json' missing. " +
                "Verify EmbeddedResource entry in Tormetec.App.csproj.");
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        // Deserialize returns null only for the JSON literal null; other parse errors throw
        // JsonException from Deserialize itself.
        var cfg  = JsonSerializer.Deserialize<FirebaseConfig>(json)
            ?? throw new InvalidOperationException("firebase-config.json is empty or malformed.");
        // Only these two keys are required; ClientId and GcmSenderId may stay empty.
        if (string.IsNullOrEmpty(cfg.ApiKey) || string.IsNullOrEmpty(cfg.ProjectId))
            throw new InvalidOperationException("firebase-config.json missing apiKey or projectId.");
        return cfg;
    }
}
