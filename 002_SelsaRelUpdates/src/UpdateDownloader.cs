/*
 * Serves Velopack's IFileDownloader with one shared HttpClient. Small files go through
 * DownloadBytes, which fetches a feed, then its .sig sibling, and has the verifier judge the pair.
 * Packages stream to disk through DownloadFile under a stall watchdog and an optional byte
 * ceiling. BeginFeedCheck must run before the feed is fetched, so its minimum sequence reaches the
 * verifier and the accepted sequence lands on the returned FeedCheck. ExpectSize must wrap the
 * package download so DownloadFile sees the feed's size through the AsyncLocal. Deadlines are set
 * per call with cancellation tokens, not on the client.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Velopack;
using Velopack.Sources;
namespace SelsaRel.Updates
{
    /// <summary>
    /// Fetches the Velopack feed and packages, and checks each feed's signature. A feed is
    /// accepted only with a signature the verifier accepts, and only if it isn't older than the
    /// newest feed already accepted.
    /// </summary>
    internal sealed class UpdateDownloader : IFileDownloader, IDisposable
    {
        /// <summary>
        /// The most a feed or its signature may be. Anything this large is a feed that's gone
        /// wrong, and it's refused rather than loaded.
        /// </summary>
        internal const int MaxFeedBytes = 16 * 1024 * 1024;

        /// <summary>
        /// How long the server may take to connect. There is no <b>total</b> time limit on a
        /// package download: a Setup.exe can be very large, a metered line can be slow, and a limit
        /// on the whole transfer has no number that's right for both. What cuts a download off is
        /// that it has <b>stalled</b>, measured by how long it has been since a byte arrived rather
        /// than how long it has been running (<see cref="StallTimeout"/>).
        /// </summary>
        internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

        /// <summary>How long a feed or its signature may take as a whole.</summary>
        internal static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// DownloadFile reads this once, when it starts, and null means no ceiling. Because it is
        /// AsyncLocal, a value set by ExpectSize is seen by code the setter then awaits or starts.
        /// A concurrent flow that never set it still sees null.
        /// </summary>
        private static readonly AsyncLocal<long?> s_expectedBytes = new();

        /// <summary>
        /// Shared by every request and owned here: Dispose releases it and, through disposeHandler,
        /// the handler it was built on.
        /// </summary>
        private readonly HttpClient _http;
        private readonly FeedSignatureVerifier _verifier;
        private readonly ProductInfoHeaderValue _userAgent;

        /// <summary>Fresh per <see cref="BeginFeedCheck"/>, so a second check can never look at the first one's answer and forget this one's.</summary>
        private FeedCheck? _feedCheck;

        /// <param name="appVersion">The running copy's version, sent in the User-Agent.</param>
        /// <param name="verifier">The feed's signature check.</param>
        /// <remarks>
        /// The handler is built here rather than inherited: the default <c>HttpClient</c> has no
        /// connect timeout and sends no User-Agent, and proxy credentials are switched off on it.
        /// Corporate web proxies commonly demand NTLM/Negotiate sign-in, which requires
        /// <see cref="CredentialCache.DefaultCredentials"/> to even be asked.
        /// </remarks>
        public UpdateDownloader(string appVersion, FeedSignatureVerifier verifier)
            : this(CreateHandler(), appVersion, verifier)
        {
        }

        internal UpdateDownloader(HttpMessageHandler handler, string appVersion, FeedSignatureVerifier verifier)
        {
            // The client-wide timeout is switched off because every call brings its own token.
            // GetSmallAsync sets one whole-call limit, and DownloadFile uses a stall timer that is
            // rearmed for each read. A client-wide limit would cut a long package download short.
            _http = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
            _verifier = verifier;
            // An appVersion that isn't a valid product token, for example one containing a space,
            // fails to parse. The header then falls back to SelsaRel/0 rather than throwing.
            _userAgent = ProductInfoHeaderValue.TryParse("SelsaRel/" + appVersion, out var parsed)
                ? parsed
                : new ProductInfoHeaderValue("SelsaRel", "0");
        }

        /// <summary>
        /// How long a transfer may go without receiving a byte before it is called stuck. Sixty
        /// seconds is enough for a retrying network to get going again and far too long to wait in
        /// front of a dialog that says "downloading".
        /// </summary>
        internal TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// PooledConnectionLifetime retires pooled connections after ten minutes, so a long-running
        /// app picks up DNS changes. Redirects are followed for up to five hops, all inside the
        /// same token's deadline or stall timer as the original request.
        /// </summary>
        internal static SocketsHttpHandler CreateHandler() => new()
        {
            ConnectTimeout = ConnectTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        };

        /// <summary>Starts one feed check's bookkeeping; keep the returned object and read <see cref="FeedCheck.AcceptedSequence"/> off it.</summary>
        internal FeedCheck BeginFeedCheck(long minimumSequence)
        {
            var check = new FeedCheck(minimumSequence);
            // Replacing the field, rather than resetting a shared object, lets a check that still
            // holds an older FeedCheck keep its own result. Volatile.Write pairs with the
            // Volatile.Read in DownloadBytes, which may run on another thread.
            Volatile.Write(ref _feedCheck, check);
            return check;
        }

        /// <summary>
        /// Puts a size limit on the download that follows (see <see cref="ExpectedSize"/>), and lifts
        /// it again when the returned scope is disposed.
        /// </summary>
        /// <remarks>
        /// The feed is what says how big the Setup.exe ought to be. This is a scope rather than a
        /// setter, because a stale limit from one update check would silently cap the next one's
        /// download. The limit is an <see cref="AsyncLocal{T}"/>, which flows into the download
        /// task and no further, so concurrent sessions stay in their own lanes.
        /// </remarks>
        /// <param name="bytes">The most this process is willing to download, from the feed. Zero or less means no limit.</param>
        internal static IDisposable ExpectSize(long bytes)
        {
            var previous = s_expectedBytes.Value;
            // A ceiling of zero or less clears the limit instead of refusing every byte. For
            // example, ExpectSize(0) inside a 5,000,000-byte scope leaves the inner download
            // unlimited until that scope is disposed.
            s_expectedBytes.Value = bytes <= 0 ? null : bytes;
            // The scope captures the value in force before it, so nested scopes unwind in order:
            // disposing the inner one puts back the outer ceiling, not null.
            return new RestoreExpectedSize(previous);
        }

        /// <summary>
        /// The size the current download is limited to, <c>null</c> when nothing limits it.
        /// </summary>
        internal static long? ExpectedSize => s_expectedBytes.Value;

        /// <summary>
        /// Decodes what <see cref="DownloadBytes"/> fetched (and, for a feed, verified) as UTF-8.
        /// </summary>
        public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
        {
            var bytes = await DownloadBytes(url, headers, timeout).ConfigureAwait(false);
            // A byte-order mark is honoured and removed, so a feed saved with a UTF-8 BOM parses
            // the same as one without. With no mark, the bytes are read as UTF-8.
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches a small file whole. A feed and its signature are fetched with the server's cache
        /// off, since a stale signature next to a fresh feed fails the check, and the feed is
        /// verified against its signature before it is handed back.
        /// </summary>
        public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30)
        {
            var uri = new Uri(url);
            // The timeout argument is in minutes and can only shorten FeedTimeout. The default 30
            // means 30 minutes and is capped to 30 seconds. The feed and its signature each get
            // that deadline separately.
            var limit = Cap(timeout, FeedTimeout);
            var fileName = FileName(uri);
            // Whether the name counts as a feed decides both the no-cache header and whether a
            // signature is fetched and verified. Any other small file is returned without
            // verification.
            var isFeed = FeedSignature.IsFeedFileName(fileName);
            var body = await GetSmallAsync(uri, headers, limit, noCache: isFeed, missingIsNull: false).ConfigureAwait(false);
            if (isFeed)
            {
                // A 404 or 410 for the signature comes back as null and is still handed to the
                // verifier. The verdict on an unsigned feed is therefore the verifier's, not a
                // transport error.
                var signature = await GetSmallAsync(SignatureUri(uri), headers, limit, noCache: true, missingIsNull: true).ConfigureAwait(false);
                var check = Volatile.Read(ref _feedCheck);
                // With no BeginFeedCheck beforehand, the minimum is 0. If Verify throws, the
                // exception leaves this method and the body is never returned.
                var verdict = _verifier.Verify(body, signature, fileName, check?.MinimumSequence ?? 0);
                if (check is not null)
                    check.AcceptedSequence = verdict.Sequence;
                UpdateLog.Info($"The feed {fileName} is signed by \"{verdict.KeyId}\" (seq {verdict.Sequence}).");
            }
            // body can't be null here, because missingIsNull was false for that request.
            return body!;
        }

        public async Task DownloadFile(string url, string targetFile, Action<int> progress, IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default)
        {
            var uri = new Uri(url);
            // Read once up front, so a scope disposed while this download runs doesn't change its
            // ceiling.
            var expected = s_expectedBytes.Value;
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            try
            {
                // The first arm of the timer covers connecting and receiving headers.
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is never
                // buffered whole in memory.
                stall.CancelAfter(StallTimeout);
                using var request = CreateRequest(uri, headers, noCache: false);
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                // A missing Content-Length compares as false, so this early refusal fires only
                // when the server declares too much. The read loop catches the rest.
                if (expected is long limit && length > limit)
                    throw new InvalidDataException($"{FileName(uri)} is {length:N0} bytes; the feed says {limit:N0}.");
                await using var source = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
                // FileMode.Create truncates whatever an earlier attempt left at targetFile.
                await using var target = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var buffer = new byte[81920];
                long total = 0;
                var reported = -1;
                while (true)
                {
                    // Rearming before each read is what makes the token a stall timer. The
                    // deadline moves forward with every chunk, so a slow but steady transfer never
                    // trips it.
                    stall.CancelAfter(StallTimeout);
                    var read = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                    if (read == 0)
                        break;
                    // Checked before writing, so the file never holds more than the ceiling.
                    // Example: with a 1,000,000-byte ceiling, 950,000 bytes written and an
                    // 81,920-byte chunk in hand, the chunk is refused and nothing past 950,000
                    // reaches disk.
                    if (expected is long most && total + read > most)
                        throw new InvalidDataException($"{FileName(uri)} goes on past the {most:N0} bytes the feed says; the download was stopped.");
                    await target.WriteAsync(buffer.AsMemory(0, read), stall.Token).ConfigureAwait(false);
                    total += read;
                    // Without a usable Content-Length, no percentages are sent during the loop,
                    // and the caller sees a single 100 at the end.
                    if (length > 0)
                    {
                        // Example: 81,920 of 1,000,000 bytes gives 8. Math.Min holds the value at
                        // 100 if the server sends more than it declared. A percentage is reported
                        // only when it changes.
                        var percent = (int)Math.Min(100, total * 100 / length.Value);
                        if (percent != reported)
                        {
                            reported = percent;
                            progress?.Invoke(percent);
                        }
                    }
                }
                // A successful download ends with 100 even when Content-Length was missing or
                // overstated.
                if (reported < 100)
                    progress?.Invoke(100);
            }
            catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested)
            {
                // A cancellation the caller didn't ask for can only come from the stall timer, so
                // it becomes a TimeoutException, which UpdateErrors.ForDownload words as a stalled
                // download. A cancellation from the caller passes through unchanged.
                throw new TimeoutException($"Downloading {FileName(uri)} stalled: nothing arrived for {StallTimeout.TotalSeconds:0} seconds.");
            }
        }

        public void Dispose() => _http.Dispose();

        /// <summary>The signature sits beside the feed on the server, under the feed's path with <c>.sig</c> added.</summary>
        internal static Uri SignatureUri(Uri feed) =>
            new UriBuilder(feed) { Path = feed.AbsolutePath + ".sig", Query = "" }.Uri;

        /// <summary>
        /// The last segment of the path, without the query. It names files in messages and decides
        /// whether a URL is a feed.
        /// </summary>
        private static string FileName(Uri uri) => Path.GetFileName(uri.AbsolutePath);

        /// <summary>The deadline a call's own timeout argument (in minutes) may <b>shorten</b>, never lengthen: a caller can be more impatient than the cap, or speak the usual 30 minutes, and still come out bounded. <see cref="TimeSpan.MaxValue"/> maps onto the cap instead of overflowing <see cref="TimeSpan.FromMinutes(double)"/>.</summary>
        private static TimeSpan Cap(double minutes, TimeSpan cap)
        {
            // NaN, zero and negative values would give no usable deadline, so they fall back to
            // the cap.
            if (double.IsNaN(minutes) || minutes <= 0)
                return cap;
            var asked = minutes >= TimeSpan.MaxValue.TotalMinutes ? TimeSpan.MaxValue : TimeSpan.FromMinutes(minutes);
            var capped = asked < cap ? asked : cap;
            // CancellationTokenSource refuses delays over int.MaxValue milliseconds, about 24.8
            // days, so anything longer is clamped to that.
            var most = TimeSpan.FromMilliseconds(int.MaxValue);
            return capped > most ? most : capped;
        }

        /// <summary>Fetches a small file whole within <paramref name="limit"/>, refusing a web page in its place and anything over <see cref="MaxFeedBytes"/>; with <paramref name="missingIsNull"/>, a 404 or 410 reads as null.</summary>
        private async Task<byte[]?> GetSmallAsync(Uri uri, IDictionary<string, string>? headers, TimeSpan limit, bool noCache, bool missingIsNull)
        {
            // Headers and body share this one deadline. There is no caller token here, so any
            // cancellation this catch sees comes from this source.
            using var cts = new CancellationTokenSource(limit);
            try
            {
                using var request = CreateRequest(uri, headers, noCache);
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // Checked before EnsureSuccessStatusCode so a missing signature isn't an
                // exception. For the feed itself, a 404 still throws.
                if (missingIsNull && response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                    return null;
                response.EnsureSuccessStatusCode();
                // The media type decides this: a 200 response that is really a sign-in or proxy
                // page is refused before its bytes reach the verifier.
                if (response.Content.Headers.ContentType?.MediaType == "text/html")
                    throw new HttpRequestException("Something between this computer and the update server answered for " + FileName(uri) + " with a web page (a proxy or Wi-Fi sign-in page?).");
                // A declared length is only a first filter, since servers may omit it or send
                // chunked responses. The loop below counts the real bytes as well.
                if (response.Content.Headers.ContentLength > MaxFeedBytes)
                    throw new InvalidDataException($"{FileName(uri)} is larger than {MaxFeedBytes / (1024 * 1024)} MB.");
                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                using var copy = new MemoryStream();
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
                {
                    // The check comes before the write, so exactly MaxFeedBytes is accepted and
                    // one byte more is not.
                    if (copy.Length + read > MaxFeedBytes)
                        throw new InvalidDataException($"{FileName(uri)} is larger than {MaxFeedBytes / (1024 * 1024)} MB.");
                    copy.Write(buffer, 0, read);
                }
                return copy.ToArray();
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                throw new TimeoutException($"The update server didn't answer within {limit.TotalSeconds:0} seconds ({FileName(uri)}).");
            }
        }

        /// <summary>One request, fully specified: the methods build theirs together, and HttpRequestMessage isn't meant to be reused.</summary>
        private HttpRequestMessage CreateRequest(Uri uri, IDictionary<string, string>? headers, bool noCache)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.Add(_userAgent);
            if (noCache)
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            if (headers is not null)
            {
                foreach (var (name, value) in headers)
                    request.Headers.TryAddWithoutValidation(name, value);
            }
            return request;
        }

        /// <summary>
        /// Per-check bookkeeping shared between the code that starts a check and DownloadBytes,
        /// which may run on a different thread.
        /// </summary>
        internal sealed class FeedCheck
        {
            /// <summary>
            /// -1 means nothing accepted yet. The setter stores null as -1, and the getter maps any
            /// negative value back to null.
            /// </summary>
            private long _accepted = -1;

            public FeedCheck(long minimumSequence)
            {
                MinimumSequence = minimumSequence;
            }

            public long MinimumSequence { get; }

            /// <summary>
            /// Interlocked keeps the 64-bit read and write whole, even in a 32-bit process where a
            /// plain long could be read half-updated.
            /// </summary>
            public long? AcceptedSequence
            {
                get
                {
                    var accepted = Interlocked.Read(ref _accepted);
                    return accepted < 0 ? null : accepted;
                }
                set => Interlocked.Exchange(ref _accepted, value ?? -1);
            }
        }

        private sealed class RestoreExpectedSize : IDisposable
        {
            private long? _previous;

            public RestoreExpectedSize(long? previous)
            {
                _previous = previous;
            }

            /// <summary>
            /// Writes the captured ceiling into whichever async context calls Dispose, so disposing
            /// in the same flow that called ExpectSize is what restores that flow's limit.
            /// </summary>
            public void Dispose() => s_expectedBytes.Value = _previous;
        }
    }
}
