/*
 * Three severities for update log lines, from Info up to Error.
 */
namespace SelsaRel.Updates;

/// <summary>The severity of an update log line.</summary>
public enum UpdateLogLevel
{
    Info,
    Warning,
    Error
}
