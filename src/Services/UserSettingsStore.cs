/*
 * Keeps tray icon preferences as string values under a per-user registry key and falls back to
 * defaults whenever the key, the value or its parse is missing or fails. Setters skip the write
 * when the stored value already matches and raise TrayIconStyleChanged only after a successful
 * write; the emoji setter raises that same event.
 */
using System.Globalization;
using Microsoft.Win32;
using Tormetec.App.Tray;

namespace Tormetec.App.Services;

internal static class UserSettingsStore
{
    private const string KeyPath = @"Software\Tormetec\Settings";
    private const string TrayIconStyleValue = "TrayIconStyle";
    private const string TrayEmojiValue = "TrayEmoji";
    public const string DefaultEmoji = "🙏";

    public static event Action? TrayIconStyleChanged;

    public static TrayIconStyle GetTrayIconStyle()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            var raw = key?.GetValue(TrayIconStyleValue) as string;
            // Parsing ignores case; a string naming no TrayIconStyle member falls back to Default.
            if (raw is not null && Enum.TryParse<TrayIconStyle>(raw, ignoreCase: true, out var style))
            {
                return style;
            }
        }
        catch
        {
            // Registry read failures are non-fatal.
        }
        return TrayIconStyle.Default;
    }

    public static void SetTrayIconStyle(TrayIconStyle style)
    {
        // Comparing first keeps subscribers from being notified when nothing changed.
        if (GetTrayIconStyle() == style) return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)
                ?? throw new InvalidOperationException("Could not open HKCU Tormetec settings key.");
            key.SetValue(TrayIconStyleValue, style.ToString(), RegistryValueKind.String);
        }
        catch
        {
            // Returning here skips the event, so listeners hear only about values that reached the
            // registry.
            return;
        }

        TrayIconStyleChanged?.Invoke();
    }

    public static string GetTrayEmoji()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            var raw = key?.GetValue(TrayEmojiValue) as string;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return raw;
            }
        }
        catch
        {
            // Registry read failures are non-fatal.
        }

        return DefaultEmoji;
    }

    public static void SetTrayEmoji(string emoji)
    {
        var normalized = NormalizeToFirstGrapheme(emoji);
        if (string.IsNullOrEmpty(normalized)) return;

        if (GetTrayEmoji() == normalized) return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)
                ?? throw new InvalidOperationException("Could not open HKCU Tormetec settings key.");
            key.SetValue(TrayEmojiValue, normalized, RegistryValueKind.String);
        }
        catch
        {
            return;
        }

        TrayIconStyleChanged?.Invoke();
    }

    private static string NormalizeToFirstGrapheme(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Keeps only the first text element, so an emoji built from several code points stays
        // whole while anything after it is dropped.
        var enumerator = StringInfo.GetTextElementEnumerator(raw);
        return enumerator.MoveNext() ? (string)enumerator.Current : string.Empty;
    }
}
