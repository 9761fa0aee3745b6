namespace Tormetec.App.Tray;

/// <summary>
/// User-selectable tray icon variants. Surfaced in the Settings panel.
/// </summary>
internal enum TrayIconStyle
{
    Default,
    White,
    Gold,
    /// <summary>
    /// Emoji pairs with the emoji picker and the custom-entry texts in Strings.
    /// </summary>
    Emoji,
}
