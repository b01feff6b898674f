/*
 * Fetches the signed font update descriptor over HTTPS into a bounded in-memory buffer and never
 * writes it to disk. The pinned URL is validated first, then the shared signed-manifest helpers
 * build the request. A non-200 status, a redirect, a wrong content type, a bad body length and an
 * HTTP error status become FontUpdateManifestProtocolException; other transport failures stay
 * plain IOException. FontUpdateManifestResponse carries the body bytes, still unverified.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal sealed class FontUpdateManifestResponse
    {
        internal readonly byte[] Body;

        internal FontUpdateManifestResponse(byte[] body)
        {
            Body = body;
        }
    }

    internal sealed class HttpFontUpdateManifestTransport : IFontUpdateManifestTransport
    {
        private const string UserAgent = "BRIBETRO-LostArkManager/6 (+font-update-v2)";

        public FontUpdateManifestResponse Fetch(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Uri uri = FontUpdateTrustAnchorV1.ValidateStableManifestUrl(FontUpdateTrustAnchorV1.StableManifestUrl);
            SignedManifestHttpCore.EnableTls12();
            HttpWebRequest request = SignedManifestHttpCore.CreateRequest(uri, UserAgent);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                throw SignedManifestHttpCore.TranslateWebException(ex, cancellationToken, "字体更新清单",
                    delegate (string message, Exception inner) { return new FontUpdateManifestProtocolException(message, inner); });
            }
            using (response)
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new FontUpdateManifestProtocolException("字体更新清单返回 HTTP "
                        + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                // Any redirect is refused, even one that ends in a 200.
                if (!string.Equals(response.ResponseUri.AbsoluteUri, uri.AbsoluteUri, StringComparison.Ordinal))
                    throw new FontUpdateManifestProtocolException("字体更新清单发生了重定向");
                SignedManifestHttpCore.ValidateContentType(response.ContentType,
                    delegate (string message) { return new FontUpdateManifestProtocolException(message); });
                return new FontUpdateManifestResponse(SignedManifestHttpCore.ReadBoundedBody(response.GetResponseStream(),
                    response.ContentLength, SignedFontUpdateManifestVerifier.MaximumEnvelopeBytes, cancellationToken,
                    delegate (string message) { return new FontUpdateManifestProtocolException(message); }));
            }
        }
    }
}
