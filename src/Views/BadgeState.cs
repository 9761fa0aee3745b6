namespace Tormetec.App.Views;

/// <summary>
/// Trailing badge state for a permission card.
/// </summary>
public enum BadgeState
{
    Pending,
    Active,
    Failed,
    /// <summary>
    /// Working sits between Pending and the final Active or Failed while a permission is being
    /// applied.
    /// </summary>
    Working,
}
