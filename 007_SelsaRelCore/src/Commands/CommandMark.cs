namespace SelsaRel.Core.Commands;

/// <summary>What a command puts on a page, for the mark drawn beside its key.</summary>
public enum CommandMark
{
    None = 0,
    Document,
    Attachment,
    Flag,
    Exclude,
}
