namespace SelsaRel.App.Services.Monitoring;

using System;

/// <summary>Describes the physical memory state of the machine at one moment.</summary>
/// <param name="TotalPhysicalBytes">The total physical memory, in bytes.</param>
/// <param name="AvailablePhysicalBytes">The physical memory immediately available, in bytes.</param>
/// <param name="LoadPercent">
/// A 0 to 100 percentage the operating system reports to describe the memory pressure the system is under.
/// </param>
public readonly record struct MemoryStatus(
    long? TotalPhysicalBytes,
    long? AvailablePhysicalBytes,
    int? LoadPercent)
{
    /// <summary>Gets the available memory as a 0 to 1 share, absent where either count or the total is unreadable.</summary>
    public double? FreeShare =>
        this.TotalPhysicalBytes is > 0 and var total &&
        this.AvailablePhysicalBytes is >= 0 and var free
            ? Math.Clamp((double)free / total, 0, 1)
            : null;
}
