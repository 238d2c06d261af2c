/*
 * Turns an exception from an update check or download into the text a dialog shows, and for a
 * check also an outcome, by matching on the exception type and on the engine failure code or HTTP
 * status. Arms are tried from top to bottom and the first match wins, so a specific case must stay
 * above the general arm for its type. An HttpRequestException with a status code gets that code in
 * its text. One without a code, such as a DNS or refused connection, falls to the general network
 * wording.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Velopack;
namespace SelsaRel.Updates;
/// <summary>
/// The wording the update dialogs show for a failed check or download, picked by what was
/// thrown.
/// </summary>
internal static class UpdateErrors
{
    /// <summary>The generic network notice for failures no dedicated message fits.</summary>
    internal const string Unreachable = "Can't reach the update server.";

    /// <summary>
    /// Used by both ForCheck and ForDownload for HTTP 407, ahead of the arm that reports any other
    /// status.
    /// </summary>
    internal const string ProxySignIn = "The proxy server asked for a sign-in SelsaRel couldn't give. Ask your IT department to allow downloads.selsarel.example.";

    internal const string NotInstalled = "This copy of SelsaRel wasn't installed by its setup program, so it can't update itself.";

    /// <summary>
    /// Given for a FeedSignatureException, with the Refused outcome rather than Unreachable, since
    /// the server did answer.
    /// </summary>
    internal const string FeedNotSigned = "The update server's list of releases isn't signed by Quintel, so SelsaRel ignored it.";

    /// <summary>
    /// Also Refused: a MalformedFeed engine failure.
    /// </summary>
    internal const string FeedUnreadable = "The update server's list of releases couldn't be read, so SelsaRel ignored it.";

    /// <summary>
    /// Also ForCheck's fallback for engine failures without a dedicated wording and for exceptions
    /// of any unlisted type, such as an oversized feed's InvalidDataException.
    /// </summary>
    internal const string CheckFailed = "Checking for updates failed. Try again later.";

    internal const string DownloadDamaged = "The download arrived damaged (it didn't match the server's checksum). Try again.";

    internal const string DownloadBusy = "Another SelsaRel window is already downloading this update. Try again when it has finished.";

    internal const string DownloadLostContact = "The download stopped: SelsaRel lost contact with the update server. Try again.";

    /// <summary>
    /// Given for a TimeoutException, which DownloadFile raises when no bytes arrive within
    /// StallTimeout.
    /// </summary>
    internal const string DownloadStalled = "The download stopped: the update server stopped sending. Try again.";

    /// <summary>
    /// Given by ForDownload for an InvalidDataException, which DownloadFile throws when the server
    /// sends more than the ExpectSize ceiling.
    /// </summary>
    internal const string DownloadTooLarge = "The download stopped: the update server sent more than the update's size. Try again later.";

    /// <summary>
    /// Given for UnauthorizedAccessException, which isn't an IOException and so needs its own arm.
    /// </summary>
    internal const string InstallFolderNotWritable = "SelsaRel isn't allowed to write to its install folder, so the update couldn't be saved.";

    /// <summary>
    /// Given for any IOException no earlier arm took, including subclasses such as
    /// FileNotFoundException.
    /// </summary>
    internal const string CouldNotSave = "The update couldn't be saved on this computer. Check that the system drive has free space, then try again.";

    internal const string DownloadUnchecked = "SelsaRel couldn't check the downloaded update's signature, so it wasn't kept. Try again.";

    /// <summary>
    /// ForDownload's fallback, which a cancelled download also reaches, since
    /// OperationCanceledException has no arm there.
    /// </summary>
    internal const string DownloadFailed = "The download failed. Try again later.";

    /// <summary>
    /// <see cref="HttpStatusCode.ProxyAuthenticationRequired"/> means SelsaRel reached the proxy
    /// and got back a sign-in it couldn't give: that's a policy decision for IT, and the wording
    /// says exactly that. An <see cref="OperationCanceledException"/> is a cancelled check, and
    /// gets an empty message.
    /// </summary>
    /// <param name="exception">What the check raised.</param>
    /// <returns>The outcome and the dialog's message.</returns>
    public static (UpdateCheckOutcome Outcome, string Message) ForCheck(Exception exception) => exception switch
    {
        FeedSignatureException => (UpdateCheckOutcome.Refused, FeedNotSigned),
        UpdateEngineException { Reason: UpdateEngineFailure.NotInstalled } => (UpdateCheckOutcome.Failed, NotInstalled),
        UpdateEngineException { Reason: UpdateEngineFailure.MalformedFeed } => (UpdateCheckOutcome.Refused, FeedUnreadable),
        UpdateEngineException => (UpdateCheckOutcome.Failed, CheckFailed),
        HttpRequestException { StatusCode: HttpStatusCode.ProxyAuthenticationRequired } => (UpdateCheckOutcome.Unreachable, ProxySignIn),
        HttpRequestException { StatusCode: HttpStatusCode status } => (UpdateCheckOutcome.Unreachable, $"The update server didn't answer properly (HTTP {(int)status})."),
        HttpRequestException or SocketException or TimeoutException => (UpdateCheckOutcome.Unreachable, Unreachable),
        OperationCanceledException => (UpdateCheckOutcome.Failed, ""),
        _ => (UpdateCheckOutcome.Failed, CheckFailed),
    };

    /// <summary>
    /// The text for a download that failed.
    /// </summary>
    public static string ForDownload(Exception exception) => exception switch
    {
        UpdateEngineException { Reason: UpdateEngineFailure.NotInstalled } => NotInstalled,
        UpdateEngineException { Reason: UpdateEngineFailure.Damaged } => DownloadDamaged,
        UpdateEngineException { Reason: UpdateEngineFailure.Busy } => DownloadBusy,
        UpdateEngineException { Reason: UpdateEngineFailure.PackageUnchecked } => DownloadUnchecked,
        UpdateEngineException => DownloadFailed,
        HttpRequestException { StatusCode: HttpStatusCode.ProxyAuthenticationRequired } => ProxySignIn,
        HttpRequestException { StatusCode: HttpStatusCode status } => $"The update server didn't send the update (HTTP {(int)status}). Try again later.",
        HttpRequestException or SocketException => DownloadLostContact,
        TimeoutException => DownloadStalled,
        InvalidDataException => DownloadTooLarge,
        UnauthorizedAccessException => InstallFolderNotWritable,
        IOException => CouldNotSave,
        _ => DownloadFailed,
    };
}
