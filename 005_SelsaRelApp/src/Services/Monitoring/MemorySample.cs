namespace SelsaRel.App.Services.Monitoring;

/// <summary>One reading of the memory this app's working processes hold, beside the machine's own state.</summary>
/// <remarks>
/// The machine's figures travel beside this app's. They are kept apart because the machine's figures already fold this
/// app's memory into their totals.
/// </remarks>
/// <param name="SelsarelPrivateBytes">
/// The memory this app's working processes hold privately, or null when it could not be read.
/// </param>
/// <param name="SelsarelPeakPrivateBytes">
/// The most that memory has held, or null when the operating system could not say.
/// </param>
/// <param name="Machine">The operating system's own picture of the memory the machine holds.</param>
public sealed record MemorySample(
    long? SelsarelPrivateBytes,
    long? SelsarelPeakPrivateBytes,
    MemoryStatus Machine)
{
    /// <summary>Gets the reading of a machine whose memory could not be read, every part of it absent.</summary>
    public static MemorySample Unknown { get; } = new(null, null, default);
}
