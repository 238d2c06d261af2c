/*
 * The free-space figures a watcher reads for the output drive and the verdict FreeSpaceCheck gives
 * on them. A reading is Pending until the drive has first answered, Known once it has, and Unknown
 * where it can't be read.
 */
namespace SelsaRel.App.Services;

/// <summary>How much a <see cref="FreeSpaceReading"/> knows.</summary>
public enum FreeSpaceState
{
    /// <summary>The drive's free space can't be read.</summary>
    Unknown,

    /// <summary>Not read yet.</summary>
    Pending,

    /// <summary>Read; <see cref="FreeSpaceReading.FreeBytes"/> holds it.</summary>
    Known,
}

/// <summary>What a <see cref="FreeSpaceVerdict"/> says of the room on the drive.</summary>
public enum FreeSpaceStatus
{
    /// <summary>Nothing can be said yet, or at all.</summary>
    Unknown,

    /// <summary>There is room for what is to be written.</summary>
    Enough,

    /// <summary>Too little room: less than is to be written, or under the floor.</summary>
    Low,
}

/// <summary>One reading of the output drive's free space.</summary>
/// <param name="State">Whether the drive answered.</param>
/// <param name="FreeBytes">The bytes free for this user, null unless <see cref="FreeSpaceState.Known"/>.</param>
/// <param name="TotalBytes">The drive's size, null unless <see cref="FreeSpaceState.Known"/>.</param>
public sealed record FreeSpaceReading(FreeSpaceState State, long? FreeBytes, long? TotalBytes);

/// <summary>A free-space verdict and its sentence for display.</summary>
public sealed record FreeSpaceVerdict(FreeSpaceStatus Status, string Text)
{
    /// <summary>True when the drive has too little room.</summary>
    public bool IsLow => Status == FreeSpaceStatus.Low;
}
