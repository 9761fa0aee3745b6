using System;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// Classifies how the previous run ended. Every path re-stamps the current identity so the next
/// launch compares against this run.
/// </summary>
internal static class BypassDetector
{
    /// <summary>
    /// Window after a fresh boot during which we treat "no heartbeat" as the user's first
    /// run after Windows turned on, not a bypass. Covers autostart settle-time.
    /// </summary>
    private static readonly TimeSpan PostBootGrace = TimeSpan.FromMinutes(5);

    public static BypassReason? CheckOnStartup()
    {
        // Consumed up front so the marker counts for exactly one launch, even when an earlier
        // branch returns.
        var cleanShutdownBoot = CleanShutdownMarker.ConsumeBootTime();
        var bootedCleanly = cleanShutdownBoot is { } cleanBoot
                            && BootTimeProvider.IsSameBoot(cleanBoot, BootTimeProvider.GetCurrentBootTimeUtc());

        // Seed empty stores with the current identity so external tampering is detectable
        // on the first subsequent launch.
        var (settings, settingsTampered) = ProtectedSettingsStore.Load();
        // A fresh, untampered store has no baseline to compare with, so the first run only records
        // one.
        if (settings.LastBuildVersion == null && settings.LastKnownBootTimeUtc == null
            && !settingsTampered)
        {
            StampCurrentIdentity(settings);
            return null;
        }

        // Build-change detection. We compare BOTH the assembly version AND the EXE
        // last-write timestamp; either changing means a different binary is running.
        // The mtime catches a swapped binary that keeps the same assembly version.
        var buildVersionChanged = !settingsTampered
            && settings.LastBuildVersion != AppIdentity.Version;
        // A null stored mtime always counts as changed, forcing a re-stamp.
        var exeChanged = !settingsTampered &&
            (settings.LastExeMtimeUtc?.ToUniversalTime() != AppIdentity.ExeMtimeUtc);
        if (buildVersionChanged || exeChanged)
        {
            // A new binary resets trust: the secret rotates and old heartbeats are discarded
            // rather than reported as a bypass.
            IntegrityService.RotateSecret();
            HeartbeatService.Delete();
            StampCurrentIdentity(settings);
            return null;
        }

        if (settingsTampered)
        {
            IntegrityService.RotateSecret();
            HeartbeatService.Delete();
            // Tampered settings are replaced by a fresh record instead of reusing any loaded
            // values.
            StampCurrentIdentity(new ProtectedSettings());
            return BypassReason.IntegrityViolation;
        }

        var (heartbeat, heartbeatTampered) = HeartbeatService.Load();
        if (heartbeatTampered)
        {
            HeartbeatService.Delete();
            StampCurrentIdentity(settings);
            return BypassReason.IntegrityViolation;
        }

        var currentBoot = BootTimeProvider.GetCurrentBootTimeUtc();
        var uptime = BootTimeProvider.GetUptime();

        if (heartbeat is null)
        {
            // No prior heartbeat. Decide between first run since a fresh boot vs. a true bypass:
            // if we see a recorded boot time from a previous session and the OS uptime is past
            // the grace window, then the process was stopped before a heartbeat could land.
            // A clean-shutdown marker from this boot rules that out.
            if (settings.LastKnownBootTimeUtc != null && uptime > PostBootGrace && !bootedCleanly)
            {
                StampCurrentIdentity(settings);
                return BypassReason.AppDowntimeAfterBoot;
            }

            StampCurrentIdentity(settings);
            return null;
        }

        if (BootTimeProvider.IsSameBoot(heartbeat.BootTimeUtc, currentBoot))
        {
            // Same OS boot. Was the gap between heartbeat and now longer than our threshold?
            var gap = DateTime.UtcNow - heartbeat.LastHeartbeatUtc;
            // With a 90 s threshold and 30 s interval, about three missed writes are tolerated
            // before a kill is inferred.
            if (gap > HeartbeatService.StaleThreshold && !bootedCleanly)
            {
                StampCurrentIdentity(settings);
                return BypassReason.AppForceKilled;
            }
            StampCurrentIdentity(settings);
            return null;
        }

        // Different boot: the machine was restarted. If we're well past
        // autostart-settle and only now running, the app was kept from starting.
        if (uptime > PostBootGrace)
        {
            StampCurrentIdentity(settings);
            return BypassReason.AppDowntimeAfterBoot;
        }

        StampCurrentIdentity(settings);
        return null;
    }

    private static void StampCurrentIdentity(ProtectedSettings settings)
    {
        settings.LastBuildVersion = AppIdentity.Version;
        settings.LastExeMtimeUtc = AppIdentity.ExeMtimeUtc;
        settings.LastKnownBootTimeUtc = BootTimeProvider.GetCurrentBootTimeUtc();
        ProtectedSettingsStore.Save(settings);
    }
}

internal static class BypassReasonExtensions
{
    public static string ToKey(this BypassReason reason) => reason switch
    {
        BypassReason.AppForceKilled => "app_force_killed",
        BypassReason.AppDowntimeAfterBoot => "app_downtime_after_boot",
        BypassReason.IntegrityViolation => "integrity_violation",
        BypassReason.DnsTampered => "dns_tampered",
        BypassReason.HostsTampered => "hosts_tampered",
        BypassReason.AutoStartRemoved => "autostart_removed",
        BypassReason.BrowserDoHEnabled => "browser_doh_enabled",
        _ => "unknown",
    };
}
