/*
 * Maps a viewer dock mode to where the Unitize button shows and whether the viewer header is
 * mirrored; for docked modes other than left, it also uses whether the list strip has room.
 */
using SelsaRel.Core.Persistence;

namespace SelsaRel.Core.Layout;

/// <summary>
/// Where the Unitize button is shown for each viewer dock mode: in the list strip, in
/// the viewer header, or both, and whether the viewer header is mirrored.
/// </summary>
public readonly record struct ViewerMouseLayout(
    bool UnitizeInListStrip,
    bool UnitizeInViewerHeader,
    bool ViewerHeaderMirrored)
{
    /// <summary>
    /// listStripFits matters only in the default arm; floating always shows the button in both
    /// places.
    /// </summary>
    public static ViewerMouseLayout For(
        ViewerDockMode mode,
        bool listStripFits = true) => mode switch
    {
        // Docked left: the button lives only in the viewer header, which is mirrored.
        ViewerDockMode.Left => new(false, true, true),
        ViewerDockMode.Floating => new(true, true, false),

        // Otherwise the list strip carries the button, and the viewer header carries
        // it as well only when the strip has no room for it.
        _ => new(true, !listStripFits, false),
    };
}
