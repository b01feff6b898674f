/*
 * The multi-line side of SignedManifestHttpCore (its request and body helpers are in
 * FontUpdate/SignedFontUpdateManifestVerifier.cs): the ordered lines of a manifest (stable, then an optional
 * mirror), one bounded GET that returns status, Content-Type and body, and the fetch loop that
 * retries a line after short waits, moves to the next line when a line fails or rejects its
 * answer, and reports how each line fared. A busy server (HTTP 429 or 503) is retried and stays
 * recognisable to the caller through IsServerBusy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

namespace Bribetro.LostArkManager.Update
{
    internal static partial class SignedManifestHttpCore
    {
        /// <summary>
        /// The check runs at startup, so retries stop once a wait would pass 15 s from the start.
        /// Every line still gets its first attempt, and each attempt is bounded by the 5 s request
        /// timeouts of CreateRequest.
        /// </summary>
        internal static readonly TimeSpan CheckDeadline = TimeSpan.FromSeconds(15);
        /// <summary>Waits before the second and third attempt on the same line.</summary>
        internal static readonly TimeSpan[] RetryWaits = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) };
        private const string RejectedKey = "Bribetro.ManifestLineRejected";
        private const string BusyKey = "Bribetro.ManifestServerBusy";

        /// <summary>
        /// The stable line comes first. A mirror, when given, must be an absolute HTTPS URL on the
        /// default port without user info, query or fragment, like the stable one.
        /// </summary>
        internal static Uri[] Lines(Uri stable, Uri mirror)
        {
            if (mirror == null) return new[] { stable };
            if (!mirror.IsAbsoluteUri || !string.Equals(mirror.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
                !mirror.IsDefaultPort || !string.IsNullOrEmpty(mirror.UserInfo) || !string.IsNullOrEmpty(mirror.Query) ||
                !string.IsNullOrEmpty(mirror.Fragment))
                throw new InvalidDataException("更新描述符镜像 URL 超出 HTTPS/port 白名单");
            return new[] { stable, mirror };
        }

        /// <summary>
        /// Marks a failure as this line's final answer: it is not retried, and the next line is
        /// tried.
        /// </summary>
        internal static Exception RejectLine(Exception exception)
        {
            exception.Data[RejectedKey] = true;
            return exception;
        }

        /// <summary>True when the failure, or one it wraps, was an HTTP 429 or 503 answer.</summary>
        internal static bool IsServerBusy(IOException exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
                if (current.Data.Contains(BusyKey)) return true;
            return false;
        }

        /// <summary>
        /// Lines are tried in order. An IOException or WebException is retried on the same line
        /// after waits[0], waits[1], ... while the wait ends before the deadline; a failure marked
        /// by RejectLine moves on at once. lineSwitching is raised before each further line. When
        /// every line fails, the last failure is rethrown; cancellation is rethrown at once. The
        /// per-line results are reported on every exit.
        /// </summary>
        internal static byte[] FetchWithFallback(Uri[] lines, Func<Uri, CancellationToken, byte[]> attempt,
            CancellationToken token, Action lineSwitching, TimeSpan deadline, TimeSpan[] waits,
            Action<string> reportLineResults)
        {
            Stopwatch clock = Stopwatch.StartNew();
            StringBuilder results = new StringBuilder();
            Exception last = null;
            try
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0 && lineSwitching != null) lineSwitching();
                    if (results.Length > 0) results.Append(';');
                    results.Append(i == 0 ? "stable:" : "mirror:");
                    for (int tries = 0; ; tries++)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            byte[] body = attempt(lines[i], token);
                            results.Append("ok");
                            return body;
                        }
                        catch (Exception failure) when (!(failure is OperationCanceledException) &&
                            (failure is IOException || failure is WebException || failure.Data.Contains(RejectedKey)))
                        {
                            token.ThrowIfCancellationRequested();
                            last = failure;
                            if (failure.Data.Contains(RejectedKey) || tries >= waits.Length || clock.Elapsed + waits[tries] >= deadline)
                            {
                                results.Append(failure.Message);
                                if (tries > 0) results.Append(" ×").Append(tries + 1);
                                break;
                            }
                        }
                        token.WaitHandle.WaitOne(waits[tries]);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                results.Append("cancelled");
                throw;
            }
            finally
            {
                if (reportLineResults != null) reportLineResults(results.ToString());
            }
            ExceptionDispatchInfo.Capture(last).Throw();
            return null;
        }

        /// <summary>
        /// One GET through CreateRequest; cancellation aborts it. A 200 reply carries the body read
        /// by ReadBoundedBody (a body it refuses is this line's answer, marked by RejectLine); any
        /// other status the server answered with directly (a redirect is never followed) comes back
        /// with an empty body for the caller to judge. HTTP 429 and 503
        /// become an IOException that IsServerBusy recognises and that is retried; other error
        /// statuses go through TranslateWebException and are marked by RejectLine.
        /// </summary>
        internal static ManifestReply GetOnce(Uri line, string userAgent, int maximumBytes, CancellationToken token,
            string subject, Func<string, Exception, Exception> error)
        {
            token.ThrowIfCancellationRequested();
            HttpWebRequest request = CreateRequest(line, userAgent);
            try
            {
                using (token.Register(request.Abort))
                {
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException exception)
                    {
                        HttpWebResponse failed = exception.Response as HttpWebResponse;
                        int status = failed == null ? 0 : (int)failed.StatusCode;
                        if ((status == 429 || status == 503) && !token.IsCancellationRequested)
                        {
                            failed.Dispose();
                            IOException busy = new IOException(subject + "服务器繁忙：HTTP " + status.ToString(), exception);
                            busy.Data[BusyKey] = true;
                            throw busy;
                        }
                        Exception translated = TranslateWebException(exception, token, subject, error);
                        throw failed != null && !(translated is OperationCanceledException) ? RejectLine(translated) : translated;
                    }
                    using (response)
                    {
                        int status = (int)response.StatusCode;
                        byte[] body = status != 200 ? new byte[0] : ReadBoundedBody(response.GetResponseStream(),
                            response.ContentLength, maximumBytes, token, message => RejectLine(error(message, null)));
                        return new ManifestReply(status, response.ContentType, body);
                    }
                }
            }
            catch (Exception exception) when (token.IsCancellationRequested && !(exception is OperationCanceledException))
            {
                // An aborted request fails in whatever way the stream happens to fail.
                throw new OperationCanceledException(subject, exception, token);
            }
        }
    }
}
