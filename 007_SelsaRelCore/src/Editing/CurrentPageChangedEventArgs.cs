/*
 * Marks a move of the workspace's current page; subscribers read the new page off the controller.
 */
namespace SelsaRel.Core.Editing;

/// <summary>What <see cref="WorkspaceController.CurrentPageChanged"/> reports: that the page shown has changed.</summary>
public sealed class CurrentPageChangedEventArgs : EventArgs;
