/*
 * The words of the app's own message box: what kind of message it is (which icon it shows), which
 * standard buttons it offers, and which of them closed it.
 */
namespace SelsaRel.App.Services;

/// <summary>What a message is about; picks the icon the message window shows beside it.</summary>
public enum MessageKind
{
    Info,
    Question,
    Warning,
    Error,
}

/// <summary>The standard button sets of the message window.</summary>
public enum MessageButtons
{
    Ok,
    OkCancel,
    YesNoCancel,
}

/// <summary>The standard button that closed a message window; closing it any other way reads as its cancel button.</summary>
public enum MessageResult
{
    None,
    Ok,
    Cancel,
    Yes,
    No,
}
