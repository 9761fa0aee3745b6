/*
 * Plain settable record of protection state: a schema version defaulting to 1, plus nullable
 * timestamps and strings that stay null unless assigned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// The anti-circumvention state blob.
/// </summary>
internal sealed class ProtectedSettings
{
    /// <summary>
    /// Only the default of 1 is set here; nothing in this class changes or checks it.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public DateTime? LastKnownBootTimeUtc { get; set; }
    public string? LastBuildVersion { get; set; }

    public DateTime? LastExeMtimeUtc { get; set; }
    public string? LastResetReason { get; set; }
    public DateTime? LastResetUtc { get; set; }
}
