/*
 * The hook a virtualizing list calls on an item when it gets a container on screen and when it
 * loses it, so an item only keeps images and registrations while it can be seen.
 */
namespace SelsaRel.App.ViewModels;

/// <summary>An item that learns when a virtualizing list shows it and stops showing it.</summary>
public interface IRealizable
{
    /// <summary>The list has made a container for the item.</summary>
    void OnRealized();

    /// <summary>The list has let the item's container go.</summary>
    void OnUnrealized();
}
