/*
 * Calls OnRealized on an IRealizable item once the list has prepared a container for it, and
 * OnUnrealized before that container is cleared; other items pass through unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using SelsaRel.App.ViewModels;

namespace SelsaRel.App.Views;

public sealed class RealizingListBox : ListBox
{
	protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
	{
		base.PrepareContainerForItemOverride(element, item);
		(item as IRealizable)?.OnRealized();
	}

	protected override void ClearContainerForItemOverride(DependencyObject element, object item)
	{
		(item as IRealizable)?.OnUnrealized();
		base.ClearContainerForItemOverride(element, item);
	}
}
