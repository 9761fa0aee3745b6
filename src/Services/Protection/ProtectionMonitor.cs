using System.Threading;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// While protection is active, checks the layers on a timer and reports the first one that is no
/// longer in place.
/// </summary>
internal sealed class ProtectionMonitor
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private Timer? _timer;

    /// <summary>Raised on a pool thread; subscribers marshal themselves.</summary>
    public event Action<BypassReason>? BypassDetected;

    public void Start()
    {
        lock (_gate)
        {
            _timer ??= new Timer(_ => Check(), null, Interval, Interval);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Check()
    {
        try
        {
            if (FindBypass() is { } reason) BypassDetected?.Invoke(reason);
        }
        catch { /* a failed check is retried on the next tick */ }
    }

    private static BypassReason? FindBypass()
    {
        if (!AutoStartService.IsEnabled()) return BypassReason.AutoStartRemoved;
        if (!DnsProtectionService.IsApplied()) return BypassReason.DnsTampered;
        if (!HostsBlocklistService.IsApplied()) return BypassReason.HostsTampered;
        if (!BrowserDoHPolicyService.IsApplied()) return BypassReason.BrowserDoHEnabled;
        return null;
    }
}
