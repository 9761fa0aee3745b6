using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Threading;
using Tormetec.App.Configuration;

namespace Tormetec.App.Services.Firestore;

/// <summary>
/// A small Firestore REST v1 client. Documents are read and written as Firestore's typed
/// <c>fields</c> JSON; every call carries the signed-in user's id token, which AuthService hands
/// over. With FIRESTORE_EMULATOR_HOST set, calls go to that emulator instead of Google.
/// </summary>
internal sealed class FirestoreBridge : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private string? _documentsBase;
    private volatile string? _idToken;

    /// <summary>
    /// The REST transport needs no UI thread, so the dispatcher App passes is not used.
    /// </summary>
    public FirestoreBridge(Dispatcher dispatcher)
    {
    }

    private string DocumentsBase => _documentsBase ??= BuildDocumentsBase();

    /// <summary>Resolves the config and base address ahead of the first call.</summary>
    public Task InitializeAsync()
    {
        _ = DocumentsBase;
        return Task.CompletedTask;
    }

    /// <summary>Null signs the calls out; they then fail as unauthenticated.</summary>
    public void SetIdToken(string? idToken) => _idToken = idToken;

    /// <summary>The document's fields, or null when the document does not exist.</summary>
    public async Task<JsonObject?> GetDocumentAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadFieldsAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the given fields and leaves the others alone (the update mask names exactly these
    /// fields). Creates the document when it is missing.
    /// </summary>
    public async Task PatchDocumentAsync(string path, JsonObject fields)
    {
        var mask = string.Join("&", fields.Select(f => "updateMask.fieldPaths=" + Uri.EscapeDataString(f.Key)));
        using var response = await SendAsync(HttpMethod.Patch, $"{path}?{mask}", fields).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Creates a document with a generated id in the collection.</summary>
    public async Task CreateDocumentAsync(string collection, JsonObject fields)
    {
        using var response = await SendAsync(HttpMethod.Post, collection, fields).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public static JsonObject StringValue(string? value) =>
        value is null ? NullValue() : new JsonObject { ["stringValue"] = value };

    public static JsonObject BooleanValue(bool value) => new() { ["booleanValue"] = value };

    public static JsonObject TimestampValue(DateTime utc) => new()
    {
        // Microseconds, the precision Firestore keeps.
        ["timestampValue"] = utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),
    };

    public static JsonObject NullValue() => new() { ["nullValue"] = null };

    /// <summary>The field's timestamp, or null when the field is missing, null or not a timestamp.</summary>
    public static DateTime? ReadTimestamp(JsonObject? fields, string name)
    {
        var raw = fields?[name]?["timestampValue"]?.GetValue<string>();
        return raw is not null && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed : null;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativePath, JsonObject? fields)
    {
        using var request = new HttpRequestMessage(method, $"{DocumentsBase}/{relativePath}");
        if (_idToken is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (fields is not null)
        {
            // The caller's object is copied, so the same instance can be sent again.
            request.Content = new StringContent(new JsonObject { ["fields"] = fields.DeepClone() }.ToJsonString(),
                System.Text.Encoding.UTF8, "application/json");
        }

        var response = await _http.SendAsync(request).ConfigureAwait(false);
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound) return response;
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new HttpRequestException($"Firestore {(int)response.StatusCode}: {body}", null, response.StatusCode);
        }
    }

    private static async Task<JsonObject> ReadFieldsAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonNode.Parse(body)?["fields"]?.AsObject() ?? new JsonObject();
    }

    private static string BuildDocumentsBase()
    {
        var projectId = FirebaseConfig.Current.ProjectId;
        var emulator = Environment.GetEnvironmentVariable("FIRESTORE_EMULATOR_HOST");
        var host = string.IsNullOrEmpty(emulator) ? "https://firestore.googleapis.com" : $"http://{emulator}";
        return $"{host}/v1/projects/{projectId}/databases/(default)/documents";
    }

    public void Dispose() => _http.Dispose();
}
