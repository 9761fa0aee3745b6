using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Tormetec.App.Services.Auth;
using Tormetec.App.Services.Protection;

namespace Tormetec.App.Services.Firestore;

/// <summary>
/// Mirrors the signed-in user's cloud state: the membership from <c>customers/{uid}</c> (written
/// only by the billing backend), the streak anchor and this desktop's protection state in
/// <c>users/{uid}</c>. Polls while signed in; events are raised off the UI thread.
/// </summary>
internal sealed class ProtectionSyncService
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    private readonly AuthService _auth;
    private readonly FirestoreBridge _bridge;
    private readonly object _gate = new();
    private CancellationTokenSource? _pollCts;

    public bool MembershipLoaded { get; private set; }
    public bool HasActiveSubscription { get; private set; }
    public DateTime? RemoteProtectionActivatedAtUtc { get; private set; }

    /// <summary>Raised when MembershipLoaded or HasActiveSubscription changes.</summary>
    public event Action? MembershipChanged;
    /// <summary>Raised after each poll that read users/{uid}, and after this service's writes.</summary>
    public event Action? Updated;

    public ProtectionSyncService(AuthService auth, FirestoreBridge bridge)
    {
        _auth = auth;
        _bridge = bridge;
        _auth.StateChanged += OnAuthStateChanged;
    }

    private void OnAuthStateChanged()
    {
        // A new sign-in starts from a clean cache; its first poll runs at once.
        ResetForSignOut();
        if (!_auth.IsSignedIn) return;

        var cts = new CancellationTokenSource();
        lock (_gate) _pollCts = cts;
        _ = Task.Run(() => PollLoopAsync(cts.Token));
    }

    /// <summary>Stops polling and clears the cached values.</summary>
    public void ResetForSignOut()
    {
        lock (_gate)
        {
            _pollCts?.Cancel();
            _pollCts = null;
        }
        MembershipLoaded = false;
        HasActiveSubscription = false;
        RemoteProtectionActivatedAtUtc = null;
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PollOnceAsync(ct).ConfigureAwait(false); }
            catch { /* offline or refused: the cached values stand until the next poll */ }

            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var uid = await RefreshedUidAsync().ConfigureAwait(false);
        if (uid is null) return;

        var customer = await _bridge.GetDocumentAsync($"customers/{uid}").ConfigureAwait(false);
        if (ct.IsCancellationRequested) return;
        var active = HasActiveEntitlement(customer, DateTime.UtcNow);
        var membershipChanged = !MembershipLoaded || active != HasActiveSubscription;
        MembershipLoaded = true;
        HasActiveSubscription = active;
        if (membershipChanged) MembershipChanged?.Invoke();

        var user = await _bridge.GetDocumentAsync($"users/{uid}").ConfigureAwait(false);
        if (ct.IsCancellationRequested) return;
        RemoteProtectionActivatedAtUtc = FirestoreBridge.ReadTimestamp(user, "protectionActivatedAt");
        Updated?.Invoke();
    }

    /// <summary>
    /// Active when at least one entitlement's expires_date is null (a lifetime purchase) or in the
    /// future.
    /// </summary>
    private static bool HasActiveEntitlement(JsonObject? customer, DateTime nowUtc)
    {
        if (customer?["entitlements"]?["mapValue"]?["fields"] is not JsonObject entitlements) return false;
        return entitlements.Any(entitlement =>
        {
            var fields = entitlement.Value?["mapValue"]?["fields"] as JsonObject;
            if (fields?["expires_date"] is not JsonObject expires) return false;
            if (expires.ContainsKey("nullValue")) return true;
            return FirestoreBridge.ReadTimestamp(fields, "expires_date") > nowUtc;
        });
    }

    /// <summary>Creates users/{uid} when it is missing; an existing document is left alone.</summary>
    public async Task EnsureUserDocumentAsync()
    {
        var uid = await RefreshedUidAsync().ConfigureAwait(false);
        if (uid is null) return;
        if (await _bridge.GetDocumentAsync($"users/{uid}").ConfigureAwait(false) is not null) return;

        var session = _auth.Current;
        await _bridge.PatchDocumentAsync($"users/{uid}", new JsonObject
        {
            ["email"] = FirestoreBridge.StringValue(session?.Email),
            ["displayName"] = FirestoreBridge.StringValue(session?.DisplayName),
            ["createdAt"] = FirestoreBridge.TimestampValue(DateTime.UtcNow),
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks this desktop protected. A document without a streak anchor gets startedAtUtc as its
    /// anchor, so a first activation starts the streak; an existing anchor is kept.
    /// </summary>
    public async Task PushDesktopActiveAsync(DateTime startedAtUtc)
    {
        var uid = await RefreshedUidAsync().ConfigureAwait(false);
        if (uid is null) return;

        var user = await _bridge.GetDocumentAsync($"users/{uid}").ConfigureAwait(false);
        var anchor = FirestoreBridge.ReadTimestamp(user, "protectionActivatedAt");
        var fields = new JsonObject
        {
            ["desktopProtectionActive"] = FirestoreBridge.BooleanValue(true),
            ["desktopProtectionStartedAt"] = FirestoreBridge.TimestampValue(startedAtUtc),
            ["desktopUpdatedAt"] = FirestoreBridge.TimestampValue(DateTime.UtcNow),
        };
        if (anchor is null)
        {
            fields["protectionActivatedAt"] = FirestoreBridge.TimestampValue(startedAtUtc);
        }

        await _bridge.PatchDocumentAsync($"users/{uid}", fields).ConfigureAwait(false);
        RemoteProtectionActivatedAtUtc = anchor ?? FirestoreBridge.ReadTimestamp(fields, "protectionActivatedAt");
        Updated?.Invoke();
    }

    /// <summary>Marks this desktop unprotected; completes at once when signed out.</summary>
    public async Task PushDesktopInactiveAsync()
    {
        var uid = await RefreshedUidAsync().ConfigureAwait(false);
        if (uid is null) return;

        await _bridge.PatchDocumentAsync($"users/{uid}", new JsonObject
        {
            ["desktopProtectionActive"] = FirestoreBridge.BooleanValue(false),
            ["desktopUpdatedAt"] = FirestoreBridge.TimestampValue(DateTime.UtcNow),
        }).ConfigureAwait(false);
        Updated?.Invoke();
    }

    /// <summary>Restarts the streak now and records why.</summary>
    public async Task RecordStreakResetAsync(BypassReason reason)
    {
        var uid = await RefreshedUidAsync().ConfigureAwait(false);
        if (uid is null) return;

        var now = DateTime.UtcNow;
        var fields = new JsonObject
        {
            ["protectionActivatedAt"] = FirestoreBridge.TimestampValue(now),
            ["lastStreakResetReason"] = FirestoreBridge.StringValue(reason.ToKey()),
            ["lastStreakResetAt"] = FirestoreBridge.TimestampValue(now),
        };
        await _bridge.PatchDocumentAsync($"users/{uid}", fields).ConfigureAwait(false);
        RemoteProtectionActivatedAtUtc = FirestoreBridge.ReadTimestamp(fields, "protectionActivatedAt");
        Updated?.Invoke();
    }

    /// <summary>The signed-in uid after making sure the id token is fresh; null when signed out.</summary>
    private async Task<string?> RefreshedUidAsync()
    {
        if (!_auth.IsSignedIn) return null;
        await _auth.RefreshIfNeededAsync().ConfigureAwait(false);
        return _auth.Current?.Uid;
    }
}
