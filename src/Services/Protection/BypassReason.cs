/*
 * Names the seven bypass conditions that Localize turns into text.
 */
namespace Tormetec.App.Services.Protection;

internal enum BypassReason
{
    AppForceKilled,
    AppDowntimeAfterBoot,
    IntegrityViolation,
    DnsTampered,
    HostsTampered,
    AutoStartRemoved,
    BrowserDoHEnabled,
}
