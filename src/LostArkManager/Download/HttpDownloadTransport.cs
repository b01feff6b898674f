/*
 * Opens one object of a download plan with a single HTTPS GET: from the start, or from a resume
 * offset with Range and If-Range when the caller holds a strong ETag. Redirects, caching and
 * compression are off, so the body is the raw bytes the server sent for this URL. HTTP and network
 * failures become DownloadTransportException with a DownloadFailureKind; checking the payload
 * itself (status use, ranges, length, hash) is left to the engine that reads the response.
 */
using System;
using System.Globalization;
using System.Net;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Download
{
    internal sealed class HttpDownloadTransport : IDownloadTransport, IDualSourceDownloadTransport
    {
        private const string UserAgent = "BRIBETRO-LostArkManager/6 (+download-v1)";
        /// <summary>
        /// Longer than the manifest helper's 5 s because a payload object is far larger and shares
        /// the line with the rest of the plan. Timeout covers getting the response headers;
        /// ReadWriteTimeout covers each body read. After a Timeout the engine can resume from what
        /// it already has.
        /// </summary>
        internal const int ConnectTimeoutMilliseconds = 15000;
        internal const int ReadTimeoutMilliseconds = 30000;

        public HttpDownloadTransport() { }

        /// <summary>
        /// Always Primary. The signed manifests name only one address per object and the code
        /// names no mirror host, so there is no second source to switch to.
        /// </summary>
        public DownloadSourceKind CurrentSource { get { return DownloadSourceKind.Primary; } }

        public void ResetForOperation() { }

        public bool TryActivateSecondary(DownloadTransportException failure) { return false; }

        /// <summary>
        /// Returns a 200 (whole object) or, only when a range was sent, a 206 response. A range is
        /// sent only for a positive resumeOffset with a strong ETag; otherwise the object is
        /// requested from byte 0 and the caller gets a 200. A pause or cancel raised while the
        /// request waits for its response aborts it and surfaces as OperationCanceledException.
        /// </summary>
        public DownloadResponse Open(DownloadSpec spec, long resumeOffset, string ifRange, DownloadControl control)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            if (control == null) throw new ArgumentNullException("control");
            if (resumeOffset < 0) throw new ArgumentOutOfRangeException("resumeOffset");
            Uri uri;
            if (!Uri.TryCreate(spec.Url, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
                throw new DownloadTransportException(DownloadFailureKind.ProtocolFailure, "下载地址必须是 HTTPS：" + spec.Label);
            control.ThrowIfInterrupted();
            SignedManifestHttpCore.EnableTls12();
            HttpWebRequest request = CreateRequest(uri);
            bool ranged = resumeOffset > 0 && IsStrongETag(ifRange);
            if (ranged)
            {
                request.AddRange(resumeOffset);
                request.Headers[HttpRequestHeader.IfRange] = ifRange;
            }
            HttpWebResponse response;
            try
            {
                using (control.Token.Register(request.Abort)) response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // An HTTP error status arrives as a WebException carrying its response, which is
                // closed before anything is thrown. An abort caused by pause or cancel is reported
                // as that interruption rather than as a network failure.
                HttpWebResponse failed = e.Response as HttpWebResponse;
                int status = failed == null ? 0 : (int)failed.StatusCode;
                if (failed != null) failed.Dispose();
                control.ThrowIfInterrupted();
                if (status != 0)
                    throw new DownloadTransportException(KindOfStatus(status), status, "下载服务器返回 HTTP " + status.ToString(CultureInfo.InvariantCulture) + "：" + spec.Label, e);
                throw new DownloadTransportException(KindOf(e.Status), 0, "下载连接失败（" + e.Status.ToString() + "）：" + spec.Label, e);
            }
            int code = (int)response.StatusCode;
            // Redirects are not followed, so a 3xx arrives here as a normal response and is
            // refused like every status other than 200 and a requested 206.
            if (code != 200 && !(code == 206 && ranged))
            {
                response.Dispose();
                throw new DownloadTransportException(KindOfStatus(code), code, "下载服务器返回 HTTP " + code.ToString(CultureInfo.InvariantCulture) + "：" + spec.Label, null);
            }
            try
            {
                control.ThrowIfInterrupted();
                return new DownloadResponse(code, response.ContentLength, response.Headers[HttpResponseHeader.ContentRange],
                    response.Headers[HttpResponseHeader.ContentEncoding], response.Headers[HttpResponseHeader.ETag],
                    response.ResponseUri, response.GetResponseStream(), CurrentSource, response);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The same request shape as SignedManifestHttpCore.CreateRequest, without the JSON Accept:
        /// no redirects, no decompression, no cache, no connection reuse, identity encoding only.
        /// </summary>
        private static HttpWebRequest CreateRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            request.Timeout = ConnectTimeoutMilliseconds;
            request.ReadWriteTimeout = ReadTimeoutMilliseconds;
            request.KeepAlive = false;
            request.Pipelined = false;
            request.UserAgent = UserAgent;
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            return request;
        }

        /// <summary>
        /// A strong entity tag is a quoted opaque tag without the W/ prefix (RFC 7232): only a
        /// strong one may validate a byte range, so a weak, empty or malformed value means the
        /// object is fetched again from the start. Control characters are refused, which also keeps
        /// the value safe to send as a header.
        /// </summary>
        internal static bool IsStrongETag(string value)
        {
            if (value == null || value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"') return false;
            for (int i = 1; i < value.Length - 1; i++)
            {
                char c = value[i];
                if (c < '\x21' || c > '\x7E' || c == '"') return false;
            }
            return true;
        }

        /// <summary>
        /// 404 and 410 say the object is not there; 408, 429 and 5xx are worth another attempt.
        /// Everything else, including a 3xx, an unrequested 206 and 416 (the server's object is not
        /// the one the partial cache was taken from), is a protocol failure that a retry of the same
        /// request would not fix.
        /// </summary>
        internal static DownloadFailureKind KindOfStatus(int status)
        {
            if (status == 404 || status == 410) return DownloadFailureKind.NotFound;
            if (status == 408 || status == 429 || (status >= 500 && status <= 599)) return DownloadFailureKind.TemporaryHttp;
            return DownloadFailureKind.ProtocolFailure;
        }

        /// <summary>
        /// Failures without an HTTP response. Any status not named here means the transfer broke
        /// off before a usable response and counts as a receive failure.
        /// </summary>
        internal static DownloadFailureKind KindOf(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return DownloadFailureKind.NameResolution;
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.SendFailure:
                    return DownloadFailureKind.ConnectFailure;
                case WebExceptionStatus.Timeout:
                    return DownloadFailureKind.Timeout;
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return DownloadFailureKind.TlsFailure;
                case WebExceptionStatus.ProtocolError:
                case WebExceptionStatus.ServerProtocolViolation:
                    return DownloadFailureKind.ProtocolFailure;
                default:
                    return DownloadFailureKind.ReceiveFailure;
            }
        }
    }
}
