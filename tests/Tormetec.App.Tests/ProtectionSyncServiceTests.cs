/*
 * Tests how the sync service reads membership and writes desktop state against the stub Firestore,
 * wired like the app. Sign-in goes through the stub's redirect flow. Data that a billing backend
 * or another client would write is placed directly with the owner token. Reads use the owner token
 * too, so assertions see the stored documents rather than the service's own view of them.
 */
using System.Windows.Threading;
using Tormetec.App.Services.Auth;
using Tormetec.App.Services.Firestore;
using Xunit;

namespace Tormetec.App.Tests;

public class ProtectionSyncServiceTests
{
    private readonly AuthService _auth = new();
    private readonly FirestoreBridge _bridge = new(new Dispatcher());
    private readonly ProtectionSyncService _sync;

    public ProtectionSyncServiceTests()
    {
        TestEnvironment.ResetAppData();
        // Wired as App.OnStartup wires them.
        _auth.AttachBridge(_bridge);
        _sync = new ProtectionSyncService(_auth, _bridge);
    }

    private async Task SignInAndAwaitMembershipAsync(string email)
    {
        var loaded = new TaskCompletionSource();
        // The handler is attached before sign-in so an early event is not missed, and TrySetResult
        // tolerates the event being raised more than once.
        _sync.MembershipChanged += () => loaded.TrySetResult();
        await TestEnvironment.SignInAsync(_auth, email);
        // If the membership never loads, the wait throws after ten seconds instead of hanging the
        // run.
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static async Task<string> UidOfAsync(string email)
    {
        // A separate AuthService finds the uid without signing in the fixture's _auth, so
        // membership has not loaded yet when the entitlement is written; this relies on the stub
        // giving the same email the same uid.
        var auth = new AuthService();
        await TestEnvironment.SignInAsync(auth, email);
        return auth.Current!.Uid;
    }

    [Fact]
    public async Task AnUnpaidUser_IsLoadedWithoutASubscription()
    {
        await SignInAndAwaitMembershipAsync("unpaid@example.com");

        Assert.True(_sync.MembershipLoaded);
        Assert.False(_sync.HasActiveSubscription);
    }

    [Theory]
    [InlineData(30, true)]
    [InlineData(-1, false)]
    public async Task AnEntitlement_IsActiveUntilItExpires(int expiresInDays, bool active)
    {
        // Putting the day count in the email gives each case its own user, for example "paid30"
        // and "paid-1", so one case's entitlement cannot affect the other.
        var email = $"paid{expiresInDays}@example.com";
        var expires = DateTime.UtcNow.AddDays(expiresInDays).ToString("yyyy-MM-ddTHH:mm:ssZ");
        await TestEnvironment.WriteAsOwnerAsync($"customers/{await UidOfAsync(email)}",
            """{"entitlements":{"mapValue":{"fields":{"premium":{"mapValue":{"fields":{"expires_date":{"timestampValue":"EXPIRES"}}}}}}}}"""
                .Replace("EXPIRES", expires));

        await SignInAndAwaitMembershipAsync(email);

        Assert.True(_sync.MembershipLoaded);
        Assert.Equal(active, _sync.HasActiveSubscription);
    }

    [Fact]
    public async Task DesktopState_IsPushedAndTheFirstActivationAnchorsTheStreak()
    {
        await TestEnvironment.SignInAsync(_auth, "desk@example.com");
        var path = $"users/{_auth.Current!.Uid}";
        var startedAt = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        await _sync.PushDesktopActiveAsync(startedAt);
        var doc = await TestEnvironment.ReadAsOwnerAsync(path);
        Assert.True(doc!["fields"]!["desktopProtectionActive"]!["booleanValue"]!.GetValue<bool>());
        Assert.Equal(startedAt, _sync.RemoteProtectionActivatedAtUtc);

        // A later start time does not move the anchor once it is set.
        await _sync.PushDesktopActiveAsync(startedAt.AddDays(3));
        Assert.Equal(startedAt, _sync.RemoteProtectionActivatedAtUtc);

        await _sync.PushDesktopInactiveAsync();
        doc = await TestEnvironment.ReadAsOwnerAsync(path);
        Assert.False(doc!["fields"]!["desktopProtectionActive"]!["booleanValue"]!.GetValue<bool>());
    }

    [Fact]
    public async Task EnsureUserDocument_CreatesAMissingDocumentAndKeepsAnExistingOne()
    {
        // A fresh random address ensures the user document does not exist yet, even though the
        // stub keeps its data for the whole run.
        await TestEnvironment.SignInAsync(_auth, $"seed{Guid.NewGuid():N}@example.com");
        var path = $"users/{_auth.Current!.Uid}";
        await _sync.EnsureUserDocumentAsync();
        var created = (await TestEnvironment.ReadAsOwnerAsync(path))!["fields"]!.AsObject();
        Assert.Equal(_auth.Current.Email, created["email"]!["stringValue"]!.GetValue<string>());

        await TestEnvironment.WriteAsOwnerAsync(path, """{"email":{"stringValue":"kept@example.com"}}""");
        await _sync.EnsureUserDocumentAsync();

        var kept = (await TestEnvironment.ReadAsOwnerAsync(path))!["fields"]!.AsObject();
        Assert.Equal("kept@example.com", kept["email"]!["stringValue"]!.GetValue<string>());
        // A missing createdAt shows that the second call left the existing document alone rather
        // than seeding it again.
        Assert.False(kept.ContainsKey("createdAt"));
    }

    [Fact]
    public async Task ASuggestion_IsStoredTrimmedAndBlankOrSignedOutIsRefused()
    {
        var suggestions = new UserSuggestionService(_auth, _bridge);
        Assert.Equal(UserSuggestionService.SubmitResult.NotSignedIn, await suggestions.SubmitAsync("Olá"));

        await TestEnvironment.SignInAsync(_auth, "ideas@example.com");
        Assert.Equal(UserSuggestionService.SubmitResult.Empty, await suggestions.SubmitAsync("   "));
        // The unique text picks this suggestion out of the shared collection, and the surrounding
        // spaces check that the stored text is trimmed.
        var text = $"Modo escuro {Guid.NewGuid():N}";
        Assert.Equal(UserSuggestionService.SubmitResult.Ok, await suggestions.SubmitAsync($"  {text}  "));

        var stored = (await TestEnvironment.ReadAsOwnerAsync("suggestions"))!["documents"]!.AsArray()
            .Select(d => d!["fields"]!)
            .Single(f => f["text"]!["stringValue"]!.GetValue<string>() == text);
        Assert.Equal(_auth.Current!.Uid, stored["uid"]!["stringValue"]!.GetValue<string>());
    }
}
