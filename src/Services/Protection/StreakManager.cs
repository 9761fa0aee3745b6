using System.Threading.Tasks;
using Tormetec.App.Services.Firestore;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// Resets the streak after the user confirmed a bypass: locally in the protected settings, then in
/// the cloud, where the streak anchor lives.
/// </summary>
internal static class StreakManager
{
    public static async Task ResetStreakAsync(BypassReason reason, ProtectionSyncService? sync)
    {
        var (settings, _) = ProtectedSettingsStore.Load();
        settings.LastResetReason = reason.ToKey();
        settings.LastResetUtc = DateTime.UtcNow;
        ProtectedSettingsStore.Save(settings);

        if (sync is not null)
        {
            await sync.RecordStreakResetAsync(reason).ConfigureAwait(false);
        }
    }
}
