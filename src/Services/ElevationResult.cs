namespace Tormetec.App.Services;

/// <summary>
/// What the elevated run reported for each protection part, plus the first failure's message.
/// </summary>
internal sealed record ElevationResult(
    bool Success,
    bool NetworkApplied,
    bool HostsApplied,
    bool BrowserDoHApplied,
    string? ErrorMessage);
