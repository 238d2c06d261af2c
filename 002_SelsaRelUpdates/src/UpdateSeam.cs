namespace SelsaRel.Updates;

/// <summary>A newer version, as far as the feed says.</summary>
public sealed record UpdateOffer(string Version, long DownloadBytes, string NotesMarkdown);

/// <summary>What the main window should do about updates right now.</summary>
public sealed record UpdateNotice(UpdateNoticeKind Kind, string Version);

/// <summary>Why the running app won't be swapped right now.</summary>
public sealed record RestartBlock(string Message);
