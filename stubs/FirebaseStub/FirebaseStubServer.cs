// Stand-in for Firebase sign-in and Firestore, served on 127.0.0.1 only (see Program.cs). Users,
// tokens and documents are kept in memory; tokens are random and remembered.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace FirebaseStub;

public sealed class FirebaseStubServer : IDisposable
{
    /// <summary>The Firebase emulator's admin token: it may read and write every document.</summary>
    public const string OwnerToken = "owner";

    private static readonly Regex DocumentsPath =
        new(@"^/v1/projects/(?<project>[^/]+)/databases/\(default\)/documents/(?<path>.+)$");

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _uidByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _uidByRefreshToken = new();
    private readonly Dictionary<string, string> _uidByIdToken = new();
    private readonly Dictionary<string, JsonObject> _documents = new();

    public FirebaseStubServer(int port)
    {
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
    }

    public string BaseAddress { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            Route(context.Request, response);
        }
        catch (Exception ex)
        {
            WriteError(response, 500, ex.Message);
        }
        finally
        {
            response.Close();
        }
    }

    private void Route(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        if (path == "/desktop-login" && request.HttpMethod == "GET")
            WriteLoginForm(response, request.QueryString["redirect_uri"] ?? "", error: null);
        else if (path == "/desktop-login" && request.HttpMethod == "POST")
            SignIn(ReadForm(request), response);
        else if (path == "/securetoken.googleapis.com/v1/token" && request.HttpMethod == "POST")
            ExchangeRefreshToken(ReadForm(request), response);
        else if (DocumentsPath.Match(path) is { Success: true } match)
            HandleFirestore(request, response, match.Groups["project"].Value, Uri.UnescapeDataString(match.Groups["path"].Value));
        else
            WriteError(response, 404, "Not found");
    }

    // ---------- sign-in ----------

    private static void WriteLoginForm(HttpListenerResponse response, string redirectUri, string? error)
    {
        var html = $"""
            <!DOCTYPE html>
            <html lang="pt-BR"><head><meta charset="utf-8"><title>Entrar (servidor local)</title></head>
            <body>
            <h1>Entrar (servidor local de teste)</h1>
            {(error is null ? "" : $"<p style=\"color:#C42B1C\">{WebUtility.HtmlEncode(error)}</p>")}
            <form method="post" action="/desktop-login">
              <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirectUri)}">
              <label>E-mail <input type="email" name="email"></label><br>
              <label>Nome <input type="text" name="name"></label><br>
              <button type="submit">Entrar</button>
            </form>
            </body></html>
            """;
        Write(response, 200, "text/html; charset=utf-8", html);
    }

    private void SignIn(System.Collections.Specialized.NameValueCollection form, HttpListenerResponse response)
    {
        var email = form["email"]?.Trim() ?? "";
        var name = form["name"]?.Trim() ?? "";
        var redirectUri = form["redirect_uri"] ?? "";
        if (email.Length == 0 || redirectUri.Length == 0)
        {
            WriteLoginForm(response, redirectUri, email.Length == 0 ? "Informe o e-mail." : "redirect_uri ausente.");
            return;
        }

        var refreshToken = NewToken();
        lock (_gate)
        {
            if (!_uidByEmail.TryGetValue(email, out var uid))
            {
                uid = NewToken()[..28].ToLowerInvariant();
                _uidByEmail[email] = uid;
            }
            _uidByRefreshToken[refreshToken] = uid;
        }

        response.StatusCode = 302;
        response.RedirectLocation = $"{redirectUri}?refreshToken={Uri.EscapeDataString(refreshToken)}" +
                                    $"&email={Uri.EscapeDataString(email)}&name={Uri.EscapeDataString(name)}";
    }

    private void ExchangeRefreshToken(System.Collections.Specialized.NameValueCollection form, HttpListenerResponse response)
    {
        string? uid = null;
        var refreshToken = form["refresh_token"] ?? "";
        var idToken = NewToken();
        lock (_gate)
        {
            if (form["grant_type"] == "refresh_token" && _uidByRefreshToken.TryGetValue(refreshToken, out uid))
                _uidByIdToken[idToken] = uid;
        }

        if (uid is null)
        {
            WriteJson(response, 400, new JsonObject { ["error"] = new JsonObject { ["message"] = "INVALID_REFRESH_TOKEN" } });
            return;
        }

        // The response says expires_in 3600, but _uidByIdToken is never pruned, so an ID token
        // from this stub is accepted forever. Real Firebase ID tokens expire after an hour.
        WriteJson(response, 200, new JsonObject
        {
            ["id_token"] = idToken,
            ["refresh_token"] = refreshToken,
            ["expires_in"] = "3600",
            ["user_id"] = uid,
            ["token_type"] = "Bearer",
        });
    }

    // ---------- Firestore ----------

    private void HandleFirestore(HttpListenerRequest request, HttpListenerResponse response, string project, string path)
    {
        var token = request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? header["Bearer ".Length..] : null;
        bool isOwner = token == OwnerToken, known;
        lock (_gate) known = isOwner || (token is not null && _uidByIdToken.ContainsKey(token));
        if (!known)
        {
            WriteError(response, 401, "Missing or invalid token");
            return;
        }

        // Billing data is written by the billing backend alone; for the app it is read-only.
        if (request.HttpMethod != "GET" && path.StartsWith("customers/", StringComparison.Ordinal) && !isOwner)
        {
            WriteError(response, 403, "Missing or insufficient permissions");
            return;
        }

        var isDocument = path.Split('/').Length % 2 == 0;
        lock (_gate)
        {
            switch (request.HttpMethod)
            {
                case "GET" when isDocument:
                    // Documents are keyed by path alone and the project segment is ignored, so
                    // every project name sees the same data. Real Firestore keeps each project's
                    // data apart.
                    if (_documents.TryGetValue(path, out var fields)) WriteJson(response, 200, ToDocument(project, path, fields));
                    else WriteError(response, 404, $"No document to update: {path}");
                    break;
                // Every direct child is returned in one response, and pageSize and pageToken are
                // ignored. Real Firestore pages its list results.
                case "GET":
                    var children = _documents
                        .Where(d => d.Key.StartsWith(path + "/", StringComparison.Ordinal) && !d.Key[(path.Length + 1)..].Contains('/'))
                        .Select(d => (JsonNode)ToDocument(project, d.Key, d.Value));
                    WriteJson(response, 200, new JsonObject { ["documents"] = new JsonArray(children.ToArray()) });
                    break;
                case "PATCH" when isDocument:
                    var mask = request.QueryString.GetValues("updateMask.fieldPaths");
                    var patch = ReadFields(request);
                    var current = mask is null ? new JsonObject() : _documents.GetValueOrDefault(path) ?? new JsonObject();
                    foreach (var field in mask ?? patch.Select(f => f.Key).ToArray())
                    {
                        current.Remove(field);
                        if (patch[field] is { } value) current[field] = value.DeepClone();
                    }
                    _documents[path] = current;
                    WriteJson(response, 200, ToDocument(project, path, current));
                    break;
                case "POST" when !isDocument:
                    // The new document ID is 20 uppercase hex characters. Real Firestore auto IDs
                    // are 20 characters that also include lowercase letters.
                    var created = $"{path}/{NewToken()[..20]}";
                    _documents[created] = ReadFields(request);
                    WriteJson(response, 200, ToDocument(project, created, _documents[created]));
                    break;
                default:
                    WriteError(response, 400, $"Unsupported {request.HttpMethod} on {path}");
                    break;
            }
        }
    }

    /// <summary>
    /// Only name and fields are returned. Real Firestore documents also carry createTime and
    /// updateTime.
    /// </summary>
    private static JsonObject ToDocument(string project, string path, JsonObject fields) => new()
    {
        ["name"] = $"projects/{project}/databases/(default)/documents/{path}",
        ["fields"] = fields.DeepClone(),
    };

    private static JsonObject ReadFields(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(reader.ReadToEnd())?["fields"]?.DeepClone().AsObject() ?? new JsonObject();
    }

    // ---------- helpers ----------

    private static System.Collections.Specialized.NameValueCollection ReadForm(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return HttpUtility.ParseQueryString(reader.ReadToEnd());
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static void WriteError(HttpListenerResponse response, int status, string message) =>
        WriteJson(response, status, new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = status, ["message"] = message },
        });

    private static void WriteJson(HttpListenerResponse response, int status, JsonObject body) =>
        Write(response, status, "application/json; charset=utf-8", body.ToJsonString());

    private static void Write(HttpListenerResponse response, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
