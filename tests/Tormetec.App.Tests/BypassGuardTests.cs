/*
 * Exercises the startup bypass check against real files in an emptied app-data folder, one
 * scenario per test. A first run records the build identity. A heartbeat older than the stale
 * threshold reports a force-kill unless a clean-shutdown marker was written. An unsigned edit to
 * either protected file reports an integrity violation. A confirmed reset records its reason
 * locally and moves the cloud anchor to now. Most tests call CheckOnStartup first so the identity
 * and settings files exist before they are altered.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Tormetec.App.Services.Auth;
using Tormetec.App.Services.Firestore;
using Tormetec.App.Services.Protection;
using Xunit;

namespace Tormetec.App.Tests;

public class BypassGuardTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from an empty Tormetec
    /// folder.
    /// </summary>
    public BypassGuardTests() => TestEnvironment.ResetAppData();

    private static string FileIn(string name) => Path.Combine(TestEnvironment.TormetecFolder, name);

    /// <summary>A validly signed heartbeat of this boot whose last beat lies in the past.</summary>
    private static void WriteHeartbeatFrom(DateTime lastBeatUtc)
    {
        HeartbeatService.WriteNow();
        var root = JsonNode.Parse(File.ReadAllText(FileIn("heartbeat.json")))!.AsObject();
        root["lastHeartbeatUtc"] = lastBeatUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // The hmac is removed before signing because the signature is taken over the object
        // without it; it is then added back with the new value, so the file passes verification
        // while carrying an old beat.
        root.Remove("hmac");
        root["hmac"] = IntegrityService.Sign(root.ToJsonString());
        File.WriteAllText(FileIn("heartbeat.json"), root.ToJsonString());
    }

    private static void Edit(string name, string from, string to)
    {
        var text = File.ReadAllText(FileIn(name));
        // Fails the test if the expected text is absent, so a format change cannot leave the file
        // untouched and the test passing for the wrong reason.
        Assert.Contains(from, text);
        File.WriteAllText(FileIn(name), text.Replace(from, to));
    }

    [Fact]
    public void AFirstRun_RecordsTheIdentityAndReportsNothing()
    {
        Assert.Null(BypassDetector.CheckOnStartup());

        var (settings, tampered) = ProtectedSettingsStore.Load();
        Assert.False(tampered);
        Assert.Equal(AppIdentity.Version, settings.LastBuildVersion);
    }

    [Fact]
    public void AStaleHeartbeatInThisBoot_IsAForceKillUnlessTheAppShutDownCleanly()
    {
        BypassDetector.CheckOnStartup();
        // One minute past the threshold keeps the beat clearly stale even if the clock moves a
        // little during the test.
        var stale = DateTime.UtcNow - HeartbeatService.StaleThreshold - TimeSpan.FromMinutes(1);

        WriteHeartbeatFrom(stale);
        Assert.Equal(BypassReason.AppForceKilled, BypassDetector.CheckOnStartup());

        // The heartbeat is rewritten so the second half starts from the same stale state, and only
        // the shutdown marker differs.
        WriteHeartbeatFrom(stale);
        CleanShutdownMarker.Write();
        Assert.Null(BypassDetector.CheckOnStartup());
    }

    [Theory]
    [InlineData("heartbeat.json", "exeVersion")]
    [InlineData("protected-settings.json", "LastBuildVersion")]
    public void AHandEditedFile_IsAnIntegrityViolation(string file, string field)
    {
        BypassDetector.CheckOnStartup();
        HeartbeatService.WriteNow();

        // The search text has no whitespace around the colon, so it only matches if the file was
        // written as compact JSON; the value changes without re-signing.
        Edit(file, $"\"{field}\":\"{AppIdentity.Version}\"", $"\"{field}\":\"9.9.9.9\"");

        Assert.Equal(BypassReason.IntegrityViolation, BypassDetector.CheckOnStartup());
    }

    [Fact]
    public async Task AConfirmedReset_IsRecordedLocallyAndMovesTheCloudAnchor()
    {
        var auth = new AuthService();
        var bridge = new FirestoreBridge(new Dispatcher());
        auth.AttachBridge(bridge);
        var sync = new ProtectionSyncService(auth, bridge);
        await TestEnvironment.SignInAsync(auth, "reset@example.com");
        // Sets an anchor well in the past, so the reset can only pass if it replaces the anchor
        // with the current time.
        await sync.PushDesktopActiveAsync(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        await StreakManager.ResetStreakAsync(BypassReason.AppForceKilled, sync);

        Assert.Equal("app_force_killed", ProtectedSettingsStore.Load().Settings.LastResetReason);
        var fields = (await TestEnvironment.ReadAsOwnerAsync($"users/{auth.Current!.Uid}"))!["fields"]!.AsObject();
        var anchor = FirestoreBridge.ReadTimestamp(fields, "protectionActivatedAt");
        // The anchor must fall within the last minute, and the sync service's cached copy must
        // match what the server stored.
        Assert.InRange(anchor!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Equal(anchor, sync.RemoteProtectionActivatedAtUtc);
    }

    [Fact]
    public void EnsureStartedAt_KeepsAnEarlierInstantAndOtherwiseStartsNow()
    {
        var earlier = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(earlier, ProtectionStateStore.EnsureStartedAt(new ProtectionState { StartedAtUtc = earlier }));

        // Starting from freshly loaded state, the call picks a start time and saves it; reloading
        // and calling again returns that same instant instead of a newer one.
        var started = ProtectionStateStore.EnsureStartedAt(ProtectionStateStore.Load());
        Assert.Equal(started, ProtectionStateStore.Load().StartedAtUtc);
        Assert.Equal(started, ProtectionStateStore.EnsureStartedAt(ProtectionStateStore.Load()));
    }
}
