using System.Collections.Generic;
using System.Text.Json;

using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Numbering;

/// <summary>
/// One document name: the finished name and the folder the document goes into.
/// </summary>
public readonly record struct DocumentName(
    int DocumentIndex,
    string Name,
    string Folder,
    bool IsTyped,
    bool WasAdjusted,
    string Note);

/// <summary>
/// A suggested name, whether the document already had one, and the candidates.
/// </summary>
public sealed record NameSuggestion(
    string Name = "",
    bool HadName = false,
    IReadOnlyList<string>? Candidates = null);
