using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FirebaseStub;
using Tormetec.App.Services.Auth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tormetec.App.Tests;

/// <summary>
/// One stub server for the whole run, with both emulator settings pointed at it, and %AppData%
/// pointed at a temp folder (on Linux, ApplicationData follows XDG_CONFIG_HOME).
/// </summary>
internal static class TestEnvironment
{
    public static readonly string AppDataRoot = Path.Combine(Path.GetTempPath(), "tormetec-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly FirebaseStubServer Stub;
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    static TestEnvironment()
    {
        // GetFolderPath answers "" for a folder that does not exist.
        Directory.CreateDirectory(AppDataRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataRoot);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Stub = new FirebaseStubServer(port);
        Stub.Start();
        var host = $"127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", host);
        Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", host);
    }

    public static string TormetecFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormetec");

    /// <summary>Starts every test from an empty %AppData%\Tormetec.</summary>
    public static void ResetAppData()
    {
        Assert.StartsWith(AppDataRoot, TormetecFolder);
        if (Directory.Exists(TormetecFolder)) Directory.Delete(TormetecFolder, recursive: true);
    }

    /// <summary>The tormetec://callback URL the stub's sign-in form redirects to.</summary>
    public static async Task<string> SignInCallbackUrlAsync(string email)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email,
            ["name"] = "Test User",
            ["redirect_uri"] = "tormetec://callback",
        });
        using var response = await Http.PostAsync(Stub.BaseAddress + "desktop-login", form);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!.OriginalString;
    }

    public static async Task SignInAsync(AuthService auth, string email) =>
        await auth.HandleCallbackUrlAsync(await SignInCallbackUrlAsync(email));

    /// <summary>Reads a document's fields as the emulator's owner; null when it does not exist.</summary>
    public static async Task<JsonObject?> ReadAsOwnerAsync(string path)
    {
        using var response = await Http.SendAsync(OwnerRequest(HttpMethod.Get, path));
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
    }

    /// <summary>Replaces a document as the emulator's owner (the way a billing backend writes).</summary>
    public static async Task WriteAsOwnerAsync(string path, string fieldsJson)
    {
        var request = OwnerRequest(HttpMethod.Patch, path);
        request.Content = new StringContent($"{{\"fields\":{fieldsJson}}}", Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    private static HttpRequestMessage OwnerRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, $"{Stub.BaseAddress}v1/projects/demo-tormetec/databases/(default)/documents/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", FirebaseStubServer.OwnerToken);
        return request;
    }
}
