/*
 * Keeps a signed JSON heartbeat file recording when the app was last alive, the OS boot time and
 * the build identity. Start runs a timer that writes through WriteNow at once and then every
 * Interval. Load rebuilds the signed payload from the stored strings and checks the hmac through
 * IntegrityService, reporting tampering instead of throwing. Start, Stop and Dispose share one
 * lock, and Dispose stops Start from creating a timer again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Tormetec.App.Services.Protection;

internal sealed class Heartbeat
{
    public DateTime LastHeartbeatUtc { get; set; }
    public DateTime BootTimeUtc { get; set; }
    public string ExeVersion { get; set; } = string.Empty;
    public DateTime ExeMtimeUtc { get; set; }
}

internal sealed class HeartbeatService : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Three write intervals, so a gap beyond it means roughly three writes in a row did not land.
    /// </summary>
    public static readonly TimeSpan StaleThreshold = TimeSpan.FromSeconds(90);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormetec", "heartbeat.json");

    private readonly object _gate = new();
    private Timer? _timer;
    private bool _disposed;

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // The ??= keeps a repeated Start from creating a second timer; a due time of zero
            // writes a heartbeat immediately.
            _timer ??= new Timer(_ => SafeWrite(), null, TimeSpan.Zero, Interval);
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

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    public static void WriteNow()
    {
        Save(new Heartbeat
        {
            LastHeartbeatUtc = DateTime.UtcNow,
            BootTimeUtc = BootTimeProvider.GetCurrentBootTimeUtc(),
            ExeVersion = AppIdentity.Version,
            ExeMtimeUtc = AppIdentity.ExeMtimeUtc,
        });
    }

    public static (Heartbeat? Heartbeat, bool Tampered) Load()
    {
        // A missing file means no heartbeat but not tampering; a read or parse failure below
        // counts as tampered.
        if (!File.Exists(FilePath)) return (null, false);

        try
        {
            var json = File.ReadAllText(FilePath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var hmac = root.TryGetProperty("hmac", out var h) ? h.GetString() : null;

            // The hmac is checked against a payload rebuilt from the raw string fields in the same
            // property order Save signs, so it matches the timestamps exactly as written, not
            // after parsing.
            var payload = BuildSignedPayload(root);
            if (!IntegrityService.Verify(payload, hmac))
            {
                return (null, Tampered: true);
            }

            var hb = new Heartbeat
            {
                LastHeartbeatUtc = ParseTimestamp(root, "lastHeartbeatUtc") ?? DateTime.MinValue,
                BootTimeUtc = ParseTimestamp(root, "bootTimeUtc") ?? DateTime.MinValue,
                ExeVersion = root.TryGetProperty("exeVersion", out var v) ? (v.GetString() ?? string.Empty) : string.Empty,
                ExeMtimeUtc = ParseTimestamp(root, "exeMtimeUtc") ?? DateTime.MinValue,
            };

            return (hb, false);
        }
        catch
        {
            return (null, Tampered: true);
        }
    }

    public static void Delete()
    {
        try
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch { /* swallowed */ }
    }

    // ---------- internals ----------

    private void SafeWrite()
    {
        // Keeps any exception from escaping the timer callback.
        try { WriteNow(); }
        catch { /* swallowed */ }
    }

    private static void Save(Heartbeat hb)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // This compact serialization is exactly what gets signed; the file then copies the
            // same properties and appends the hmac last, which lets Load rebuild identical text.
            var unsigned = JsonSerializer.Serialize(new
            {
                lastHeartbeatUtc = FormatTimestamp(hb.LastHeartbeatUtc),
                bootTimeUtc = FormatTimestamp(hb.BootTimeUtc),
                exeVersion = hb.ExeVersion,
                exeMtimeUtc = FormatTimestamp(hb.ExeMtimeUtc),
            });
            var hmac = IntegrityService.Sign(unsigned);

            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                using (var inner = JsonDocument.Parse(unsigned))
                {
                    foreach (var prop in inner.RootElement.EnumerateObject())
                        prop.WriteTo(writer);
                }
                writer.WriteString("hmac", hmac);
                writer.WriteEndObject();
            }
            File.WriteAllBytes(FilePath, ms.ToArray());
        }
        catch { /* swallowed */ }
    }

    private static string BuildSignedPayload(JsonElement root)
    {
        return JsonSerializer.Serialize(new
        {
            lastHeartbeatUtc = ReadString(root, "lastHeartbeatUtc"),
            bootTimeUtc = ReadString(root, "bootTimeUtc"),
            exeVersion = ReadString(root, "exeVersion"),
            exeMtimeUtc = ReadString(root, "exeMtimeUtc"),
        });
    }

    private static string? ReadString(JsonElement root, string field)
    {
        if (!root.TryGetProperty(field, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static DateTime? ParseTimestamp(JsonElement root, string field)
    {
        var raw = ReadString(root, field);
        if (string.IsNullOrEmpty(raw)) return null;
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed : null;
    }

    /// <summary>
    /// Converts to UTC and truncates to milliseconds, so 10:15:30.4567 is written with time part
    /// 10:15:30.456.
    /// </summary>
    private static string FormatTimestamp(DateTime ts) => ts.ToUniversalTime()
        .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
