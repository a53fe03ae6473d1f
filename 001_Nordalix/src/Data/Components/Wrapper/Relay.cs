/*
 * Sends HTTP calls from a client to a backend server. A Relay instance holds the server address,
 * database, session and locale, builds request URLs, and sends every call through ServerRequest.
 * ServerRequest packs each call into a new BackgroundData object, whose ExecuteRequest runs the
 * attempt loop inline, on a pool thread while the caller waits on a native event, or detached.
 * Each attempt in SendRequest maps the HTTP status, the response body and network failures onto an
 * exception family, and InternalExecute uses that family to decide whether to back off and retry.
 * The final response or a merged exception is stored on BackgroundData and returned or rethrown on
 * the caller's thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Nordalix.Logger;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Nordalix.Data.Components.Wrapper
{
    /// <summary>
    /// Each instance holds one connection's server URI, database, session identifier and locale.
    /// The logger, gateway-timeout counter, certificate-warning map and session locale are static
    /// and shared by every instance in the process.
    /// </summary>
    [ComVisible(false)]
    public class Relay
    {
        /// <summary>
        /// Carries one request's settings and its outcome between the calling thread and the worker
        /// that runs it. The settable properties are write-only from outside, and Response and
        /// Exception are read back after ExecuteRequest. ServerRequest creates a new instance per
        /// call, so requests share only the static fields.
        /// </summary>
        internal class BackgroundData
        {
            /// <summary>
            /// Tells where an HTTP error response came from. ClassifyReach decides it once per
            /// failed response, and it is stored in the WebException's Data under ReachKey.
            /// NotDelivered means a proxy answered, NoApplicationEnvelope means no recognisable
            /// application error body came back, and Delivered means the backend answered with one.
            /// InternalExecute logs no warning for Delivered failures, and SendRequest turns
            /// NotDelivered 5xx responses into retriable ones.
            /// </summary>
            enum Reach {
                  NotDelivered,
                  NoApplicationEnvelope,
                  Delivered
            }

            /// <summary>
            /// Applies to both the read/write timeout and the overall request timeout whenever the
            /// caller gives no Timeout. With no Timeout, the request gets 300000 ms to read or
            /// write and 315000 ms overall once DnsTimeout is added.
            /// </summary>
            static TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(300);

            /// <summary>
            /// Set once by the static constructor and sent as the User-Agent header of every
            /// request.
            /// </summary>
            internal static string UserAgent;

            /// <summary>
            /// Backing field for TraceId. An empty or whitespace value means a new identifier is
            /// generated on the next read.
            /// </summary>
            private string _traceId;
            /// <summary>
            /// Shared by all requests for back-off jitter, and only used under its own lock in
            /// CalculateBackOff.
            /// </summary>
            static readonly System.Random backOffJitter = new System.Random();

            // Cap on a server-requested Retry-After delay, so that an enormous value
            // cannot stall the retry loop.
            static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(2);

            /// <summary>
            /// Key in WebException.Data under which SendRequest stores the Reach value for
            /// InternalExecute to read back.
            /// </summary>
            const string ReachKey = "Reach";
            /// <summary>
            /// A response with any non-blank value for this header is classified as NotDelivered,
            /// whatever its status or body.
            /// </summary>
            const string ProxyMarkerHeader = "X-Lime-Proxy-Response";

            /// <summary>
            /// Server header values that ClassifyReach treats as proxy answers, compared without
            /// regard to case.
            /// </summary>
            static readonly HashSet<string> ProxyServerValues =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            private static void Dump(ServicePoint sp)
            {
                Trace.WriteLine(
                    $"ServicePoint\n\tId:\t{sp.GetHashCode()}"              +
                    $"\n\tAddress:\t{sp.Address}"                           +
                    $"\n\tIdleSince:\t{sp.IdleSince}"                       +
                    $"\n\tMaxIdleTime:\t{sp.MaxIdleTime}"                   +
                    $"\n\tConnectionLeaseTimeout:\t{sp.ConnectionLeaseTimeout}" +
                    "\n\tConnectionName:\t" + sp.ConnectionName            +
                    $"\n\tConnectionLimit:\t{sp.ConnectionLimit}"           +
                    $"\n\tCurrentConnections:\t{sp.CurrentConnections}"     +
                    $"\n\tCertificate:\t{sp.Certificate}"                   +
                    $"\n\tClientCertificate:\t{sp.ClientCertificate}"       +
                    $"\n\tProtocolVersion:\t{sp.ProtocolVersion}"           +
                    $"\n\tSupportsPipelining:\t{sp.SupportsPipelining}"     +
                    $"\n\tUseNagleAlgorithm:\t{sp.UseNagleAlgorithm}"       +
                    $"\n\tExpect 100-continue:\t{sp.Expect100Continue}"     
                );
            }

            /// <summary>
            /// Runs once before BackgroundData is first used and changes process-wide
            /// ServicePointManager defaults, so these settings reach every HttpWebRequest in the
            /// process. The User-Agent gets a product token for a lime.exe next to this assembly
            /// when that file exists, then one for this assembly's version. The final Trim drops
            /// the leading space left by the concatenation, giving "lime.exe/&lt;version&gt;
            /// ldcmc/&lt;version&gt;" or just "ldcmc/&lt;version&gt;".
            /// </summary>
            static BackgroundData() {
                var lime = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "lime.exe");

                UserAgent = string.Empty;
                if (System.IO.File.Exists(lime)) {
                    UserAgent += " lime.exe/" + FileVersionInfo.GetVersionInfo(lime).ProductVersion;
                }

                UserAgent += " ldcmc/" + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                UserAgent = UserAgent.Trim();

                // The connection limit scales with the machine at 12 per logical processor. For
                // example, an 8-processor machine allows 96 concurrent connections per endpoint.
                ServicePointManager.DefaultConnectionLimit = 12 * Environment.ProcessorCount;
                ServicePointManager.CheckCertificateRevocationList = true;
                // Accepts a certificate when there are no policy errors. When the only reported
                // error is a chain error, the chain is rebuilt with the three revocation-unknown
                // conditions ignored, and the result of Build decides.
                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, errors) => {
                    if (errors == SslPolicyErrors.RemoteCertificateChainErrors) {
                        // Handle some issues of underlaying component with known incomplete CRL's
                        chain.ChainPolicy.VerificationFlags
                            = X509VerificationFlags.IgnoreEndRevocationUnknown
                            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                            | X509VerificationFlags.IgnoreRootRevocationUnknown;
                            ;
                        return chain.Build((X509Certificate2) certificate);
                    }

                    return errors == SslPolicyErrors.None;
                };
                // Request bodies are sent at once instead of waiting for a 100-Continue reply.
                ServicePointManager.Expect100Continue = false;
                // TCP keep-alive probes start after 60 s of idleness and repeat every second.
                ServicePointManager.SetTcpKeepAlive(true, 60 * 1000, 1000);
                ServicePointManager.DnsRefreshTimeout = 60 * 1000;
                // Some runtimes do not implement this setter and throw NotImplementedException.
                // That exception is ignored so the idle-time setting below still runs.
                try { ServicePointManager.EnableDnsRoundRobin = true; } catch (NotImplementedException) { }
                ServicePointManager.MaxServicePointIdleTime = 60 * 1000;
            }

            /// <summary>
            /// The owning Relay supplies Accept-Language, logging and the certificate checks. It
            /// must be set before execution, because SendRequest reads it unconditionally.
            /// </summary>
            public Relay Relay { private get; set; }

            /// <summary>
            /// Sent in the trace headers of every attempt. It is generated once and cached, so all
            /// retries of one call carry the same value, a 32-character hex string in Guid "N"
            /// format. Setting null or whitespace makes the next read generate a fresh one.
            /// </summary>
            public string TraceId {
                get {
                    if (string.IsNullOrWhiteSpace(_traceId)) {
                        _traceId = Guid.NewGuid().ToString("N");
                    }

                    return _traceId;
                }

                set {
                    _traceId = value;
                }
            }


            public string Method { private get; set; }
            public string Url { private get; set; }
            public WebHeaderCollection Headers { private get; set; }

            /// <summary>
            /// A string is sent as text, with a JSON content type by default, and a byte array is
            /// sent raw. Any other value, or null, sends an empty body on non-GET requests.
            /// </summary>
            public object Payload { private get; set; }
            public bool FollowRedirects { private get; set; }
            public bool ShareCookies { private get; set; }
            /// <summary>
            /// Null means ConnectionTimeout applies. When set, it also bounds the whole retry loop,
            /// back-off sleeps included, and the caller's wait on a non-MTA thread.
            /// </summary>
            public TimeSpan? Timeout { private get; set; }
            /// <summary>
            /// Total attempts allowed, the first one included. With 4, the request is sent at most
            /// four times, unless the WebException status makes InternalExecute give up earlier.
            /// </summary>
            public int MaxSendAttempts { private get; set; }

            // Statuses the caller declares as an expected, caller-handled failure outcome (see
            // Relay.Send). Such a failure is not logged as an error.
            public ICollection<HttpStatusCode> ExpectedFailureStatuses { private get; set; }

            /// <summary>
            /// True only when a response was received and its status is in ExpectedFailureStatuses.
            /// A null collection means no status is expected.
            /// </summary>
            private bool FailedWithExpectedStatus() {
                return Response != null && ExpectedFailureStatuses != null && ExpectedFailureStatuses.Contains(Response.StatusCode);
            }

            /// <summary>
            /// Set by SendRequest from the last received response, error responses included, and
            /// cleared at the start of each attempt.
            /// </summary>
            public ResponseData Response { get; private set; }
            /// <summary>
            /// Holds the whole call's failure, which ExecuteRequest throws again on the caller's
            /// thread with the original stack trace kept.
            /// </summary>
            public ExceptionDispatchInfo Exception { get; private set; }

            /// <summary>
            /// Returns the response, or null in fire-and-forget mode, and rethrows any captured
            /// failure. On an MTA thread the attempt loop runs inline. Otherwise it runs on a pool
            /// thread while the caller blocks in SafeEvent.Wait, which returns when the worker
            /// signals the event or the time limit passes.
            /// </summary>
            public ResponseData ExecuteRequest(bool fireAndForget)
            {
                if (fireAndForget)
                {
                    // If talking in fire-and-forget mode then no further processing
                    // is possible, thus just add it to the thread-pool.
                    ThreadPool.QueueUserWorkItem(workItem =>
                    {
                        ((BackgroundData)workItem).InternalExecute();
                        return;
                    }, this);
                    // No response or exception reaches the caller in this mode, but
                    // InternalExecute still logs the outcome in its finally block.
                    return null;
                }

                // Callers on any other apartment state hand the work to a pool thread and wait for
                // it to finish.
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
                {
                    // MTA threads can do async / IO-completion.
                    InternalExecute();
                }
                else
                {
                    // Use separate thread in MTA mode but synchronously wait for it...
                    var timeout = -1;
                    if (Timeout.HasValue)
                    {
                        // The wait allows the request timeout plus the DNS allowance plus 50 ms of
                        // slack. For example, a 30 s Timeout gives 30000 + 15000 + 50 = 45050 ms.
                        // Without a Timeout the wait stays -1, which means no limit.
                        timeout = (int)Timeout.Value.TotalMilliseconds + DnsTimeout + 50;
                    }

                    using (var safeEvent = new SafeEvent())
                    {
                        ThreadPool.QueueUserWorkItem(workItem =>
                        {
                            ((BackgroundData)workItem).InternalExecute();
                            safeEvent.SafeTrigger();
                        }, this);

                        // If the wait expires, Wait throws TimeoutException to the caller while
                        // the worker may still be running. SafeTrigger later sees the handle that
                        // the using block has disposed and does not signal it.
                        safeEvent.Wait(timeout);
                    }
                }

                // On the waiting path, InternalExecute sets Exception in its catch block before
                // the worker triggers the event, so a completed run is fully visible here.
                if (Exception != null)
                {
                    Exception.Throw();
                }

                return Response;
            }

            /// <summary>
            /// With retry 2, the base is 5 × 2 × 2 = 20 s, multiplied by a jitter in [0.5, 1.5), so
            /// the sleep lands between 10 s and 30 s. Retry 1 gives 2.5–7.5 s and retry 3 gives
            /// 22.5–67.5 s. A Retry-After value from the server replaces this result in
            /// InternalExecute.
            /// </summary>
            private TimeSpan CalculateBackOff(int retry)
            {
                // Backoff grows quadratically (retry^2 x 5s) with +/-50% random jitter, so that a
                // fleet of clients failing at the same moment spreads out instead of retrying in
                // lockstep.
                // Random is not thread-safe, and this runs on concurrent worker threads, hence the lock.
                double jitter;
                lock (backOffJitter)
                {
                    jitter = 0.5 + backOffJitter.NextDouble();
                }

                return TimeSpan.FromSeconds(5 * retry * retry * jitter);
            }

            /// <summary>
            /// Walks the InnerException chain from the given exception inward and returns the first
            /// exception of type T, or null when there is none. It finds the WebException buried
            /// under the wrappers that SendRequest builds.
            /// </summary>
            private static T FindRootException<T>(Exception exception) where T : Exception
            {
                if (exception == null)
                {
                    return null;
                }

                return exception as T ?? FindRootException<T>(exception.InnerException);
            }

            // WebResponse.Headers throws ObjectDisposedException once the response is disposed.
            private static string SafeGetHeader(WebResponse response, string headerName) {
                // Returns null for a null response or header collection as well as for a disposed
                // one, so callers can pass webError?.Response directly.
                try {
                    return response?.Headers?.Get(headerName);
                } catch (ObjectDisposedException) {
                    return null;
                }
            }

            // Accepts both Retry-After forms: delta-seconds or an HTTP date
            // (RFC 7231 section 7.1.3 / RFC 1123). Returns null when the header is
            // absent or unparsable.
            private static TimeSpan? ParseRetryAfter(string headerValue) {
                if (string.IsNullOrWhiteSpace(headerValue)) {
                    return null;
                }

                int seconds;
                // NumberStyles.None accepts only plain digits. So "120" becomes 120 s, while "-5"
                // or "+5" falls through to the date parse.
                if (int.TryParse(headerValue.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) {
                    return TimeSpan.FromSeconds(seconds);
                }

                DateTimeOffset date;
                if (DateTimeOffset.TryParse(headerValue, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out date)) {
                    // A date in the past yields zero, so the next attempt starts with no sleep. A
                    // date 30 s ahead yields about 30 s.
                    var delta = date - DateTimeOffset.UtcNow;
                    return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;
                }

                return null;
            }

            // Record per-layer timing on a failed attempt:
            //   Attempt-Duration: the failing attempt (back-off sleep excluded)
            //   Total-Duration:   all attempts (back-off sleeps included)
            private static void RecordDurations(Exception exception, Stopwatch attemptWatch, Stopwatch totalWatch)
            {
                // Stops only the attempt watch. The total watch keeps running for later attempts
                // and for the summary in InternalExecute's finally block.
                attemptWatch.Stop();
                exception.Data["Attempt-Duration"] = $"{attemptWatch.ElapsedMilliseconds} ms (this attempt, back-off excluded)";
                exception.Data["Total-Duration"] = $"{totalWatch.ElapsedMilliseconds} ms (all attempts, back-off included)";
            }

            /// <summary>
            /// Runs the attempt loop for one call and does not let an exception escape. Success
            /// leaves Response set and breaks out, and any failure ends up captured in Exception.
            /// retry counts attempts from 0, and the first pass skips back-off. expectRetryAfter
            /// keeps a minimum attempt count raised by a connection-level failure on the first
            /// attempt. retryTimeout carries a capped Retry-After value into the next iteration.
            /// </summary>
            void InternalExecute()
            {
                var elapsed = Stopwatch.StartNew();
                var retry = -1;
                var expectRetryAfter = 0;
                TimeSpan? retryTimeout = null;
                Exception lastError = null;

                try {
                    while (true) {
                        // Before each attempt after the first, sleeps for the server's Retry-After
                        // if one was seen, otherwise for the computed back-off. retryTimeout is
                        // cleared, so one Retry-After applies to one sleep only.
                        if ((++retry) > 0) {
                            var backOff = retryTimeout ?? CalculateBackOff(retry);
                            retryTimeout = null;

                            // Gives up before sleeping when the sleep would overrun the caller's
                            // Timeout. For example, Timeout 60 s, 50 s already spent and a 20 s
                            // back-off make 70 s > 60 s. The TimeoutException then goes straight
                            // to the outer catch with no further attempt.
                            if (Timeout.HasValue && elapsed.Elapsed + backOff > Timeout.Value) {
                                throw new TimeoutException("Time-out will expire during back-off period.");
                            }

                            Thread.Sleep(backOff);
                            Trace.WriteLine("Retrying after error...");
                        }

                        var attemptWatch = Stopwatch.StartNew();

                        try {
                            SendRequest(retry);

                            // lastError is only set by the retriable branch, so this warning
                            // appears only when an earlier attempt of this call failed and a later
                            // one succeeded.
                            if (retry > 0 && lastError != null) {
                                Relay.LogWarning(
                                    $"Backend request recovered after {retry} of {MaxSendAttempts} attempts: {Method} {Url}" +
                                    Environment.NewLine +
                                    RelayException.MergeMessages(lastError)
                                );
                            }

                            break;
                        } catch (Exception error) when (error is DefinitiveException || error is NotImplementedException || error is FileNotFoundException) {
                            // Definitive outcomes, not-found and not-implemented failures are
                            // never retried. Durations are recorded on the exception, a warning
                            // may be logged, and the exception is rethrown to the outer catch.
                            RecordDurations(error, attemptWatch, elapsed);

                            // A caller-declared expected failure status is reported back to the
                            // caller, who handles it, so it is not logged as a defect.
                            if (!FailedWithExpectedStatus()) {
                                var tolerated = false;

                                // A response carrying an application error envelope is a handled
                                // outcome reported back to the caller, not a communication fault.
                                if (FindRootException<WebException>(error)?.Data[ReachKey] is Reach reach && reach == Reach.Delivered) {
                                    tolerated = true;
                                }

                                if (tolerated == false) {
                                    Relay.LogWarning(
                                        $"Backend request failed without an application error: {Method} {Url}" +
                                        Environment.NewLine +
                                        RelayException.MergeMessages(error)
                                    );
                                }
                            }

                            // Rethrowing leaves the while loop, and the outer catch captures the
                            // exception into Exception.
                            throw;
                        } catch (Exception error) when (error is IntermittentException || error is TimeoutException || error is IOException) {
                            // Intermittent errors, timeouts (GatewayException included) and IO
                            // errors may be retried. Whether they are depends on the WebException
                            // status and the attempts left.
                            RecordDurations(error, attemptWatch, elapsed);
                            lastError = error;

                            if (retry > 0) {
                                // Records how many retries came before this failure, for example 2
                                // on the third attempt.
                                error.Data.Add("Retried", retry);
                            }

                            var webError = FindRootException<WebException>(error);
                            Trace.WriteLine($"Request failed: status={webError?.Status}, message={error}");

                            // A Retry-After header on the failed response overrides the computed
                            // back-off for the next sleep, capped at MaxRetryAfter. A value of 30
                            // stays 30 s, while 600 becomes 2 minutes.
                            var retryAfter = ParseRetryAfter(SafeGetHeader(webError?.Response, "Retry-After"));
                            if (retryAfter.HasValue) {
                                retryTimeout = retryAfter.Value < MaxRetryAfter ? retryAfter.Value : MaxRetryAfter;
                            }

                            var maxRetry = MaxSendAttempts;
                            // With no WebException in the chain, the status is treated as Timeout,
                            // which keeps maxRetry at MaxSendAttempts. IOExceptions built from 409
                            // or 423 responses carry no inner WebException and so take this path.
                            switch (webError?.Status ?? WebExceptionStatus.Timeout)
                            {
                                case WebExceptionStatus.NameResolutionFailure:
                                case WebExceptionStatus.ConnectFailure:
                                case WebExceptionStatus.SendFailure:
                                case WebExceptionStatus.KeepAliveFailure:
                                    // A connection-level failure on the first attempt raises the
                                    // minimum attempt count to min(MaxSendAttempts + 1, 2). With
                                    // MaxSendAttempts 1 this is 2, so one retry still happens, and
                                    // with 0 it is 1. The value persists for the rest of the loop.
                                    if (retry == 0) {
                                        expectRetryAfter = Math.Min(MaxSendAttempts + 1, 2);
                                    }

                                    break;

                                case WebExceptionStatus.Success:
                                    break;

                                case WebExceptionStatus.ReceiveFailure:
                                case WebExceptionStatus.PipelineFailure:
                                case WebExceptionStatus.ConnectionClosed:
                                    break;

                                case WebExceptionStatus.Timeout:
                                    break;

                                default:
                                    // Reached for every other status. Here a plain IOException,
                                    // neither intermittent nor a timeout, stops retrying, unless
                                    // an earlier expectRetryAfter lifts the count again through
                                    // the Math.Max below.
                                    if (!(error is IntermittentException) && !(error is TimeoutException)) {
                                        // Failure we have no clue about, do not retry.
                                        maxRetry = 0;
                                    }

                                    break;
                            }

                            maxRetry = Math.Max(maxRetry, expectRetryAfter);

                            // Stops once the attempts made reach the limit. With maxRetry 4, the
                            // failure on retry 3, the fourth attempt, is logged as an error and
                            // rethrown. With maxRetry 0, the first failure stops at once and the
                            // message reports 1 of 1 attempts.
                            if ((retry + 1) >= maxRetry) {
                                Relay.LogError(
                                    $"Backend request failed after {retry + 1} of {Math.Max(maxRetry, retry + 1)} attempts: {Method} {Url}" +
                                    Environment.NewLine +
                                    RelayException.MergeMessages(error)
                                );

                                throw;
                            }

                            // Releases the failed attempt's response before looping, because this
                            // exception object is dropped once the next attempt starts.
                            webError?.Response?.Dispose();
                        }
                    }
                } catch (Exception error) {
                    // Release the response of the failed attempt so the connection is not leaked.
                    FindRootException<WebException>(error)?.Response?.Dispose();

                    // Merge flattens the chain into one message and returns the error unchanged
                    // when nothing would differ. Capture keeps the stack for ExecuteRequest to
                    // rethrow.
                    Exception = ExceptionDispatchInfo.Capture(RelayException.Merge(error));
                } finally {
                    // Builds one summary per call, after all attempts. The inner try stops a
                    // logging failure from leaving the finally block and replacing the real
                    // outcome.
                    elapsed.Stop();

                    try {
                        var summary = $"Backend: {Method} {Url}\n\tElapsed: {elapsed.ElapsedMilliseconds} ms";

                        // A failure summary holds the source message and stack, plus the response
                        // body when it is text or JSON.
                        if (Exception != null) {
                            var source = Exception.SourceException;
                            var sourceMessage = (source.Message + "\n\n" + source.StackTrace).Trim();
                            if (sourceMessage != "") {
                                summary += "\n\n";
                                summary += sourceMessage;
                            }

                            if (Response != null) {
                                // Bodies whose content type starts with text/ or contains json are
                                // appended. Other bodies, such as binary ones, are left out.
                                if (Response.ContentType.StartsWith("text/") || Response.ContentType.IndexOf("json") != -1) {
                                    summary += "\n\n";
                                    summary += Response.Value;
                                }
                            }

                            // A failure the caller explicitly declared expected is a handled
                            // outcome. Record it as an ordinary diagnostic instead of writing
                            // it to the error log.
                            if (FailedWithExpectedStatus()) {
                                Trace.WriteLine(summary + "\n\t(expected by the caller, not logged as an error)");
                            } else {
                                Relay.LogError(summary);
                            }
                        } else {
                            if (Response != null) {
                                summary += $"\n\tStatus: {Response.StatusCode} ({Response.StatusDescription})"
                                    + $"\n\tContent-Type: {Response.ContentType}"
                                    + $"\n\tContent-Length: {Response.RawValue?.Length}";

                                // On success, up to the first 1024 characters of a string payload
                                // are included. Byte-array payloads are not.
                                if (Payload is string value && value.Length > 0) {
                                    summary += "\n\tPayload:\n" + value.Substring(0, Math.Min(1024, value.Length));
                                }
                            }

                            // A successful call is logged as a warning when it needed a retry or
                            // took more than 5 s. Otherwise it only goes to Trace.
                            if (retry > 0 || (elapsed.Elapsed.TotalSeconds > 5)) {
                                Relay.LogWarning(summary);
                            } else {
                                Trace.WriteLine(summary);
                            }
                        }
                    } catch (Exception error) {
                        Trace.WriteLine($"Internal error: {error}");
                    }
                }
            }

            // Reach is derived from the remote's own answer.
            private Reach ClassifyReach()
            {
                // Checks in order: no response, the proxy marker header, a proxy Server value,
                // then status, content type and body length, then the JSON shape. Only a JSON
                // object with one of the three field sets below counts as Delivered. For example,
                // a 400 with {"error":"x","message":"y"} is Delivered, while any 5xx or an HTML
                // 400 is NoApplicationEnvelope.
                if (Response == null)
                {
                    return Reach.NoApplicationEnvelope;
                }

                var headers = Response.Headers;
                if (headers != null)
                {
                    // A lime-proxy error template is its unambiguous self-attribution.
                    if (!string.IsNullOrWhiteSpace(headers.Get(ProxyMarkerHeader)))
                    {
                        return Reach.NotDelivered;
                    }

                    var server = (headers.Get("Server") ?? string.Empty).Trim();
                    if (server.Length > 0 && ProxyServerValues.Contains(server))
                    {
                        return Reach.NotDelivered;
                    }
                }

                // No application JSON envelope of any known flavour to have reached us.
                if (((int)Response.StatusCode >= 500)
                    || !IsJson(Response.ContentType)
                    || (Response.RawValue?.Length ?? 0) == 0)
                {
                    return Reach.NoApplicationEnvelope;
                }

                try
                {
                    // A body that is not a JSON object, such as an array or malformed text, throws
                    // here and the catch classifies it as NoApplicationEnvelope.
                    var value = JObject.Parse(Response.Value);
                    var envelope =
                        (value["type"] != null && value["hresult"] != null && value["message"] != null) || // Internal error format
                        (value["error"] != null && value["message"] != null) ||                            // HapiJs error format
                        (value["code"] != null && value["name"] != null && value["description"] != null);  // Amazon API-Gateway error format

                    return envelope ? Reach.Delivered : Reach.NoApplicationEnvelope;
                }
                catch(Exception error)
                {
                    Trace.WriteLine($"Failed to classify response body:\n{error}");
                    return Reach.NoApplicationEnvelope;
                }
            }

            /// <summary>
            /// Makes a single HTTP attempt. On success it stores Response. On failure it stores
            /// whatever response arrived and throws one of the types InternalExecute sorts into
            /// retriable and final ones. A NotSupportedException for a non-https URL, or an
            /// unmapped WebException, matches neither filter in InternalExecute and ends the loop
            /// at once.
            /// </summary>
            void SendRequest(int retry)
            {
                HttpWebResponse response = null;

                // Cleared per attempt, so an earlier attempt's response does not carry over into
                // this attempt's outcome or into FailedWithExpectedStatus.
                Response = null;
                Exception = null;

                var request = (HttpWebRequest)WebRequest.Create(this.Url);
                try
                {
                    request.Headers.Add("Accept-Language", this.Relay.AcceptLanguage);

                    // Restricted headers are set through their HttpWebRequest properties, because
                    // adding them to the Headers collection throws. Host is skipped and derived
                    // from the URL below, and blank values are dropped.
                    foreach (var name in Headers.AllKeys)
                    {
                        var value = Headers[name];
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            switch (name)
                            {
                                case "Host":
                                    continue;
                                case "Accept":
                                    request.Accept = value;
                                    break;
                                case "Expect":
                                    request.Expect = value;
                                    break;
                                case "Content-Type":
                                    request.ContentType = value;
                                    break;
                                case "Transfer-Encoding":
                                    request.TransferEncoding = value;
                                    break;
                                case "Referer":
                                    request.Referer = value;
                                    break;
                                default:
                                    request.Headers.Add(name, value);
                                    break;
                            }
                        }
                    }

                    request.Host = request.RequestUri.GetComponents(request.RequestUri.IsDefaultPort ? UriComponents.Host : UriComponents.HostAndPort, UriFormat.UriEscaped);
                    // Pooled connections to this endpoint are recycled after 2 minutes.
                    request.ServicePoint.ConnectionLeaseTimeout = 2 * 60 * 1000;

                    request.Method = Method;
                    request.KeepAlive = true;
                    request.ReadWriteTimeout = (int)(Timeout ?? ConnectionTimeout).TotalMilliseconds;
                    // The overall timeout adds DnsTimeout on top of the read/write timeout. For
                    // example, Timeout 30 s gives ReadWriteTimeout 30000 ms and Timeout 45000 ms.
                    request.Timeout = (int)(Timeout ?? ConnectionTimeout).TotalMilliseconds + DnsTimeout;
                    request.UserAgent = UserAgent;
                    request.AllowAutoRedirect = FollowRedirects;

                    if (ShareCookies) {
                        request.CookieContainer = CookieManager.GetCookieContainer(request.RequestUri);
                    }

                    // ~None sets every decompression flag the enum defines.
                    request.AutomaticDecompression = ~DecompressionMethods.None;
                    request.Headers.Add("Accept-Encoding", "gzip, compress, deflate");

                    // These trace headers repeat TraceId on every attempt and report the attempt
                    // number, 0 for the first, and the effective timeout in milliseconds.
                    request.Headers.Add("X-LDCMC-TraceId", TraceId);
                    request.Headers.Add("X-LDCMC-Retry", retry.ToString());
                    request.Headers.Add("X-LDCMC-Timeout", ((int)(this.Timeout ?? ConnectionTimeout).TotalMilliseconds).ToString());
                    request.Headers.Add("X-Lime-FailFastAndRetry", TraceId);
                    // The seconds since 1970 are formatted with "0", that is rounded to a whole
                    // number, and placed before the trace identifier.
                    request.Headers.Add("x-amzn-trace-id", string.Format("Root=1-{0:0}-{1}",
                        (DateTime.UtcNow.Subtract(unixEpoch)).TotalSeconds, TraceId));

                    if (Relay.SkipCertificateValidation(request.RequestUri)) {
                        request.ServerCertificateValidationCallback
                            = (sender, certificate, chain, errors) => {
                                var currentValue = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
                                var ignoreCertErrorsIndex = currentValue.IndexOf("--ignore-certificate-errors");
                                if (ignoreCertErrorsIndex == -1)
                                {
                                    currentValue = currentValue + " --ignore-certificate-errors";
                                    Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", currentValue, EnvironmentVariableTarget.Process);
                                }
                                return true;
                            }
                        ;
                    } else if (string.Compare(request.RequestUri.Scheme, "https", true) != 0) {
                        // Hosts that do not qualify for SkipCertificateValidation must use https.
                        // Any other scheme fails before anything is sent, and InternalExecute does
                        // not retry NotSupportedException.
                        throw new NotSupportedException("Insecure protocol.");
                    }

                    // Bodies are only written for non-GET methods, so a GET never sends the
                    // payload.
                    if (request.Method != "GET")
                    {
                        if (Payload is string stringPayload && !string.IsNullOrEmpty(stringPayload))
                        {
                            // An explicit Content-Type from the caller's headers wins, otherwise
                            // string payloads default to JSON. StreamWriter writes the text as
                            // UTF-8 without a byte-order mark.
                            request.ContentType = request.ContentType ?? "application/json";

                            using (var stream = new StreamWriter(request.GetRequestStream()))
                            {
                            stream.Write(stringPayload);
                            }
                        }
                        else if (Payload is byte[] binaryPayload)
                        {
                            request.ContentType = request.ContentType ?? "application/octet-stream";
                            request.ContentLength = binaryPayload.Length;
                            using (var stream = request.GetRequestStream())
                            {
                                stream.Write(binaryPayload, 0, binaryPayload.Length);
                            }
                        }
                        else
                        {
                            // Non-GET requests without a usable payload send an explicit zero
                            // Content-Length.
                            request.ContentLength = 0;
                        }
                    }

                    // ResponseData copies the body while the response is still open, because the
                    // using block disposes it afterwards.
                    using (response = (HttpWebResponse)request.GetResponse())
                    {
                        Response = new ResponseData(request.RequestUri, response);

                        // An empty JSON or XML body counts as a failure. It is raised as a
                        // WebException with status Success and the response attached, so the
                        // HTTP-response catch below handles it. With a 2xx status no mapping
                        // applies there, so that WebException is rethrown and not retried.
                        if (response.ContentLength == 0 && (IsJson(response.ContentType) || IsContentType(response.ContentType, "text/xml"))) {
                            var rawError = new IOException("No response data.");
                            throw new WebException(rawError.Message, rawError, WebExceptionStatus.Success, response);
                        }

                        // The expiry check only runs when no per-request validation callback was
                        // installed. It warns when fewer than 30 days remain and less than about
                        // half the lifetime is left. A 90-day certificate with 20 days left gives
                        // 90 > 41 and warns, while a 30-day one with 15 left gives 30 > 31, which
                        // is false, and stays quiet.
                        var certificate2 = request.ServicePoint.Certificate;
                        if (certificate2 != null && request.ServerCertificateValidationCallback == null) {
                            var information = new X509Certificate2(certificate2);
                            var totalDays = (int)Math.Floor((information.NotAfter - information.NotBefore).TotalDays);
                            var currentDays = (int)Math.Floor((information.NotAfter - DateTime.Today).TotalDays);
                            if ((totalDays > (currentDays * 2 + 1))
                                && (currentDays < 30)
                                && !Relay.CertificateWarnings.ContainsKey(request.Host)
                            ){
                                // Hosts under the two listed suffixes are not recorded, so for
                                // them the warning repeats on every request. Other hosts go into
                                // the shared CertificateWarnings map and are warned about once per
                                // process.
                                if (!request.Host.EndsWith(".cloud-service.example") && !request.Host.EndsWith(".hosting-partner.example")) {
                                    Relay.CertificateWarnings.Add(request.Host, currentDays);
                                }

                                Relay.LogWarning($"Certificate for {request.Host} will expire in {currentDays} days.");
                            }
                        }

                        // Cookies set by the response are stored under its final URI, which
                        // differs from the request URI after a redirect.
                        if (ShareCookies) {
                            CookieManager.AddCookies(response.ResponseUri, response.Cookies);
                        }
                    }
                } catch(WebException error) when ((response = error.Response as HttpWebResponse) != null) {
                    // Represents a web exceptions that includes a http-response, i.e. HTTP related error (HTTP 4xx ans 5xx)
                    error.Data.Add("Origin", "Backend");
                    // This branch handles WebExceptions that carry an HTTP response: 4xx, 5xx or
                    // the empty-body case above. The filter also assigns response for the code
                    // below. The Data entries describe the request for MergeMessages, and each
                    // Data.Add needs a key not yet on this WebException.
                    error.Data.Add("TraceId", this.TraceId);
                    error.Data.Add("Timestamp", DateTime.Now);
                    error.Data.Add("ErrorType", error.Status);
                    error.Data.Add("Url", request.RequestUri.GetComponents(UriComponents.AbsoluteUri, UriFormat.Unescaped));
                    // Redirected is only recorded when the final URI differs from the requested
                    // one.
                    if (request.RequestUri.AbsoluteUri != response.ResponseUri.AbsoluteUri) {
                        error.Data.Add("Redirected", response.ResponseUri.GetComponents(UriComponents.AbsoluteUri, UriFormat.Unescaped));
                    }
                    error.Data.Add("Method", request.Method);
                    error.Data.Add("Status", $"{response.StatusCode} [({(int)response.StatusCode}) {response.StatusDescription}]");
                    error.Data.Add("Content-Type", response.ContentType);

                    // All Server header values are joined, so two values become "a, b".
                    var serverHeader = response.Headers.GetValues("Server");
                    if (serverHeader != null && serverHeader.Length > 0) {
                        error.Data.Add("Server", string.Join(", ", serverHeader));
                    }

                    // Response is set from the error response, so callers and
                    // FailedWithExpectedStatus can see its status, headers and body.
                    Response = new ResponseData(request.RequestUri, response);

                    if (ShareCookies) {
                        CookieManager.AddCookies(response.ResponseUri, response.Cookies);
                    }

                    // Reach is evaluated once, against the remote's own answer; the
                    // mapping below consumes it rather than rediscovering it per status.
                    var reach = ClassifyReach();
                    // Stored on the WebException, which remains the innermost WebException of
                    // whatever is thrown, so InternalExecute finds it through FindRootException.
                    error.Data.Add(ReachKey, reach);

                    var rawException = (Exception)error;
                    // For JSON error bodies, the message comes from message or description with
                    // whitespace collapsed. It falls back to error, strerror, name and finally the
                    // WebException message.
                    if (IsJson(Response.ContentType)) {
                        if (Response.RawValue?.Length > 0) {
                            try {
                                var payload = JObject.Parse(Response.Value);
                                if (payload != null) {
                                    string message = Regex.Replace((payload.Value<string>("message") ?? payload.Value<string>("description") ?? "").Trim(), @"\s+", " ");
                                    if (string.IsNullOrWhiteSpace(message)) {
                                        message = payload.Value<string>("error")
                                            ?? payload.Value<string>("strerror")
                                            ?? payload.Value<string>("name")
                                            ?? error.Message;
                                    }

                                    // type defaults to "core", and only the type "ldc" gets the
                                    // special handling below.
                                    string type = payload.Value<string>("type") ?? "core";
                                    int code = rawException.HResult;

                                    string hResult = payload.Value<string>("hresult");
                                    if (!string.IsNullOrWhiteSpace(hResult)) {
                                        // hresult may be hex with 0x, signed decimal or unsigned
                                        // decimal. For example, "2147942405" parses as unsigned
                                        // and casts to -2147024891, the same bits as 0x80070005. A
                                        // value that cannot be parsed throws, and the catch below
                                        // then keeps the raw body as Content.
                                        code = hResult.StartsWith("0x") ? Convert.ToInt32(hResult, 16)
                                            : (hResult.StartsWith("-") ? Convert.ToInt32(hResult) : (int)Convert.ToUInt32(hResult, 10));

                                        if (type == "ldc") {
                                            // A zero code with the generic message "Unknown
                                            // error." is replaced by a fixed code and message. The
                                            // recommendation depends on whether the response came
                                            // from the loopback host.
                                            if (code == 0 && message == "Unknown error.") {
                                                code = unchecked((int)0x801901F4);
                                                message = "Failed to call back-end API in LDC (Microsoft Windows COM+ Application).";
                                                if (!payload.ContainsKey("Recommendation")) {
                                                    if (Response.ResponseUri.IsLoopback) {
                                                        payload.Add("Recommendation", "Restart local LDC back-end in COM+ (Nordalix Data Components).");
                                                    } else {
                                                        payload.Add("Recommendation", "Contact support, LDC is not responding correctly.");
                                                    }
                                                }
                                            }

                                            if (code == unchecked((int)0x80041002)) {
                                                payload["Recommendation"] = "Ensure that caches in LDC are updated, manual workaround via LISA:\r\n\t1 - Open designer\r\n\t2 - Choose any random card\r\n\t3 - Add a random field\r\n\t4 - Save\r\n\t5 - Remove field\r\n\t6 - Save\r\n\t7 - Restart Lime CRM Desktop";
                                            }

                                            // For "Undefined error.", the message is taken from
                                            // the runtime's text for the HRESULT when that text
                                            // does not merely echo the code in hex. Two codes have
                                            // fixed fallback messages instead.
                                            if (message == "Undefined error.") {
                                                var fallbackMessage = Marshal.GetExceptionForHR(code).Message;
                                                if (!string.IsNullOrWhiteSpace(fallbackMessage)
                                                    && fallbackMessage.IndexOf(code.ToString("X")) < 0
                                                ) {
                                                    message = fallbackMessage;
                                                } else if (code == unchecked((int)0x80040E21)) {
                                                    message = "Multiple-step database operation generated errors. No work was done.";
                                                } else if (code == unchecked((int)0x80070005)) {
                                                    message = "Access denied.";
                                                }

                                                if (!payload.ContainsKey("Recommendation")) {
                                                    payload.Add("Recommendation", "Check logs for LDC and database for additional details.");
                                                }
                                            }

                                            if (code == unchecked((int)0x80040E21)) {
                                                // OLE DB Error (-2147217887)
                                                error.Data["Origin"] = "Database";
                                                // Only a message containing "deadlock" becomes a
                                                // DeadlockException. That type is an
                                                // IntermittentException, so InternalExecute retries
                                                // it.
                                                if (message.Contains("deadlock")) {
                                                    rawException = new DeadlockException(message, rawException, code);
                                                    payload["Recommendation"] = "Retry operation later, the database is currently locked by other operations.";
                                                } else if (!payload.ContainsKey("Recommendation")) {
                                                    payload.Add("Recommendation", "Review SQL-configuration in LISA.");
                                                }
                                            }

                                            if (code == unchecked((int)0x81024389)) {
                                                error.Data["Origin"] = "Database";
                                                payload["Recommendation"] = "The session list in Lime CRM backend is corrupted. Restart Lime CRM Desktop and login again.\r\n\r\nDatabase administrator can reset invalid sessions using:\r\nUPDATE [session] SET [active]=0, [status]=3 WHERE [active]=1";
                                            }
                                            
                                            // These three codes are wrapped as
                                            // IntermittentException. With status 500, the switch
                                            // below rethrows such a RelayException unchanged, so
                                            // the call is retried.
                                            if (code == unchecked((int)0x8007000E) || code == unchecked((int)0x800706BE) || code == unchecked((int)0x800705AF)) {
                                                error.Data["Origin"] = "LDC";
                                                payload["Recommendation"] = "Intermittent backend error, retry.";

                                                rawException = new IntermittentException(message, rawException, code);
                                            }
                                        }
                                    }

                                    // A new RelayException layer is added only when the message or
                                    // code differs from the current exception, so an unchanged
                                    // body adds no extra layer.
                                    if (rawException.Message != message || rawException.HResult != code) {
                                        rawException = new RelayException(message, rawException, code);
                                    }

                                    // Copies every non-blank string in the payload into Data,
                                    // keyed by its JSON path. For example,
                                    // {"error":{"detail":"x"}} adds error.detail = x. Values equal
                                    // to the message and paths already present are skipped.
                                    // Recommendations added above are copied the same way.
                                    foreach (var property in payload.Descendants()) {
                                        if (property.Type == JTokenType.String) {
                                            var stringValue = Regex.Replace(((string)property) ?? "", @"\s+", " ").Trim();
                                            if (!string.IsNullOrWhiteSpace(stringValue) && message != stringValue && !rawException.Data.Contains(property.Path)) {
                                                rawException.Data.Add(property.Path, stringValue);
                                            }
                                        }
                                    }
                                }
                            } catch(Exception parseError) {
                                Trace.WriteLine($"Failed to exctract additional defails from JSON error:\n{parseError}\nContent:\n{Response.Value}");
                                // On any parse or conversion failure, the raw body is kept on the
                                // exception instead of the extracted fields.
                                rawException.Data.Add("Content", Response.Value);
                            }
                        }
                    }

                    // A non-blank text/plain body becomes the message of a new RelayException
                    // layer. The exact body "missing session" also gets a recommendation.
                    if (IsContentType(Response.ContentType, "text/plain")) {
                        var value = Response.Value ?? "";
                        if (!string.IsNullOrWhiteSpace(value)) {
                            rawException = new RelayException(value, rawException, rawException.HResult);
                            if (value == "missing session") {
                                rawException.Data.Add("Recommendation", "Ensure the specified session identifier is available in the database.");
                            }
                        }
                    } else if (IsContentType(Response.ContentType, "text/html")) {
                        var value = Response.Value ?? "";
                        if (!string.IsNullOrWhiteSpace(value)) {
                            // For HTML starting with '<', the longer of the title and first h1
                            // texts becomes the message and the other is kept in Data. For
                            // example, title "502 Bad Gateway" and h1 "Bad Gateway" give the title
                            // as the message and header = Bad Gateway.
                            if (value.StartsWith("<")) {
                                var title = ExtractTextFromTagByName(value, "title");
                                var h1 = ExtractTextFromTagByName(value, "h1");
                                value = title.Length > h1.Length ? title : h1;

                                if (title != value) {
                                    rawException.Data.Add("title", title);
                                }

                                if (h1 != value) {
                                    rawException.Data.Add("header", h1);
                                }
                            }

                            // Line-break and paragraph tags become newlines before entities are
                            // decoded. So "a<br/>b &amp; c" becomes the two lines "a" and "b & c".
                            value = Regex.Replace(value, "</?(br|p)\\s*/?>", "\n", RegexOptions.IgnoreCase);
                            value = WebUtility.HtmlDecode(value).Trim();

                            if (!string.IsNullOrWhiteSpace(value)) {
                                rawException = new RelayException(value, rawException, rawException.HResult);
                            }
                        }
                    }

                    // Maps the status to the exception family that drives retries in
                    // InternalExecute. Every listed status and everything from 400 up throws, so
                    // only lower unlisted statuses fall through. The catch after the switch turns
                    // a proxy-answered (NotDelivered) 5xx into IntermittentException, so a proxy
                    // 500 that would be final is retried instead.
                    try {
                        switch (response.StatusCode) {
                            case HttpStatusCode.Unauthorized:
                                // The two 401 cases differ by URL path: the sessions endpoint gets
                                // an HRESULT from Session, and other paths a fixed one. Both wrap
                                // the original WebException, not rawException.
                                if (new Uri(Url).AbsolutePath != "/api/v1/sessions/") {
                                    // User is unauthorized.
                                    throw new DefinitiveException(error, unchecked((int)0x8102438A));
                                } else {
                                    // Password is invalid, user is unauthorized.
                                    throw new DefinitiveException(error, Session.HresultInvalidPassword);
                                }

                            case HttpStatusCode.NotFound:
                                // A 404 becomes FileNotFoundException, which InternalExecute never
                                // retries.
                                throw new FileNotFoundException(RelayException.MergeMessages(rawException), rawException);

                            // 409 and 423 become an IOException built from a message and HRESULT
                            // only, without rawException as inner exception. InternalExecute
                            // therefore finds no WebException, treats the status as Timeout and
                            // retries up to MaxSendAttempts.
                            case HttpStatusCode.Conflict:
                            case (HttpStatusCode)423:
                                // Is there an object in the database that is locked by someone else
                                // or object has changed since last load.
                                throw new IOException(RelayException.MergeMessages(rawException), unchecked((int)0x80070020));

                            case HttpStatusCode.NotImplemented:
                                // Ensure LDC isn't on when missing on a remote host.
                                if (request.RequestUri.AbsolutePath.Contains("/ldc/LDC.")) {
                                    if (request.RequestUri.Host.EndsWith(".cloud-service.example")) {
                                        rawException.Data.Add("Recommendation", "Partial outage for Lime CRM Cloud, please refer to https://status.vendor.example/ for details.");
                                    } else if (request.RequestUri.Host == "localhost") {
                                        rawException.Data.Add("Recommendation", "Ensure the Nordalix Data Components (LDC) are configured and running on the local machine.");
                                    } else {
                                        rawException.Data.Add("Recommendation", "Ensure the Nordalix Data Components (LDC) are configured and running on the server.");
                                    }
                                }

                                throw new NotImplementedException(RelayException.MergeMessages(rawException), rawException);

                            case HttpStatusCode.PreconditionFailed:
                                // Sent in response to LISA saving stuff, user probably has to login.
                                throw new DefinitiveException(rawException, unchecked((int)0x81034352));

                            case HttpStatusCode.Forbidden:
                                // Authorized but not allowed, for instance read-only user making a change etc.
                                throw new DefinitiveException(rawException, unchecked((int)0x80190193));

                            case HttpStatusCode.InternalServerError:
                                // A 500 whose body already produced a RelayException is rethrown
                                // as that exception. Otherwise it becomes a DefinitiveException
                                // with the body's code if one was parsed, else a fixed code.
                                if (rawException is RelayException) {
                                    // Some known RelayException identified, do not make it sound like a LDC-bug, return as-is.
                                    throw rawException;
                                }

                                // An unspecified error in LDC, definitively not retriable since
                                // HTTP received an answer from the destination.
                                throw new DefinitiveException(rawException, (error.HResult != rawException.HResult) ? rawException.HResult : unchecked((int)0x801901F4));

                            case HttpStatusCode.ServiceUnavailable:
                                // A 503 is intermittent and therefore retried.
                                throw new IntermittentException(rawException, Session.HresultServiceUnavailable);

                            case HttpStatusCode.BadGateway:
                            case HttpStatusCode.GatewayTimeout:
                                // 502 and 504 become GatewayException, a TimeoutException, so they
                                // are retried. Its constructor also counts them in
                                // Relay.GatewayTimeouts.
                                error.Data["Origin"] = "Communication";
                                // Mark as gateway-timeout since we have no clue what happened on the other end
                                // of the gateway.
                                throw new GatewayException(rawException, Response.StatusCode);

                            case HttpStatusCode.RequestTimeout:
                                error.Data["Origin"] = "Communication";
                                throw new TimeoutException(RelayException.MergeMessages(rawException), rawException);

                            case HttpStatusCode.UnsupportedMediaType:
                                // Failed to proccess request, probably missing error-description.
                                rawException.Data.Add("Request-Type", request.ContentType);
                                // 415 and 413 record the request's content type or length for
                                // diagnosis and are final.
                                throw new DefinitiveException(rawException, unchecked((int)0x8019019F));

                            case HttpStatusCode.RequestEntityTooLarge:
                                // Failed to proccess request, probably missing error-description.
                                rawException.Data.Add("Request-Length", request.ContentLength);
                                throw new DefinitiveException(rawException, unchecked((int)0x8019019D));

                            default:
                                // Other statuses map by class. For example, 507 becomes an
                                // IntermittentException with HRESULT 0x801901FB, and 422 becomes a
                                // DefinitiveException with 0x801901A6.
                                if ((int)Response.StatusCode >= 500) {
                                    throw new IntermittentException(rawException, HresultFromStatus(Response.StatusCode));
                                }
                                else if ((int)Response.StatusCode >= 400) {
                                    throw new DefinitiveException(rawException, HresultFromStatus(Response.StatusCode));
                                }

                                break;
                        }
                    } catch (Exception statusError) when (reach == Reach.NotDelivered && (int)Response.StatusCode >= 500 && !(statusError is IntermittentException)) {
                        // A 5xx that never reached the application is remapped to its
                        // retriable equivalent.
                        throw new IntermittentException(statusError, HresultFromStatus(Response.StatusCode));
                    }

                    // Only reached for statuses that were not mapped. The enriched exception is
                    // thrown when the body changed it, otherwise the WebException is rethrown with
                    // its stack.
                    if (rawException != error) {
                        throw rawException;
                    }

                    throw;
                } catch(WebException error) {
                    // Represents a standard web exception, i.e. non-HTTP related (like invalid target url)
                    error.Data.Add("Origin", "Channel");
                    // Handles WebExceptions without a response: DNS, connection, TLS and timeout
                    // failures. The Data entries are added before mapping, so they travel inside
                    // the wrapper.
                    error.Data.Add("TraceId", this.TraceId);
                    error.Data.Add("Timestamp", DateTime.Now);
                    error.Data.Add("ErrorType", error.Status);
                    error.Data.Add("Url", request.RequestUri.GetComponents(UriComponents.AbsoluteUri, UriFormat.Unescaped));
                    error.Data.Add("Method", request.Method);

                    // Standard web errors in the communication
                    switch (error.Status) {
                        // Certificate trust and secure-channel failures are final.
                        case WebExceptionStatus.TrustFailure:
                            throw new DefinitiveException(error, unchecked((int)0x800B010B));

                        case WebExceptionStatus.SecureChannelFailure:
                            throw new DefinitiveException(error, unchecked((int)0x80072F7D));

                        // Name-resolution and connect failures are intermittent. On the first
                        // attempt they also raise the minimum attempt count in InternalExecute.
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            error.Data["Origin"] = "Network";
                            throw new IntermittentException(error, Session.HresultServerNotAvailable);

                        // A timeout becomes a TimeoutException and is retried while attempts
                        // remain and the overall Timeout allows.
                        case WebExceptionStatus.Timeout:
                            error.Data["Origin"] = "Communication";
                            throw new TimeoutException(RelayException.MergeMessages(error), error);

                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.PipelineFailure:
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure:
                            error.Data["Origin"] = "Communication";
                            throw new IntermittentException(error, Session.HresultServerNotAvailable);
                    }

                    // Unknown error
                    throw;
                }
            }
        }

        /// <summary>
        /// A contract resolver that omits any property whose current value is Type.Missing. For
        /// example, new { a = 1, b = Type.Missing } serializes as {"a":1}. The value is looked up
        /// by reflection as a property of the member's name on the runtime type. For a field, or
        /// when no property matches, the value is null and the member is written.
        /// </summary>
        [ComVisible(false)]
        public class ExcludeMissingValueContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var jsonProperty = base.CreateProperty(member, memberSerialization);
                jsonProperty.ShouldSerialize =
                    instance =>
                    {
                        var value = instance.GetType()
                            .GetProperty(member.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                            ?.GetValue(instance);
                        return value != Type.Missing;
                    };
                return jsonProperty;
            }

            /// <summary>
            /// The shared instance used by SerializeParameters, so Json.NET can cache the contracts
            /// it resolves.
            /// </summary>
            public static readonly ExcludeMissingValueContractResolver Instance = new ExcludeMissingValueContractResolver();
        }

        /// <summary>
        /// Exception for backend failures. Every constructor adds the new instance to a static
        /// backlog capped at maxBacklog entries, so constructing one has a process-wide side
        /// effect. HResult carries the error code that callers and the retry logic see.
        /// </summary>
        [ComVisible(false)]
        public class RelayException: ExternalException
        {
            static readonly int maxBacklog = 10; // Represents maximum number of errors kept in memory, used to check previous error on the channel in RelayException.MergeMessages.

            private static List<RelayException> Backlog = new List<RelayException>(maxBacklog);

            /// <summary>
            /// Returns the errors recorded since the last call, oldest first, and empties the
            /// backlog under the same lock, so no entry is returned twice.
            /// </summary>
            public static RelayException[] CheckBacklog() {
                lock(RelayException.Backlog) {
                    try {
                        return RelayException.Backlog.ToArray();
                    } finally {
                        RelayException.Backlog.Clear();
                    }
                }
            }

            /// <summary>
            /// Walks from the outer exception inward, turning each one into its message followed by
            /// tab-indented Data entries. The text is split at blank lines, duplicate blocks are
            /// dropped, and the rest is joined with blank lines. For example, a wrapper whose
            /// message equals its inner message, neither with Data, yields that message once.
            /// </summary>
            public static string MergeMessages(Exception outerException) {
                var mergedMessages = new List<string>();

                for(var exception = outerException; exception != null; exception = exception.InnerException) {
                    var exceptionMessage = new StringBuilder(exception.Message ?? "");

                    foreach(DictionaryEntry property in exception.Data) {
                        exceptionMessage.Append(string.Format("\n\t{0}: {1}", property.Key, property.Value));
                    }

                    if (exceptionMessage.Length != 0) {
                        mergedMessages.AddRange(exceptionMessage.ToString().Split(new string[] { "\r\n\r\n", "\r\r", "\n\n" }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }

                return string.Join("\r\n\r\n", mergedMessages.Distinct()).Trim();
            }

            public static Exception Merge(Exception outerException) {
                return Merge(outerException, outerException.HResult);
            }

            /// <summary>
            /// Returns the exception itself when the merged message and the code already match, so
            /// merging an already-merged exception adds no further layer. Otherwise it wraps the
            /// exception in a RelayException with the merged message.
            /// </summary>
            public static Exception Merge(Exception outerException, int errorCode) {
                var message = MergeMessages(outerException);
                return (errorCode == outerException.HResult && message == outerException.Message)
                    ? outerException : new RelayException(message, outerException, errorCode);
            }

            /// <summary>
            /// When the new error wraps a RelayException already in the backlog, the wrapper
            /// replaces that entry. The oldest entries are then dropped until there is room, so the
            /// backlog never holds more than maxBacklog entries.
            /// </summary>
            private static void AddToBacklog(RelayException error)
            {
                lock(RelayException.Backlog) {
                    if (error.InnerException is RelayException innerError) {
                        var existingIndex = RelayException.Backlog.IndexOf(innerError);
                        if (existingIndex != -1) {
                            // Subsequent error discovered higher up the stack, i.e. remove the correlated error with less information.
                            RelayException.Backlog.RemoveAt(existingIndex);
                        }
                    }

                    while (RelayException.Backlog.Count >= maxBacklog) {
                        // Maximum number of assotiated exceptions reached, truncate the backlog by removing older errors.
                        RelayException.Backlog.RemoveAt(0);
                    }

                    if (RelayException.Backlog.Capacity < maxBacklog) {
                        RelayException.Backlog.Capacity = maxBacklog;
                    }

                    RelayException.Backlog.Add(error);
                }
            }

            /// <summary>
            /// Removes one specific error under the lock. Errors that are not RelayExceptions are
            /// ignored.
            /// </summary>
            internal static void RemoveFromBacklog(Exception error) {
                lock(RelayException.Backlog) {
                    if (error is RelayException knownException) {
                        RelayException.Backlog.Remove(knownException);
                    }
                }
            }

            public RelayException() {
                AddToBacklog(this);
            }

            public RelayException(string message) : base(message) {
                AddToBacklog(this);
            }

            public RelayException(string message, Exception innerException)
                : base(message, innerException) {
                AddToBacklog(this);
            }

            public RelayException(string message, int errorCode)
                : base(message, errorCode) {
                AddToBacklog(this);
            }

            public RelayException(string message, Exception innerException, int errorCode)
                : base(message, innerException) {
                // HResult is set after the base constructor, overriding its default.
                AddToBacklog(this);
                HResult = errorCode;
            }

            protected RelayException(SerializationInfo info, StreamingContext context)
                : base(info, context) {
                AddToBacklog(this);
            }
        }

        /// <summary>
        /// Marks a failure that InternalExecute may retry. The forms without a message take it from
        /// MergeMessages of the inner exception, so the full chain text becomes this exception's
        /// message.
        /// </summary>
        [ComVisible(false)]
        public class IntermittentException : RelayException
        {
            public IntermittentException(string message, Exception innerException, int hr) : base(message, innerException) {
                HResult = hr;
            }

            public IntermittentException(Exception innerException) : base(RelayException.MergeMessages(innerException), innerException) {
            }

            public IntermittentException(Exception innerException, int hr) : this(innerException) {
                HResult = hr;
            }
        }

        /// <summary>
        /// Derives from TimeoutException instead of RelayException, so it is retried as a timeout
        /// and not added to the backlog. Each one constructed bumps the shared gateway-timeout
        /// counter. HResult is the HTTP-facility code for the status, for example 0x801901F8 for
        /// 504.
        /// </summary>
        [ComVisible(false)]
        public class GatewayException : TimeoutException
        {
            public GatewayException(Exception innerException, HttpStatusCode statusCode)
                : base(RelayException.MergeMessages(innerException), innerException) {
                HResult = HresultFromStatus(statusCode);

                Interlocked.Increment(ref Relay.GatewayTimeouts);
            }
        }

        /// <summary>
        /// Marks a failure that InternalExecute never retries. Its message is the merged text of
        /// the inner exception.
        /// </summary>
        [ComVisible(false)]
        public class DefinitiveException : RelayException
        {
            public DefinitiveException(Exception innerException) : base(RelayException.MergeMessages(innerException), innerException) {
            }

            public DefinitiveException(Exception innerException, int hr) : this(innerException) {
                HResult = hr;
            }
        }

        
        /// <summary>
        /// An IntermittentException raised for database deadlock messages, so the call is retried
        /// after back-off.
        /// </summary>
        [ComVisible(false)]
        public class DeadlockException : IntermittentException
        {
            public DeadlockException(string message, Exception innerException, int hr) : base(message, innerException, hr) {
            }
        }

        /// <summary>
        /// A snapshot of an HTTP response: status, URIs, headers, content type and the full body
        /// bytes. Everything is read while the response is open, so the snapshot stays usable after
        /// disposal. JSon and Xml return the decoded body only when the content type matches,
        /// otherwise they throw a RelayException with E_UNEXPECTEDRESPONSE.
        /// </summary>
        [ComVisible(false)]
        public class ResponseData
        {
            public static readonly int E_UNEXPECTEDRESPONSE = unchecked((int)0x80048016); // A response was received that was not expected.

            public HttpStatusCode StatusCode { get; private set; }
            public string StatusDescription { get; private set; }
            public Uri RequestUri { get; private set; }
            public Uri ResponseUri { get; private set; }
            public string CharacterSet { get; private set; }
            public string ContentType { get; private set; }
            public WebHeaderCollection Headers { get; private set; }
            /// <summary>
            /// True for 200–299 only, so a 3xx counts as not succeeded, for example when redirects
            /// are not followed.
            /// </summary>
            public bool Succeeded { get { return (int)this.StatusCode >= 200 && (int)this.StatusCode < 300; } }
            /// <summary>
            /// Decodes on every read. An unknown CharacterSet name makes Encoding.GetEncoding
            /// throw.
            /// </summary>
            public string Value { get { return Encoding.GetEncoding(this.CharacterSet).GetString(this.RawValue); } }
            public string JSon {
                get {
                    // JSon accepts application/json and the two hal variants through IsJson. The
                    // error carries the Url, the Content-Type and, after a redirect, the final
                    // URL.
                    if (!IsJson(this.ContentType) ) {
                        var unexpectedReponse = new RelayException("Unexpected server response, not JSON.", ResponseData.E_UNEXPECTEDRESPONSE);
                        unexpectedReponse.Data.Add("Url", RequestUri.GetComponents(UriComponents.AbsoluteUri, UriFormat.Unescaped));
                        if (this.RequestUri.AbsoluteUri != this.ResponseUri.AbsoluteUri) {
                            unexpectedReponse.Data.Add("Redirected", ResponseUri.GetComponents(UriComponents.AbsoluteUri, UriFormat.Unescaped));
                        }
                        unexpectedReponse.Data.Add("Content-Type", ContentType);

                        throw RelayException.Merge(unexpectedReponse);
                    }

                    return this.Value;
                }
            }

            public string Xml {
                get {
                    if (!IsContentType(ContentType, "text/xml")) {
                        var unexpectedReponse = new RelayException("Unexpected server response, not XML.", ResponseData.E_UNEXPECTEDRESPONSE);
                        unexpectedReponse.Data.Add("Url", RequestUri.GetComponents(UriComponents.AbsoluteUri, UriFormat.Unescaped));
                        if (this.RequestUri.AbsoluteUri != this.ResponseUri.AbsoluteUri) {
                            unexpectedReponse.Data.Add("Redirected", ResponseUri.GetComponents(UriComponents.AbsoluteUri, UriFormat.Unescaped));
                        }
                        unexpectedReponse.Data.Add("Content-Type", ContentType);

                        throw RelayException.Merge(unexpectedReponse);
                    }

                    return this.Value;
                }
            }

            readonly byte[] _rawData;
            public byte[] RawValue {
                get {
                    // Never null, because a missing body reads as an empty array.
                    return _rawData ?? new byte[0];
                }
            }

            public ResponseData(Uri requestUri, HttpWebResponse response) {
                // A null response leaves every property at its default, RequestUri included.
                if (response == null) {
                    return;
                }

                this.RequestUri = requestUri;
                try {
                    this.StatusCode = response.StatusCode;
                    this.StatusDescription = response.StatusDescription;
                    this.ResponseUri = response.ResponseUri;
                    this.CharacterSet = response.CharacterSet;
                    this.ContentType = response.ContentType;
                    this.Headers = response.Headers;

                    if (string.IsNullOrWhiteSpace(this.CharacterSet)) {
                        this.CharacterSet = "utf-8";
                    }

                    // A Content-Length of 0 skips reading, while an unknown length (-1) still
                    // reads the stream to its end.
                    if (response.ContentLength == 0) {
                        this._rawData = new byte[0];
                    } else {
                        using (var sourceStream = response.GetResponseStream()) {
                            if (sourceStream != null) {
                                using (var memoryStream = new MemoryStream()) {
                                    sourceStream.CopyTo(memoryStream);
                                    this._rawData = memoryStream.ToArray();
                                }
                            }
                        }
                    }
                } catch (Exception error) {
                    // Failures are traced and rethrown. When this runs inside SendRequest's error
                    // catch, the read failure is what propagates instead of the mapped exception.
                    Trace.WriteLine($"Failed to store response:\n{error}");
                    throw;
                }
            }
        }

        /// <summary>
        /// HTTP method names. IsIdempotent compares without regard to case and returns true only
        /// for GET, HEAD and OPTIONS.
        /// </summary>
        [ComVisible(false)]
        public class Verbs
        {
            public const string Post = "POST";
            public const string Put = "PUT";
            public const string Get = "GET";
            public const string Delete = "DELETE";
            public const string Head = "HEAD";
            public const string Options = "OPTIONS";

            public static bool IsIdempotent(string verb)
            {
                return (string.Compare(verb, Get, StringComparison.OrdinalIgnoreCase) == 0)
                    || (string.Compare(verb, Head, StringComparison.OrdinalIgnoreCase) == 0)
                    || (string.Compare(verb, Options, StringComparison.OrdinalIgnoreCase) == 0);
            }
        }

        /// <summary>
        /// Wrapper for backend replies shaped as {"result": ...}. GetPropertyValue and CallMethod
        /// deserialize into it and return Result.
        /// </summary>
        [ComVisible(false)]
        public class TngResult<T>
        {
            /// <summary>
            /// Gets or sets the result of the query.
            /// </summary>  
            [JsonProperty(PropertyName = "result")]
            public T Result { get; set; }
        }

        /// <summary>
        /// The Server setter collapses this segment out of the server path before it takes the
        /// database name.
        /// </summary>
        public const string ApiBase = "/api/v1/";
        /// <summary>
        /// Default attempt count per call when the caller passes none.
        /// </summary>
        private const int MaxSendAttempts = 4;
        /// <summary>
        /// Milliseconds added to request and wait timeouts as an allowance for name resolution.
        /// </summary>
        private const int DnsTimeout = 15 * 1000;
        
        /// <summary>
        /// Null when creation failed in the static constructor. LogError and LogWarning then fall
        /// back to Trace.
        /// </summary>
        private static ILogger Logger;

        /// <summary>
        /// Epoch for the seconds value in the trace header.
        /// </summary>
        static readonly DateTime unixEpoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Hosts already warned about an expiring certificate, each with the days left at warning
        /// time. The map is shared by all instances and this class never clears it.
        /// </summary>
        public static Dictionary<string, int> CertificateWarnings = new Dictionary<string, int>();

        private static readonly string defaultLocale = "en-US"; 
        /// <summary>
        /// The process-wide locale, set by the first Locale assignment and then updated only by
        /// instances whose own locale still equals it. AcceptLanguage uses it as the second choice.
        /// </summary>
        private static string sessionLocale = null;

        /// <summary>
        /// Creates the shared logger once. A failure is only traced, so logging problems cannot
        /// make type initialisation fail.
        /// </summary>
        static Relay()
        {
            try {
                Logger = ((ILoggerFactory)new LoggerFactoryClass()).CreateLogger("General", "ldcmc");
            } catch (Exception error) {
                Trace.WriteLine($"Failed to create logger: {error}");
            }
        }

        public static void LogError(string message)
        {
            if (Logger != null) {
                Logger.LogError(message);
            } else {
                Trace.WriteLine(message);
            }
        }

        public static void LogWarning(string message)
        {
            if (Logger != null) {
                Logger.LogWarning(message);
            } else {
                Trace.WriteLine(message);
            }
        }

        /// <summary>
        /// Unlike LogError and LogWarning, drops the message when no logger exists.
        /// </summary>
        public static void LogInfo(string message)
        {
            if (Logger != null) {
                Logger.Log(message);
            }
        }

        /// <summary>
        /// With the identifier cleared, ServerRequest stops sending the sessionid header.
        /// </summary>
        public void ClearSession()
        {
            this.SessionIdentifier = string.Empty;
        }

        /// <summary>
        /// Incremented by each GatewayException. CheckGatewayTimeouts returns the count and resets
        /// it to zero.
        /// </summary>
        private static int GatewayTimeouts;

        public static int CheckGatewayTimeouts() {
            try {
                return GatewayTimeouts;
            } finally {
                GatewayTimeouts = 0;
            }
        }

        /// <summary>
        /// Program identifier placed in the /ldc/ URL paths and in operation names such as
        /// progId.method.
        /// </summary>
        private readonly string _progId = string.Empty;
        private string _database = string.Empty;
        private string _sessionIdentifier = string.Empty;
        private string _locale = string.Empty;
        /// <summary>
        /// Current server URI. Most members dereference it, so Server must be set first.
        /// </summary>
        private Uri _server;

        public Relay(string progId)
        {
            _progId = progId;
        }

        public Uri ServerUri { get { return _server; } }

        public Uri BuildFullServerUri(string newUri)
        {
            var newServer = new Uri(newUri, UriKind.RelativeOrAbsolute);

            if (_server != null) {
                if (newServer.IsAbsoluteUri == false) {
                    // Add host and scheme to relative url.
                    newServer = new Uri(_server, newUri);

                } else if (newServer.Authority != _server.Authority) {
                    using (var userPreferences = Registry.CurrentUser.OpenSubKey($"Software\\Nordalix\\Lime\\Login\\{_server.Host}")) {
                        var sameHostname = (newServer.Host == _server.Host);
                        var forceRequestedTarget = Convert.ToInt32(userPreferences?.GetValue(sameHostname ? "ForceOriginalPort" : "ForceSameHostname") ?? 1);

                        if (forceRequestedTarget == 1) {
                            // Maintain hostname but follow new port.
                            newServer = new Uri(new Uri(_server.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)), newServer.PathAndQuery);
                        }
                    }

                }
            }

            return newServer;
        }

        public string Server
        {
            get
            {
                return _server.OriginalString;
            }
            set
            { 
                // Resolves the server first, then takes the database from the first path segment
                // after ApiBase is collapsed. Query or fragment parameters named database,
                // sessionid and locale then override it. On any failure the raw value is added as
                // Url before rethrowing.
                try {
                    _server = BuildFullServerUri(value);

                    var directories = _server.GetComponents(UriComponents.Path, UriFormat.Unescaped)
                        .Replace(ApiBase, "/")
                        .Split(new [] {'/', '\\'}, 2, StringSplitOptions.RemoveEmptyEntries);

                    if (directories.Length > 0) {
                        this.Database = directories[0];
                    }

                    var database = GetNamedServerParameter("database");
                    if (!string.IsNullOrWhiteSpace(database)) {
                        this.Database = database;
                    }

                    var sessionIdentifier = GetNamedServerParameter("sessionid");
                    if (!string.IsNullOrWhiteSpace(sessionIdentifier)) {
                        this.SessionIdentifier = sessionIdentifier;
                    }

                    var locale = GetNamedServerParameter("locale");
                    if (!string.IsNullOrWhiteSpace(locale)) {
                        this.Locale = locale;
                    }
                } catch (Exception error) {
                    error.Data.Add("Url", value);
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks the name up in the query string first, then in the fragment parsed the same way,
        /// and returns null when neither has it.
        /// </summary>
        private string GetNamedServerParameter(string name)
        {
            var queryVars = HttpUtility.ParseQueryString(_server.Query);
            var valueFromQuery = queryVars.Get(name);

            if (string.IsNullOrWhiteSpace(valueFromQuery))
            {
                // lime://xxx.cloud-service.example/?database=sample#sessionid=890395890-1add-4067-9bed-8a57a00ba110&locale=en_GB.utf-8
                //                        |---- Query string parameters ----||------------------- Fragment parameters -------------------|
                // Note that # is only allowed/used in lime-protocol-handler

                var hashString = _server.Fragment.TrimStart(new[] { '#' });
                var hashVars = HttpUtility.ParseQueryString(hashString);
                valueFromQuery = hashVars.Get(name);
            }

            return valueFromQuery;
        }

        public string SessionIdentifier
        {
            get
            {
                return _sessionIdentifier;
            }
            set
            {
                _sessionIdentifier = value;
            }
        }

        public string Database
        {
            get
            {
                return _database;
            }
            set
            {
                _database = value;
            }
        }

        /// <summary>
        /// Builds a weighted list: this instance's locale first, the shared session locale at q=0.9
        /// when it differs, and en-US at q=0.8 unless the session locale is en-US. For example,
        /// instance sv-SE with session en-GB gives "sv-SE,en-GB;q=0.9,en-US;q=0.8", and instance
        /// and session both en-US give "en-US".
        /// </summary>
        public string AcceptLanguage
        {
            get
            {
                var acceptLanguage = new List<string>();
                if (!string.IsNullOrWhiteSpace(_locale)) {
                    acceptLanguage.Add(_locale);
                }
                if (!string.IsNullOrWhiteSpace(sessionLocale) && (_locale != sessionLocale)) {
                    acceptLanguage.Add(sessionLocale + ";q=0.9");
                }
                if (sessionLocale != defaultLocale) {
                    acceptLanguage.Add(defaultLocale + ";q=0.8");
                }
                return string.Join(",", acceptLanguage);
            }
        }

        public string Locale
        {
            get
            {
                return _locale ?? sessionLocale ?? defaultLocale;
            }
            set
            {
                // Underscores become hyphens, so en_GB becomes en-GB. The shared sessionLocale is
                // updated only when it is unset or still equals this instance's previous locale,
                // so another instance's later value does not override it.
                var newLocale = value.Replace('_', '-');
                if (string.IsNullOrWhiteSpace(sessionLocale) || (sessionLocale == _locale)) {
                    sessionLocale = newLocale;
                }

                _locale = newLocale;
            }
        }

        public string LocaleForLDC
        {
            get
            {
                // Turns hyphens back into underscores, so en-GB becomes en_GB.
                return Locale.Replace('-', '_');
            }
        }

        public string CreateAbsoluteUrlForLDC(string name)
        {
            return CreateAbsoluteUrl("/ldc/" + _progId + "/" + name);
        }

        public string CreateAbsoluteUrl(string path)
        {
            var uri = new Uri(_server, path);
            // The result keeps only scheme, host, port, path and query, so a fragment on the
            // server URI does not carry over into requests.
            return uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);
        }

        public bool IsSecureConnection
        {
            get
            {
                // http is never counted as secure. Any other scheme is secure unless the host
                // qualifies for SkipCertificateValidation.
                return (_server.Scheme.ToLowerInvariant() != "http")
                    && ! SkipCertificateValidation(_server);
            }
        }

        /// <summary>
        /// Returns true for loopback addresses, host names without a dot, the machine's own name, a
        /// fixed list of suffixes and names, and any host whose per-host registry key has
        /// AllowInsecureCertificate set to 1. A missing key or value counts as 0.
        /// </summary>
        public static bool SkipCertificateValidation(Uri requestUri)
        {
            var host = requestUri.Host.ToLowerInvariant();
            if (requestUri.IsLoopback
                || host.EndsWith(".local")
                || host.IndexOf('.') == -1
                || host.EndsWith(".ngrok.io")
                || host.EndsWith(".fiddler")
                || host.EndsWith(".tunnel.vendor.example")
                || host == "devapp.mac"
                || host == Environment.MachineName.ToLowerInvariant()
                ) {
                return true;
            }

            using (var userPreferences = Registry.CurrentUser.OpenSubKey($"Software\\Nordalix\\Lime\\Login\\{requestUri.Host}")) {
                var allowInsecureCertificate = Convert.ToInt32(userPreferences?.GetValue("AllowInsecureCertificate")
                    ?? 0);
                return (allowInsecureCertificate == 1);
            }
        }

        public static bool IsContentType(string contentType, string candidate)
        {
            // Compares only the media type before any ';' parameter, ignoring case, so
            // "application/json; charset=utf-8" matches "application/json".
            return string.Compare(contentType.Split(';')[0], candidate.Split(';')[0], StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static bool IsJson(string contentType)
        {
            return IsContentType(contentType, "application/json")
                || IsContentType(contentType, "application/hal+json")
                || IsContentType(contentType, "application/json+hal");
        }

        // Maps an HTTP status to an HRESULT in the HTTP facility.
        private static int HresultFromStatus(HttpStatusCode statusCode)
        {
            // For example, 404 gives 0x80190000 | 0x194 = 0x80190194.
            return unchecked((int)(0x80190000 | (int)statusCode));
        }

        private static string ExtractTextFromTagByName(string content, string tagName)
        {
            // Captures the text of the first tag with that name, matched non-greedily and trimmed
            // of surrounding whitespace. '.' does not match newlines, so text spread over several
            // lines inside the tag is not found and "" is returned.
            var matchingText = Regex.Match(content, $"<{tagName}[^>]*>\\s*(.+?)\\s*</{tagName}\\s*>", RegexOptions.IgnoreCase);
            if (matchingText.Success && (matchingText.Groups.Count > 1)) {
                return matchingText.Groups[1].Value;
            }

            return "";
        }

        // fireAndForget submits the request from inside a worker thread, in other words
        // results and exceptions will not be available back to the caller.
        // followRedirects follows Location headers, default true to preserve long-standing behaivor.
        // timeout overrides ConnectionTimeout for this request only. A timeout of zero means no
        // explicit limit and the default ConnectionTimeout applies.
        // maxSendAttempts overrides MaxSendAttempts for this request only.
        public ResponseData ServerRequest(string operation, string method, string url, object payload = null, WebHeaderCollection extraHeaders = null, bool fireAndForget = false, bool followRedirects = true, TimeSpan? timeout = null, int? maxSendAttempts = null, string traceId = null, bool shareCookies = true, ICollection<HttpStatusCode> expectedFailureStatuses = null)
        {
            // Builds the header set and runs the request. The sessionid header is added only for
            // the current server's host and port, and only when the identifier is non-blank and
            // not the one fixed excluded value. After a redirect, the stored server's scheme, host
            // and port move to the final response URI while its path stays.
            try {
                var targetUri = new Uri(url);

                var headers = new WebHeaderCollection();
                if (extraHeaders != null) {
                    headers.Add(extraHeaders);
                }

                // Add this header when sensible.
                if (!string.IsNullOrWhiteSpace(SessionIdentifier) && SessionIdentifier != "BADF00DBADF00DBADF00DBADF00DBADF00000" && (targetUri.Authority == this.ServerUri.Authority)) {
                    headers.Add("sessionid", SessionIdentifier);
                }

                if (timeout != null) {
                    // A zero timeout becomes null, so ConnectionTimeout (300 s) applies.
                    if (timeout.Value.TotalMilliseconds == 0) {
                        // Zero is not a valid TimeSpan to pass into COM, translate into null instead.
                        timeout = null;
                    }
                }

                var backgroundData = new BackgroundData() {
                    Relay = this,
                    Url = url,
                    Method = method,
                    Headers = headers,
                    Payload = payload,
                    FollowRedirects = followRedirects,
                    Timeout = timeout,
                    MaxSendAttempts = maxSendAttempts ?? MaxSendAttempts,
                    TraceId = traceId,
                    ShareCookies = shareCookies,
                    ExpectedFailureStatuses = expectedFailureStatuses
                };
                var result = backgroundData.ExecuteRequest(fireAndForget);
                // Fire-and-forget returns null, so no redirect update happens in that mode.
                if ((result != null) && followRedirects && (targetUri != result.ResponseUri)) {
                    // If redirected we need to update the server url to reflect on the new reality.
                    _server = new UriBuilder(_server) {
                        Scheme = result.ResponseUri.Scheme,
                        Host = result.ResponseUri.Host,
                        Port = result.ResponseUri.Port
                    }.Uri;
                }

                return result;
            } catch (Relay.RelayException error) {
                // With an operation name, a message beginning with "Internal Server Error" or "500
                // Internal Server Error" is wrapped as "Backend error in <operation>" and merged.
                // Other RelayExceptions and all other exception types pass through unchanged.
                if (!string.IsNullOrWhiteSpace(operation)) {
                    var message = error.Message;
                    if (message.StartsWith("Internal Server Error") || message.StartsWith("500 Internal Server Error")) {
                        throw RelayException.Merge(new RelayException("Backend error in " + operation, error));
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Reads a property by GET on its /ldc/ path and unwraps the result field. Most error
        /// statuses surface as exceptions from ServerRequest, so this check covers the remaining
        /// non-2xx responses such as a 3xx.
        /// </summary>
        public T GetPropertyValue<T>(string name)
        {
            var methodPath = CreateAbsoluteUrlForLDC(name);
            var response = ServerRequest(_progId + "." + name, Verbs.Get, methodPath);
            if (response.Succeeded == false) {
                throw new RelayException("Failed to get backend property: " + _progId + "." + name);
            }

            var tngResult = JsonConvert.DeserializeObject<TngResult<T>>(response.JSon);
            return tngResult.Result;
        }

        public void SetPropertyValue<T>(string name, T value)
        {
            // The value is sent as {"value": ...}.
            var parameters = new { value = value };
            var methodPath = CreateAbsoluteUrlForLDC(name);
            var response = ServerRequest(_progId + "." + name, Verbs.Post, methodPath, SerializeParameters(parameters));
            if (response.Succeeded == false) {
                throw new RelayException("Failed to set backend property: " + _progId + "." + name);
            }
        }

        public ResponseData CallMethodRawResponse(string method, object parameters = null, TimeSpan? timeout = null, int? maxSendAttempts = null, string traceId = null, bool followRedirects = true, bool shareCookies = true)
        {
            var methodPath = CreateAbsoluteUrlForLDC(method);
            // Asks for XML through the Accept header, and CallMethodXmlResponse later checks the
            // content type via Xml.
            var response = ServerRequest(_progId + "." + method, Verbs.Post, methodPath, SerializeParameters(parameters), extraHeaders: new WebHeaderCollection { { "Accept", "text/xml" } }, timeout: timeout, maxSendAttempts: maxSendAttempts, traceId: traceId, followRedirects: followRedirects, shareCookies: shareCookies);
            if (response.Succeeded == false) {
                throw new RelayException("Failed to call backend method: " + _progId + "." + method);
            }

            return response;
        }

        public string CallMethodXmlResponse(string method, object parameters = null, TimeSpan? timeout = null, int? maxSendAttempts = null, string traceId = null, bool followRedirects = true, bool shareCookies = true)
        {
            var response = CallMethodRawResponse(method, parameters, timeout, maxSendAttempts, traceId, followRedirects, shareCookies);

            return response.Xml;
        }

        // The caller should use TimeSpan.Zero to indicate no timeout.
        public T CallMethod<T>(string method, object parameters = null, TimeSpan? timeout = null, int? maxSendAttempts = null, string traceId = null, bool followRedirects = true, bool shareCookies = true) {
            var methodPath = CreateAbsoluteUrlForLDC(method);
            var response = ServerRequest(_progId + "." + method, Verbs.Post, methodPath, SerializeParameters(parameters), timeout: timeout, maxSendAttempts: maxSendAttempts, traceId: traceId, followRedirects: followRedirects, shareCookies: shareCookies);
            if (response.Succeeded == false) {
                var statusCode = (int)(response.StatusCode);
                // A 3xx here, for example with followRedirects false, gets E_UNEXPECTEDRESPONSE.
                // Other non-2xx statuses that came back without an exception get a generic error.
                if ((statusCode >= 300) && (statusCode <= 399)) {
                    throw new RelayException($"Unexpected redirection for call backend method {_progId}.{method}", ResponseData.E_UNEXPECTEDRESPONSE);
                }

                throw new RelayException($"Failed to call backend method {_progId}.{method}");
            }

            var tngResult = JsonConvert.DeserializeObject<TngResult<T>>(response.JSon);
            return tngResult.Result;
        }

        /// <summary>
        /// Defaults to fire-and-forget, so the outcome is neither returned nor thrown. With
        /// fireAndForget false, exceptions from ServerRequest still propagate.
        /// </summary>
        public void CallMethodIgnoreResult(string method, object parameters = null, bool fireAndForget = true, int? maxSendAttempts = null, string traceId = null, bool followRedirects = true, bool shareCookies = true) {
            var methodPath = CreateAbsoluteUrlForLDC(method);
            ServerRequest(_progId + "." + method, Verbs.Post, methodPath, SerializeParameters(parameters), fireAndForget: fireAndForget, maxSendAttempts: maxSendAttempts, traceId: traceId, followRedirects: followRedirects, shareCookies: shareCookies);
        }

        private string SerializeParameters(object parameters)
        {
            // Null or Missing.Value means no body, and ServerRequest then sends Content-Length 0
            // on the POST.
            if (parameters == null || parameters == System.Reflection.Missing.Value) {
                return null;
            }

            return JsonConvert.SerializeObject(parameters, new JsonSerializerSettings() { ContractResolver = ExcludeMissingValueContractResolver.Instance });
        }

        public ResponseData Send(string verb, string endpoint, object payload = null, string parameters = "", WebHeaderCollection extraHeaders = null, bool async = false, TimeSpan? timeout = null, int? maxSendAttempts = null, string traceId = null, bool shareCookies = true, ICollection<HttpStatusCode> expectedFailureStatuses = null)
        {
            // parameters is appended as a raw query string and is not encoded here.
            var path = CreateAbsoluteUrl(endpoint);
            if (!string.IsNullOrWhiteSpace(parameters)) {
                path += "?" + parameters;
            }

            // async selects fire-and-forget, so with true the result is null. The operation name
            // is the program identifier alone.
            return ServerRequest(_progId, verb, path, payload, extraHeaders, async, timeout: timeout, maxSendAttempts: maxSendAttempts, traceId: traceId, shareCookies: shareCookies, expectedFailureStatuses: expectedFailureStatuses);
        }

        public T Send<T>(string verb, string endpoint, object payload = null, string parameters = "", WebHeaderCollection extraHeaders = null, TimeSpan? timeout = null, int? maxSendAttempts = null, string traceId = null, bool shareCookies = true) where T : class {
            var result = Send(verb, endpoint, payload, parameters, extraHeaders, timeout: timeout, maxSendAttempts: maxSendAttempts, traceId: traceId, shareCookies: shareCookies);
            // Throws through ResponseData.JSon when the response is not JSON.
            return JsonConvert.DeserializeObject<T>(result.JSon);
        }


        /// <summary>
        /// A manual-reset native event that a worker signals and a waiting thread blocks on through
        /// MsgWaitForMultipleObjects. Dispose closes the handle and sets it to null, which
        /// SafeTrigger checks before signalling.
        /// </summary>
        [ComVisible(false)]
        private class SafeEvent : IDisposable
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern Microsoft.Win32.SafeHandles.SafeWaitHandle CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

            private Microsoft.Win32.SafeHandles.SafeWaitHandle eventHandle;

            public SafeEvent()
            {
                // Manual reset, initially unsignalled and unnamed.
                eventHandle = CreateEvent(IntPtr.Zero, true, false, null);
                if (eventHandle == null) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            public void Trigger()
            {
                if (!SetEvent(eventHandle)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            public void SafeTrigger()
            {
                if (eventHandle != null && !eventHandle.IsInvalid && !eventHandle.IsClosed) {
                    Trigger();
                }
            }

            [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
            static extern Int32 WaitForSingleObject(Microsoft.Win32.SafeHandles.SafeWaitHandle handle, Int32 milliseconds);

            [DllImport("User32", SetLastError = true, ExactSpelling = true)]
            static extern Int32 MsgWaitForMultipleObjects(Int32 nCount, IntPtr[] handles, Boolean fWaitAll, Int32 dwMilliseconds, Int32 dwWakeMask);

            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool SetEvent(Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent);

            /// <summary>
            /// Waits for the event with a millisecond limit, where -1 means no limit.
            /// </summary>
            public void Wait(int timeout = -1)
            {
                var handles = new [] {
                    eventHandle.DangerousGetHandle()
                };

                do {
                    var currentTime = DateTime.Now;

                    // 0 means signalled, 258 is the Win32 timeout result and -1 the failure
                    // result. 1, one past the last handle, is a queue wake-up, after which the
                    // remaining time is reduced and the wait repeats.
                    switch (MsgWaitForMultipleObjects(handles.Length, handles, false, timeout, 0x0000)) {
                        case -1:
                            // Error occured.
                            throw new Win32Exception(Marshal.GetLastWin32Error());

                        case 258:
                            // Wait timed out.
                            throw new TimeoutException();

                        case 0:
                            // Event triggered.
                            return;

                        case 1:
                            // Event queue triggered, i.e. walk away.
                            if (timeout > 0) {
                                // For example, a 5000 ms limit with a wake-up after 1200 ms
                                // continues with 3800 ms. With -1 the limit is never reduced.
                                timeout -= (int)((DateTime.Now - currentTime).TotalMilliseconds);
                                if (timeout < 0) {
                                    // Timed out.
                                    throw new TimeoutException();
                                }
                            }

                            break;

                        default:
                            // Unknown state
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                } while (true);

            }

            public void Dispose() {
                if (eventHandle != null) {
                    eventHandle.Dispose();
                    eventHandle = null;
                }
            }
        }
    }
}
