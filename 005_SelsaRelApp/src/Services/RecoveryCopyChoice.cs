using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Services;

/// <summary>Where a recovery copy can be written: the kind of location and its folder.</summary>
public sealed record RecoveryCopyChoice(RecoveryCopyLocation Location, string Folder);
