/*
 * The type the start screen's recent-project card template is keyed on.
 */
namespace SelsaRel.App.Resources.OpenCard;

/// <summary>
/// One row of the start screen's recent-projects card; the card's template is chosen by this type.
/// </summary>
public sealed class RecentProjectRow
{
}
