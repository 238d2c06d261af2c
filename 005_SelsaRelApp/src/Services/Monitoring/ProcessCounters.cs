namespace SelsaRel.App.Services.Monitoring;

using System;

/// <summary>The counters the operating system keeps for one process, which a sampling of it reads.</summary>
/// <param name="CpuTime">
/// The time the process has spent running, across every processor it ran on, kernel and user together.
/// </param>
/// <param name="PrivateBytes">
/// The memory the operating system has committed to the process alone and will not give to another.
/// </param>
/// <param name="WriteBytes">The bytes the process has written so far.</param>
public readonly record struct ProcessCounters(TimeSpan? CpuTime, long? PrivateBytes, long? WriteBytes);
