using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace Tormetec.App.Services;

/// <summary>
/// Velopack updates from the product site's release feed. In the background an installed app
/// checks now and every few hours and downloads quietly; Velopack applies a downloaded update at
/// the next start. The tray's manual check asks before applying.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    public enum ManualCheckOutcome { NotInstalled, UpToDate, Failed, UpdateAvailable }

    /// <summary>Token is what <see cref="ApplyAsync"/> takes when Outcome is UpdateAvailable.</summary>
    public sealed record ManualCheckResult(ManualCheckOutcome Outcome, string? Version = null, UpdateInfo? Token = null);

    private const string FeedUrl = "https://www.product-site.example/releases";
    private static readonly TimeSpan BackgroundInterval = TimeSpan.FromHours(4);

    private readonly UpdateManager _manager = new(FeedUrl);
    private Timer? _timer;

    public void Start()
    {
        if (!_manager.IsInstalled || _timer is not null) return;
        _timer = new Timer(_ => _ = DownloadQuietlyAsync(), null, TimeSpan.Zero, BackgroundInterval);
    }

    public async Task<ManualCheckResult> CheckManuallyAsync()
    {
        if (!_manager.IsInstalled) return new ManualCheckResult(ManualCheckOutcome.NotInstalled);
        try
        {
            var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            return update is null
                ? new ManualCheckResult(ManualCheckOutcome.UpToDate)
                : new ManualCheckResult(ManualCheckOutcome.UpdateAvailable, update.TargetFullRelease.Version.ToString(), update);
        }
        catch
        {
            return new ManualCheckResult(ManualCheckOutcome.Failed);
        }
    }

    /// <summary>Downloads the update, then exits, applies it and restarts the app.</summary>
    public async Task ApplyAsync(UpdateInfo update)
    {
        await _manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
        _manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    private async Task DownloadQuietlyAsync()
    {
        try
        {
            var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is not null) await _manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
        }
        catch { /* retried at the next interval */ }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
