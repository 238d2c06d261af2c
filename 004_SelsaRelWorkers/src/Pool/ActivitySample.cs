/*
 * One reading of a worker's activity counters, which the watchdog compares between checks.
 */
namespace SelsaRel.Workers.Pool;

/// <summary>A worker's total CPU time and bytes transferred so far.</summary>
internal sealed record ActivitySample(TimeSpan CpuTime, long IoBytes);
