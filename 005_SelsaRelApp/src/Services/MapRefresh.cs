namespace SelsaRel.App.Services;

/// <summary>What <see cref="DocumentMapState.Update"/> found the map's rows need.</summary>
public enum MapRefresh
{
    /// <summary>Nothing changed.</summary>
    None = 0,

    /// <summary>The rows hold the same documents, but what they show changed: rebind them.</summary>
    Rebind,

    /// <summary>The documents were packed into different rows.</summary>
    Repacked,
}
