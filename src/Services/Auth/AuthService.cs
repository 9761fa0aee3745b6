using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using Tormetec.App.Configuration;
using Tormetec.App.Services.Firestore;

namespace Tormetec.App.Services.Auth;

/// <summary>
/// A signed-in Firebase user. The refresh token is long-lived; the id token authorises Firestore
/// calls until <see cref="IdTokenExpiresAtUtc"/>.
/// </summary>
public sealed record AuthSession(
    string Uid,
    string? Email,
    string? DisplayName,
    string RefreshToken,
    string? IdToken,
    DateTime IdTokenExpiresAtUtc);

/// <summary>
/// Browser sign-in: the sign-in page redirects to tormetec://callback with a Firebase refresh
/// token, which is exchanged for an id token at Firebase's token endpoint. The session is kept in
/// %AppData%\Tormetec\session.json. With FIREBASE_AUTH_EMULATOR_HOST set, the sign-in page and
/// the token endpoint are served by that host instead.
/// </summary>
public sealed class AuthService
{
    private const string RedirectUri = "tormetec://callback";
    /// <summary>An id token that expires within this margin is refreshed before use.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private FirestoreBridge? _bridge;

    public AuthSession? Current { get; private set; }
    public bool IsSignedIn => Current is not null;

    /// <summary>Raised on sign-in, restore and sign-out, possibly off the UI thread.</summary>
    public event Action? StateChanged;
    /// <summary>Carries a pt-BR message for the login window.</summary>
    public event Action<string>? Error;

    private static string SessionPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormetec", "session.json");

    /// <summary>From now on the bridge gets the current id token whenever it changes.</summary>
    internal void AttachBridge(FirestoreBridge bridge)
    {
        _bridge = bridge;
        bridge.SetIdToken(Current?.IdToken);
    }

    public bool LoadPersistedSession()
    {
        try
        {
            if (!File.Exists(SessionPath)) return false;
            var session = JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(SessionPath));
            if (session is null || string.IsNullOrEmpty(session.Uid) || string.IsNullOrEmpty(session.RefreshToken))
                return false;
            SetCurrent(session);
        }
        catch
        {
            return false;
        }

        StateChanged?.Invoke();
        return true;
    }

    public void StartSignIn()
    {
        try
        {
            var url = $"{SignInPageUrl()}?redirect_uri={Uri.EscapeDataString(RedirectUri)}";
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Error?.Invoke($"Não foi possível abrir o navegador. ({ex.Message})");
        }
    }

    public async Task HandleCallbackUrlAsync(string url)
    {
        AuthSession? session;
        try
        {
            var query = HttpUtility.ParseQueryString(new Uri(url).Query);
            if (!string.IsNullOrEmpty(query["error"]))
            {
                Error?.Invoke($"O login não foi concluído ({query["error"]}).");
                return;
            }

            var refreshToken = query["refreshToken"];
            if (string.IsNullOrEmpty(refreshToken))
            {
                Error?.Invoke("O login não retornou uma sessão válida. Tente novamente.");
                return;
            }

            session = await ExchangeAsync(refreshToken, query["email"], query["name"]).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Error?.Invoke($"Não foi possível concluir o login. ({ex.Message})");
            return;
        }

        if (session is null)
        {
            Error?.Invoke("O login foi recusado ou expirou. Tente novamente.");
            return;
        }

        SetCurrent(session);
        Save(session);
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Refreshes a missing or soon-expiring id token. A refused refresh token signs the user out;
    /// a network error keeps the session and reaches the caller.
    /// </summary>
    public async Task RefreshIfNeededAsync()
    {
        var session = Current;
        if (session is null) return;
        if (session.IdToken is not null && session.IdTokenExpiresAtUtc - DateTime.UtcNow > RefreshMargin) return;

        var refreshed = await ExchangeAsync(session.RefreshToken, session.Email, session.DisplayName).ConfigureAwait(false);
        // A sign-out or another sign-in during the request makes this answer stale.
        if (!ReferenceEquals(Current, session)) return;
        if (refreshed is null)
        {
            await SignOutAsync().ConfigureAwait(false);
            return;
        }

        SetCurrent(refreshed);
        Save(refreshed);
    }

    public Task SignOutAsync()
    {
        SetCurrent(null);
        try { File.Delete(SessionPath); }
        catch { /* best-effort */ }
        StateChanged?.Invoke();
        return Task.CompletedTask;
    }

    private void SetCurrent(AuthSession? session)
    {
        Current = session;
        _bridge?.SetIdToken(session?.IdToken);
    }

    private static void Save(AuthSession session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(session));
        }
        catch { /* the session then lasts until exit */ }
    }

    /// <summary>
    /// Trades a refresh token for an id token; null when the endpoint refuses the refresh token
    /// (Firebase answers 400 for a revoked, expired or unknown one).
    /// </summary>
    private static async Task<AuthSession?> ExchangeAsync(string refreshToken, string? email, string? displayName)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        });
        using var response = await Http.PostAsync(TokenEndpoint(), content).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.BadRequest) return null;
        response.EnsureSuccessStatusCode();

        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))!;
        var expiresIn = int.Parse(json["expires_in"]!.GetValue<string>(), CultureInfo.InvariantCulture);
        return new AuthSession(
            json["user_id"]!.GetValue<string>(),
            email,
            displayName,
            json["refresh_token"]!.GetValue<string>(),
            json["id_token"]!.GetValue<string>(),
            DateTime.UtcNow.AddSeconds(expiresIn));
    }

    private static string? EmulatorHost() =>
        Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST") is { Length: > 0 } host ? host : null;

    private static string SignInPageUrl() => EmulatorHost() is { } host
        ? $"http://{host}/desktop-login"
        : "https://www.product-site.example/desktop-login";

    private static string TokenEndpoint()
    {
        var key = Uri.EscapeDataString(FirebaseConfig.Current.ApiKey);
        return EmulatorHost() is { } host
            ? $"http://{host}/securetoken.googleapis.com/v1/token?key={key}"
            : $"https://securetoken.googleapis.com/v1/token?key={key}";
    }
}
