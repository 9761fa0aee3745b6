using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Tormetec.App.Services;
using Tormetec.App.Services.Firestore;
using Tormetec.App.Views;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// Runs startup bypass detection, keeps the heartbeat and monitor alive while protection is active,
/// and shows one confirmation dialog per detected bypass.
/// </summary>
internal sealed class BypassCoordinator
{
    private readonly Application _app;
    private readonly Func<ProtectionSyncService?> _syncProvider;
    private bool _modalOpen;
    private bool _liveMonitorsActive;

    public event Action? ProtectionDeactivated;

    private readonly HeartbeatService _heartbeat = new();
    private readonly ProtectionMonitor _monitor = new();

    public BypassCoordinator(Application app, Func<ProtectionSyncService?> syncProvider)
    {
        _app = app;
        _syncProvider = syncProvider;
        _monitor.BypassDetected += OnBypassDetectedFromMonitor;
    }

    public async Task RunStartupCheckAsync()
    {
        // With no active protection session there is nothing to check or monitor.
        if (ProtectionStateStore.Load().StartedAtUtc == null) return;

        var reason = BypassDetector.CheckOnStartup();
        if (reason != null)
        {
            // Monitors stay stopped here; HandleBypassAsync restarts them only if protection was
            // reapplied.
            await HandleBypassAsync(reason.Value).ConfigureAwait(false);
            return;
        }

        StartLiveMonitors();
    }

    public void OnProtectionActivated()
    {
        // Re-register the watchdog task in case it was removed.
        try { WatchdogTaskService.Install(); } catch { /* best-effort */ }
        StartLiveMonitors();
    }

    public void OnAppShuttingDown()
    {
        StopLiveMonitors();
        // Order matters: write the clean-shutdown marker before deleting the heartbeat
        // file so a crash between them still leaves a marker that BypassDetector
        // accepts as a clean shutdown.
        CleanShutdownMarker.Write();
        HeartbeatService.Delete();
    }

    public void StopLiveMonitors()
    {
        // The flag makes Start/Stop idempotent, so repeated activations do not stack timers.
        if (!_liveMonitorsActive) return;
        _liveMonitorsActive = false;
        _monitor.Stop();
        _heartbeat.Stop();
    }

    private void StartLiveMonitors()
    {
        if (_liveMonitorsActive) return;
        _liveMonitorsActive = true;
        // Writes a heartbeat synchronously before the timer's first tick so a crash right after
        // start still leaves a fresh one.
        HeartbeatService.WriteNow();
        _heartbeat.Start();
        _monitor.Start();
    }

    private void OnBypassDetectedFromMonitor(BypassReason reason)
    {
        _ = _app.Dispatcher.InvokeAsync(async () =>
        {
            await HandleBypassAsync(reason).ConfigureAwait(false);
        });
    }

    private async Task HandleBypassAsync(BypassReason reason)
    {
        // Drops bypass reports that arrive while a dialog is already open or queued, so a burst of
        // monitor events yields a single modal; the flag is set with the check, before marshalling.
        if (_modalOpen) return;
        _modalOpen = true;

        // The callback's own Task is awaited too, so callers see the dialog's completion and faults.
        await await _app.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Monitors are stopped first so reapplying protection does not itself trigger
                // another bypass report.
                StopLiveMonitors();

                var reapplied = await TryReapplyAsync().ConfigureAwait(true);

                // If any protection layer could not be restored, the session ends rather than
                // staying falsely marked active.
                if (!reapplied)
                {
                    DeactivateProtection();
                }

                var window = new BypassConfirmationWindow(reason);
                if (_app.MainWindow is { IsVisible: true })
                {
                    window.Owner = _app.MainWindow;
                }

                var result = window.ShowDialog();

                if (result == true && window.ResetConfirmed)
                {
                    // The streak is reset only when the user explicitly confirms; closing the
                    // dialog keeps it.
                    // Offline, the cloud write fails after the local reset; the monitors still restart.
                    try { await StreakManager.ResetStreakAsync(reason, _syncProvider()).ConfigureAwait(true); }
                    catch { /* the local reset stands */ }
                }

                if (reapplied)
                {
                    StartLiveMonitors();
                }
            }
            finally
            {
                _modalOpen = false;
            }
        });
    }

    /// <summary>
    /// True only when autostart, DNS, hosts blocklist and browser DoH policy are all confirmed
    /// applied afterwards; any exception counts as failure.
    /// </summary>
    private async Task<bool> TryReapplyAsync()
    {
        try
        {
            if (!AutoStartService.IsEnabled())
            {
                AutoStartService.Enable();
            }

            var dnsApplied      = DnsProtectionService.IsApplied();
            var hostsApplied    = HostsBlocklistService.IsApplied();
            var browserDoHApplied = BrowserDoHPolicyService.IsApplied();

            if (!dnsApplied || !hostsApplied || !browserDoHApplied)
            {
                // Elevation blocks, so it runs off the UI thread; state is re-queried because the
                // elevated process's result is not returned.
                await Task.Run(ElevationLauncher.RunApplyProtection).ConfigureAwait(true);
                dnsApplied        = DnsProtectionService.IsApplied();
                hostsApplied      = HostsBlocklistService.IsApplied();
                browserDoHApplied = BrowserDoHPolicyService.IsApplied();
            }

            return AutoStartService.IsEnabled() && dnsApplied && hostsApplied && browserDoHApplied;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clearing StartedAtUtc ends the session, so RunStartupCheckAsync skips checks on the next
    /// launch.
    /// </summary>
    private void DeactivateProtection()
    {
        var state = ProtectionStateStore.Load();
        state.StartedAtUtc = null;
        ProtectionStateStore.Save(state);

        var sync = _syncProvider();
        if (sync is not null)
        {
            _ = Task.Run(async () =>
            {
                // Fire-and-forget: the remote status push must not block the dialog, and its
                // failure is ignored.
                try { await sync.PushDesktopInactiveAsync().ConfigureAwait(false); } catch { /* swallowed */ }
            });
        }

        try { ProtectionDeactivated?.Invoke(); } catch { /* swallowed */ }
    }
}
