namespace Tormetec.App.Views;

/// <summary>
/// Trailing badge state for a permission card.
/// </summary>
public enum BadgeState
{
    /// <summary>
    /// Working sits between Pending and the final Active or Failed while a permission is being
    /// applied.
    /// </summary>
    Pending,
    Active,
    Failed,
    Working,
}
