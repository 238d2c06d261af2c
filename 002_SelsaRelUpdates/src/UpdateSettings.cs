namespace SelsaRel.Updates;

/// <summary>
/// Fixed strings the update layer checks before trusting a Velopack manager:
/// the pack identity.
/// </summary>
internal static class UpdateSettings
{
    /// <summary>The packId the app is installed and published under.</summary>
    public const string AppId = "Bayberry.SelsaRel";
}
