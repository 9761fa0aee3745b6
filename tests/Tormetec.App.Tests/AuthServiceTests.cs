/*
 * Tests AuthService's sign-in, saved session, sign-out, bad callbacks and refused refresh, and
 * tests SingleInstance handing a callback URL from a second instance to the first. The constructor
 * resets app data, so no saved session carries over from one test to the next. Constructing a
 * fresh AuthService plays the part of an app restart.
 */
using Tormetec.App.Services.Auth;
using Xunit;

namespace Tormetec.App.Tests;

public class AuthServiceTests
{
    public AuthServiceTests() => TestEnvironment.ResetAppData();

    [Fact]
    public async Task SignInThroughTheStubForm_SignsInAndSurvivesARestart()
    {
        var auth = new AuthService();
        var changes = 0;
        auth.StateChanged += () => changes++;

        await TestEnvironment.SignInAsync(auth, "ana@example.com");

        Assert.True(auth.IsSignedIn);
        Assert.Equal("ana@example.com", auth.Current!.Email);
        // Signing in must raise StateChanged exactly once.
        Assert.Equal(1, changes);

        var restarted = new AuthService();
        Assert.True(restarted.LoadPersistedSession());
        Assert.Equal(auth.Current.Uid, restarted.Current!.Uid);
    }

    [Fact]
    public async Task SignOut_EndsTheSessionAndNothingIsRestored()
    {
        var auth = new AuthService();
        await TestEnvironment.SignInAsync(auth, "bia@example.com");

        await auth.SignOutAsync();

        Assert.False(auth.IsSignedIn);
        Assert.False(new AuthService().LoadPersistedSession());
    }

    /// <summary>
    /// The three cases are a provider error, a callback without a refresh token, and a refresh
    /// token the server never issued.
    /// </summary>
    [Theory]
    [InlineData("tormetec://callback?error=access_denied")]
    [InlineData("tormetec://callback?email=x%40example.com")]
    [InlineData("tormetec://callback?refreshToken=never-minted")]
    public async Task ABadCallback_RaisesErrorAndStaysSignedOut(string url)
    {
        var auth = new AuthService();
        string? error = null;
        auth.Error += message => error = message;

        await auth.HandleCallbackUrlAsync(url);

        Assert.False(string.IsNullOrEmpty(error));
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task ARefusedRefreshToken_SignsTheUserOut()
    {
        Directory.CreateDirectory(TestEnvironment.TormetecFolder);
        // The ID token expired in 2000, so RefreshIfNeededAsync must use the refresh token. The
        // token endpoint refuses "revoked", and that refusal has to end the session.
        File.WriteAllText(Path.Combine(TestEnvironment.TormetecFolder, "session.json"),
            """{"Uid":"u1","Email":"old@example.com","DisplayName":null,"RefreshToken":"revoked","IdToken":null,"IdTokenExpiresAtUtc":"2000-01-01T00:00:00Z"}""");
        var auth = new AuthService();
        Assert.True(auth.LoadPersistedSession());

        await auth.RefreshIfNeededAsync();

        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task ASecondInstance_HandsTheCallbackToTheFirst()
    {
        var url = await TestEnvironment.SignInCallbackUrlAsync("caio@example.com");
        using var first = new SingleInstance();
        Assert.True(first.IsFirst);
        var received = new TaskCompletionSource<string>();
        first.UrlReceived += u => received.TrySetResult(u);
        first.StartPipeServer();

        using (var second = new SingleInstance())
        {
            Assert.False(second.IsFirst);
            Assert.True(second.TryForwardToPrimary(url));
        }

        var auth = new AuthService();
        // WaitAsync caps the wait at ten seconds, so a lost hand-off fails the test instead of
        // hanging it.
        await auth.HandleCallbackUrlAsync(await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("caio@example.com", auth.Current?.Email);
    }
}
