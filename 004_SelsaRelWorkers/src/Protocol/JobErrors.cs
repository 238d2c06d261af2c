/*
 * Turns an exception thrown in a worker into a JobError record, and in the parent turns that
 * record back into an exception of the matching type. Describe picks a category and copies the
 * message, the full type name and the ToString text, plus the file path and error code for PDF
 * open failures. ToException rebuilds the exception from only the category and message, and any
 * category without a match becomes a WorkerJobException. Summarize gives a one-line
 * type-and-message string.
 */
using SelsaRel.Ocr;
using SelsaRel.Pdf;

namespace SelsaRel.Workers.Protocol;

/// <summary>Maps exception types to and from the wire so a worker job throws the same exception
/// types as the in-process path.</summary>
internal static class JobErrors
{
    public static JobError Describe(Exception exception)
    {
        // The first matching arm wins, so each subclass must come before its base:
        // ArgumentOutOfRangeException before ArgumentException, and FileNotFoundException and
        // DirectoryNotFoundException before IOException.
        ErrorCategory category = exception switch
        {
            OperationCanceledException => ErrorCategory.Canceled,
            PdfOpenException => ErrorCategory.PdfOpen,
            ProductionCheckException => ErrorCategory.ProductionCheck,
            // Before the invalid-operation branch: it derives from InvalidOperationException.
            ObjectDisposedException => ErrorCategory.Other,
            InvalidOperationException => ErrorCategory.InvalidOperation,
            InvalidDataException => ErrorCategory.InvalidData,
            ArgumentOutOfRangeException => ErrorCategory.ArgumentOutOfRange,
            ArgumentException => ErrorCategory.Argument,
            FileNotFoundException => ErrorCategory.FileNotFound,
            DirectoryNotFoundException => ErrorCategory.DirectoryNotFound,
            IOException => ErrorCategory.IO,
            UnauthorizedAccessException => ErrorCategory.UnauthorizedAccess,
            _ => ErrorCategory.Other,
        };
        // Only a PdfOpenException fills FilePath and PdfError; for any other exception both stay
        // null.
        var open = exception as PdfOpenException;
        // Detail keeps the full ToString text, stack trace included, because the rebuilt exception
        // carries only Message. An ObjectDisposedException is sent as Other, so it comes back as a
        // WorkerJobException rather than its own type.
        return new JobError
        {
            Category = category,
            Type = exception.GetType().FullName ?? exception.GetType().Name,
            Message = exception.Message,
            FilePath = open?.FilePath,
            PdfError = open?.Error,
            Detail = exception.ToString(),
        };
    }

    /// <summary>Rebuilds the exception to rethrow in the parent: a category exception with its own
    /// message, or <see cref="WorkerJobException"/> carrying the failure record.</summary>
    public static Exception ToException(JobError error, WorkerFailure failure) => error.Category switch
    {
        ErrorCategory.Canceled => new OperationCanceledException(error.Message),
        ErrorCategory.PdfOpen => new PdfOpenException(
            error.FilePath ?? "", error.PdfError ?? Pdf.PdfOpenError.LoadFailed, error.Message),
        ErrorCategory.ProductionCheck => new ProductionCheckException(error.Message),
        ErrorCategory.InvalidOperation => new InvalidOperationException(error.Message),
        ErrorCategory.InvalidData => new InvalidDataException(error.Message),
        ErrorCategory.ArgumentOutOfRange => new ArgumentOutOfRangeException(error.Message, innerException: null),
        ErrorCategory.Argument => new ArgumentException(error.Message),
        ErrorCategory.FileNotFound => new FileNotFoundException(error.Message),
        ErrorCategory.DirectoryNotFound => new DirectoryNotFoundException(error.Message),
        ErrorCategory.IO => new IOException(error.Message),
        ErrorCategory.UnauthorizedAccess => new UnauthorizedAccessException(error.Message),
        _ => new WorkerJobException(failure),
    };

    /// <summary>"Type: message" in a single line.</summary>
    public static string Summarize(JobError error)
    {
        var type = error.Type;
        var dot = type.LastIndexOf('.');
        // Drops the namespace: "System.IO.IOException" with the message "Disk full" gives
        // "IOException: Disk full", and a type name with no dot is used whole.
        return (dot >= 0 ? type[(dot + 1)..] : type) + ": " + error.Message;
    }
}
