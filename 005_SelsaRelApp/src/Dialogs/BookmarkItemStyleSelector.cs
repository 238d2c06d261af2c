/*
 * Styles the review list's items by type: section headings get SectionStyle, and every other item,
 * including null, gets RowStyle.
 */
using System.Windows;
using System.Windows.Controls;
using SelsaRel.Core.Editing;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Picks a list item's look by what the item is: a section heading or a bookmark row.
/// </summary>
public sealed class BookmarkItemStyleSelector : StyleSelector
{
    public Style SectionStyle { get; set; }
    public Style RowStyle { get; set; }

    public override Style SelectStyle(object item, DependencyObject container) =>
        item is BookmarkReviewSection ? SectionStyle : RowStyle;
}
