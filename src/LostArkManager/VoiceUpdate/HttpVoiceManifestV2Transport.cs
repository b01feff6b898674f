/*
 * Fetches the signed v2 voice manifest over HTTPS into a bounded in-memory byte array and never
 * writes it to disk. The fixed URL is validated first, then the shared signed-manifest helpers
 * build the request. Web errors, a non-200 status, a redirect, a wrong content type and an
 * oversized body are all turned into VoiceManifestProtocolException for the caller.
 */
namespace Bribetro.LostArkManager.VoiceUpdate {
    using System;
    using System.Globalization;
    using System.Net;
    using System.Threading;
    using Bribetro.LostArkManager.Update;

    /// <summary>
    /// 把远端签名清单读入内存缓冲区。该读取既不接收保存路径，也不会将服务器响应体直接写入最终清单缓存。
    /// </summary>
    internal sealed class HttpVoiceManifestV2Transport : IVoiceManifestV2Transport {
        private const string UserAgent = "BRIBETRO-LostArkManager/6 (+voice-update-v2)";

        /// <summary>
        /// Cap on the envelope body: 2 × 1024 × 1024 = 2,097,152 bytes. ReadBoundedBody receives it
        /// together with the declared ContentLength.
        /// </summary>
        internal const int MaximumEnvelopeBytes = 2 * 1024 * 1024;

        public byte[] Fetch(CancellationToken cancellationToken) {
            Uri uri = VoiceManifestTrustAnchorV2.ValidateStableManifestUrl(
                VoiceManifestTrustAnchorV2.StableManifestUrl);
            SignedManifestHttpCore.EnableTls12();
            HttpWebRequest request = SignedManifestHttpCore.CreateRequest(uri, UserAgent);
            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch (WebException ex) {
                // WebException is translated by the shared helper, which also receives the
                // cancellation token. The delegate lets the helper build this transport's own
                // exception type.
                throw SignedManifestHttpCore.TranslateWebException(
                    ex,
                    cancellationToken,
                    "语音清单 v2",
                    delegate(string message, Exception inner) {
                        return new VoiceManifestProtocolException(message, inner);
                    });
            }

            using (response) {
                if (response.StatusCode != HttpStatusCode.OK) {
                    throw new VoiceManifestProtocolException(
                        "语音清单 v2 返回 HTTP " + ((int)response.StatusCode).ToString(
                            CultureInfo.InvariantCulture));
                }
                // The final response URI must match the requested one exactly, using an ordinal
                // comparison, so any redirect is refused even when it ends in a 200.
                if (!string.Equals(response.ResponseUri.AbsoluteUri, uri.AbsoluteUri, StringComparison.Ordinal)) {
                    throw new VoiceManifestProtocolException("语音清单 v2 发生了重定向");
                }
                SignedManifestHttpCore.ValidateContentType(
                    response.ContentType,
                    delegate(string message) { return new VoiceManifestProtocolException(message); });
                return SignedManifestHttpCore.ReadBoundedBody(
                    response.GetResponseStream(),
                    response.ContentLength,
                    MaximumEnvelopeBytes,
                    cancellationToken,
                    delegate(string message) { return new VoiceManifestProtocolException(message); });
            }
        }
    }
}
