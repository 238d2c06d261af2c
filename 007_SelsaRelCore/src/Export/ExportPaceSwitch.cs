using System;

namespace SelsaRel.Core.Export;

/// <summary>
/// A point during an export at which it switched pace.
/// </summary>
public readonly record struct ExportPaceSwitch(TimeSpan At, ExportPaceMode Mode);
