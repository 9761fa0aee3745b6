using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Tormetec.App.Services.Auth;
using Tormetec.App.Services.Protection;

namespace Tormetec.App.Services.Firestore;

/// <summary>
/// Stores feedback from the "Enviar Sugestão" window as a document in <c>suggestions</c>.
/// </summary>
internal sealed class UserSuggestionService
{
    public enum SubmitResult { Ok, Empty, NotSignedIn }

    private readonly AuthService _auth;
    private readonly FirestoreBridge _bridge;

    public UserSuggestionService(AuthService auth, FirestoreBridge bridge)
    {
        _auth = auth;
        _bridge = bridge;
    }

    /// <summary>A failed request throws; the window shows its message.</summary>
    public async Task<SubmitResult> SubmitAsync(string text)
    {
        // Null counts as empty, and whitespace-only text gives Empty; only the trimmed text is
        // stored.
        var trimmed = text?.Trim() ?? string.Empty;
        // Blank text is checked before the session, so it gives Empty even when signed out.
        if (trimmed.Length == 0) return SubmitResult.Empty;

        var session = _auth.Current;
        if (session is null) return SubmitResult.NotSignedIn;

        await _bridge.CreateDocumentAsync("suggestions", new JsonObject
        {
            ["uid"] = FirestoreBridge.StringValue(session.Uid),
            ["email"] = FirestoreBridge.StringValue(session.Email),
            ["text"] = FirestoreBridge.StringValue(trimmed),
            ["platform"] = FirestoreBridge.StringValue("windows"),
            ["appVersion"] = FirestoreBridge.StringValue(AppIdentity.Version),
            ["createdAt"] = FirestoreBridge.TimestampValue(DateTime.UtcNow),
        }).ConfigureAwait(false);
        return SubmitResult.Ok;
    }
}
