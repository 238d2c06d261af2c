namespace SelsaRel.App.Controls;

/// <summary>The app's own icons that a pill can lead with.</summary>
public enum UrIconKind
{
    Units = 0,
    Bates,
    Family,
    Export,
    Fault,
}
