namespace SelsaRel.Licensing;

/// <summary>Append-default arguments — constructions that pass no HttpClient recompile unchanged.</summary>
public sealed record LicenceManagerOptions(
    string AppVersion,
    int AppMajor,
    ILicenceStore Store,
    IMachineIdentity Machine,
    Uri ApiBase,
    Func<DateTimeOffset> Clock,
    HttpClient? Http = null);
