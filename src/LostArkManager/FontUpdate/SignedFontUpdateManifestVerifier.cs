/*
 * Verifies signed font update descriptors: a JSON envelope is checked for exact shape, fixed key
 * id and algorithm, and an RSA signature over the embedded payload before that payload is parsed.
 * The payload then passes ordinal, timestamp, per-language component and history checks, and
 * becomes a FontUpdateManifest. SignedManifestHttpCore supplies the fetch side: it pins the
 * descriptor URL, builds a non-redirecting, uncached GET, checks Content-Type and reads a
 * size-capped body. DownloadUiTestTransport wraps the HTTP download transport so reads are
 * throttled for interface testing. DownloadOffer and LocalizationSnapshot are plain field records
 * of localization check and download progress.
 */
namespace Bribetro.LostArkManager.FontUpdate {
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
/// <summary>
/// Every rejection goes through Fail, so callers see a single InvalidDataException whose message
/// starts with a JSON-style path such as "$payload.current.zh-CN".
/// </summary>
internal static class SignedFontUpdateManifestVerifier {
 /// <summary>
 /// The payload cap is half the envelope cap because base64 inflates 16 KiB to about 21.8 KB, which
 /// must still fit inside the 32 KiB envelope.
 /// </summary>
 internal const int MaximumEnvelopeBytes=32*1024; internal const int MaximumPayloadBytes=16*1024; internal const string Algorithm="RSASSA-PKCS1-v1_5-SHA256";
 /// <summary>
 /// The order matters: the signature is verified over the raw payload bytes before any payload
 /// field is trusted. Only an ordinal equal to or above minimumAcceptedOrdinal is accepted, so
 /// replaying the current descriptor still passes.
 /// </summary>
 internal static FontUpdateManifest Verify(byte[] envelopeBytes, FontUpdateRsaPublicKey publicKey, DateTimeOffset nowUtc, long minimumAcceptedOrdinal){ if(publicKey==null) throw new InvalidDataException("字体更新签名信任锚未配置"); if(minimumAcceptedOrdinal<0) throw new ArgumentOutOfRangeException("minimumAcceptedOrdinal");
  // CheckKeys rejects both missing and extra keys, so the envelope must have exactly these five
  // members.
  Dictionary<string,object> envelope=AsObject(Bribetro.LostArkManager.Catalog.StrictJsonParser.ParseUtf8(envelopeBytes, MaximumEnvelopeBytes),"$envelope"); CheckKeys(envelope,"$envelope","schemaVersion","keyId","algorithm","payload","signature"); if(Integer(envelope,"schemaVersion","$envelope")!=2) Fail("$envelope.schemaVersion","必须为 2"); RequireExact(StringValue(envelope,"keyId","$envelope"), publicKey.KeyId, "$envelope.keyId"); RequireExact(StringValue(envelope,"algorithm","$envelope"), Algorithm, "$envelope.algorithm");
  // The 384-byte limit and the exact-length check together require an RSA-3072 signature. A
  // shorter canonical encoding still decodes but is rejected here.
  byte[] payloadBytes=DecodeCanonicalBase64(StringValue(envelope,"payload","$envelope"), MaximumPayloadBytes, "$envelope.payload"); byte[] signature=DecodeCanonicalBase64(StringValue(envelope,"signature","$envelope"), 384, "$envelope.signature"); if(signature.Length!=384) Fail("$envelope.signature","RSA-3072 签名必须为 384 字节"); VerifySignature(payloadBytes,signature,publicKey);
  Dictionary<string,object> payload=AsObject(Bribetro.LostArkManager.Catalog.StrictJsonParser.ParseUtf8(payloadBytes, MaximumPayloadBytes),"$payload"); CheckKeys(payload,"$payload","schemaVersion","ordinal","issuedAtUtc","current","history"); if(Integer(payload,"schemaVersion","$payload")!=2) Fail("$payload.schemaVersion","必须为 2");
  // The ordinal must be positive, satisfy FontUpdateOrdinalPolicy, and agree with issuedAtUtc. A
  // timestamp up to MaximumFutureClockSkew (10 minutes) ahead of nowUtc is tolerated; 11 minutes
  // ahead fails.
  long ordinal=PositiveLong(payload,"ordinal","$payload"); FontUpdateOrdinalPolicy.Validate(ordinal,"$payload.ordinal"); if(ordinal<minimumAcceptedOrdinal) Fail("$payload.ordinal","低于本机已接受的签名序号"); DateTimeOffset issuedAt=Timestamp(StringValue(payload,"issuedAtUtc","$payload"),"$payload.issuedAtUtc"); DateTimeOffset now=nowUtc.ToUniversalTime(); if(issuedAt>now.Add(MaximumFutureClockSkew)) Fail("$payload.issuedAtUtc","超出允许的未来时钟偏差"); FontUpdateOrdinalPolicy.RequireDateAgreement(ordinal, issuedAt, "$payload.ordinal");
  // The current object must hold exactly the two languages. The component dictionary uses ordinal
  // comparison so ids are matched byte for byte.
  Dictionary<string,object> current=AsObject(payload["current"],"$payload.current"); CheckKeys(current,"$payload.current","zh-CN","zh-TW"); Dictionary<string,FontUpdateComponentSnapshot> components=new Dictionary<string,FontUpdateComponentSnapshot>(StringComparer.Ordinal); string[] languages=new[]{"zh-CN","zh-TW"};
  // Each language maps to a fixed component id. Because the ids differ, Add never meets a
  // duplicate here; all field rules beyond type and key shape come from
  // FontUpdateIdentityPolicy.ValidateComponent.
  for(int i=0;i<languages.Length;i++){ string language=languages[i], path="$payload.current."+language, id=string.Equals(language,"zh-CN",StringComparison.Ordinal)?"font-zh-cn":"font-zh-tw"; Dictionary<string,object> item=AsObject(current[language],path); CheckKeys(item,path,"version","bytes","sha256","url"); FontUpdateComponentSnapshot component=FontUpdateIdentityPolicy.ValidateComponent(id,language,StringValue(item,"version",path),PositiveLong(item,"bytes",path),StringValue(item,"sha256",path),StringValue(item,"url",path),FontUpdateSourceKind.SignedRemote,path); components.Add(component.Id,component); }
  // History must list between 2 and 4096 entries; both one entry and an empty array are rejected.
  List<object> history=AsArray(payload["history"],"$payload.history"); if(history.Count<2||history.Count>4096) Fail("$payload.history","历史 SHA-256 数量越界"); HashSet<string> historySet=new HashSet<string>(StringComparer.Ordinal);
  // Each entry must be a string accepted by IsSha256. A repeated hash fails at its second index,
  // for example a copy of entry 0 at index 3 fails as "$payload.history[3]".
  for(int i=0;i<history.Count;i++){ string path="$payload.history["+i.ToString(CultureInfo.InvariantCulture)+"]"; string sha=history[i] as string; if(sha==null||!FontUpdateIdentityPolicy.IsSha256(sha)) Fail(path,"必须是大写 SHA-256"); if(!historySet.Add(sha)) Fail(path,"历史 SHA-256 重复"); }
  // Every current component hash must appear in history. The manifest also records the uppercase
  // SHA-256 of the signed payload bytes.
  foreach(FontUpdateComponentSnapshot component in components.Values) if(!historySet.Contains(component.Sha256)) Fail("$payload.history","history 必须包含 current 的每一项"); string[] historyArray=new string[historySet.Count]; historySet.CopyTo(historyArray); return new FontUpdateManifest(ordinal, issuedAt, Sha256(payloadBytes), components, historyArray);
 }
 /// <summary>
 /// The payload is hashed first because VerifyHash takes the digest plus the hash OID, not the raw
 /// data.
 /// </summary>
 private static void VerifySignature(byte[] payload, byte[] signature, FontUpdateRsaPublicKey publicKey){ byte[] hash; using(SHA256 sha=SHA256.Create()) hash=sha.ComputeHash(payload); CspParameters csp=new CspParameters(24); csp.Flags=CspProviderFlags.NoPrompt;
  // PersistKeyInCsp is false so the imported public key is not kept in the provider's key store. A
  // missing SHA256 OID or a failed verify both fail, and provider errors are rewrapped as
  // InvalidDataException with the same path.
  using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(csp)){ rsa.PersistKeyInCsp=false; RSAParameters parameters=new RSAParameters(); parameters.Modulus=publicKey.Modulus; parameters.Exponent=publicKey.Exponent; try { rsa.ImportParameters(parameters); string sha256Oid=CryptoConfig.MapNameToOID("SHA256"); if(String.IsNullOrEmpty(sha256Oid) || !rsa.VerifyHash(hash, sha256Oid, signature)) Fail("$envelope.signature","签名验证失败"); } catch(CryptographicException e){ throw new InvalidDataException("$envelope.signature：签名验证失败", e); } }
 }
 /// <summary>
 /// Produces 64 uppercase hex characters, the same form that IsSha256 checks in history.
 /// </summary>
 private static string Sha256(byte[] value){ byte[] hash; using(SHA256 sha=SHA256.Create()) hash=sha.ComputeHash(value); StringBuilder text=new StringBuilder(64); for(int i=0;i<hash.Length;i++) text.Append(hash[i].ToString("X2",CultureInfo.InvariantCulture)); return text.ToString(); }
 /// <summary>
 /// The length bound is the base64 size of maximumBytes: for 384 it is (386/3)*4 = 512 characters.
 /// Padding may only be the last one or two characters. Re-encoding and comparing rejects
 /// non-canonical input whose unused bits are set, so each payload has exactly one accepted text
 /// form.
 /// </summary>
 private static byte[] DecodeCanonicalBase64(string value,int maximumBytes,string path){ if(String.IsNullOrEmpty(value)||value.Length%4!=0||value.Length>((maximumBytes+2)/3*4)) Fail(path,"base64 长度无效"); int firstPadding=-1; for(int i=0;i<value.Length;i++){ char c=value[i]; bool data=(c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='+'||c=='/'; if(data){ if(firstPadding>=0) Fail(path,"base64 padding 后不得有数据"); } else if(c=='='){ if(firstPadding<0) firstPadding=i; if(value.Length-firstPadding>2) Fail(path,"base64 padding 无效"); } else Fail(path,"base64 包含非法字符"); } byte[] decoded; try{ decoded=Convert.FromBase64String(value);}catch(FormatException e){ throw new InvalidDataException(path+"：base64 无效", e);} if(decoded.Length==0||decoded.Length>maximumBytes||!String.Equals(Convert.ToBase64String(decoded),value,StringComparison.Ordinal)) Fail(path,"base64 必须为规范编码且大小在限制内"); return decoded; }
 private static Dictionary<string,object> AsObject(object value,string path){ Dictionary<string,object> result=value as Dictionary<string,object>; if(result==null) Fail(path,"必须是对象"); return result; }
 private static List<object> AsArray(object value,string path){ List<object> result=value as List<object>; if(result==null) Fail(path,"必须是数组"); return result; }
 private static string StringValue(Dictionary<string,object> value,string key,string path){ string result=value[key] as string; if(result==null) Fail(path+"."+key,"必须是字符串"); return result; }
 /// <summary>
 /// NumberStyles.None forbids signs and whitespace, so "-1" or "+2" fails even if the number is
 /// integral.
 /// </summary>
 private static int Integer(Dictionary<string,object> value,string key,string path){ Bribetro.LostArkManager.Catalog.JsonNumber number=value[key] as Bribetro.LostArkManager.Catalog.JsonNumber; int result=0; if(number==null||!number.IsInteger||!Int32.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out result)) Fail(path+"."+key,"必须是 32 位整数"); return result; }
 /// <summary>
 /// Same parsing as Integer but 64-bit, and zero is rejected after parsing.
 /// </summary>
 private static long PositiveLong(Dictionary<string,object> value,string key,string path){ Bribetro.LostArkManager.Catalog.JsonNumber number=value[key] as Bribetro.LostArkManager.Catalog.JsonNumber; long result=0; if(number==null||!number.IsInteger||!Int64.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out result)||result<=0) Fail(path+"."+key,"必须是正 64 位整数"); return result; }
 /// <summary>
 /// The regex fixes the exact shape, with seconds and a trailing Z. TryParseExact then rejects
 /// impossible values that match that shape, such as month 13 or hour 25.
 /// </summary>
 private static DateTimeOffset Timestamp(string value,string path){ if(value==null||!TimestampPattern.IsMatch(value)) Fail(path,"必须是秒精度 UTC 时间"); DateTime parsed; if(!DateTime.TryParseExact(value,"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out parsed)) Fail(path,"UTC 时间无效"); return new DateTimeOffset(parsed,TimeSpan.Zero); }
 /// <summary>
 /// Required keys are reported before unknown ones. With no required keys, any non-empty object
 /// fails.
 /// </summary>
 private static void CheckKeys(Dictionary<string,object> value,string path,params string[] required){ HashSet<string> allowed=new HashSet<string>(required,StringComparer.Ordinal); for(int i=0;i<required.Length;i++) if(!value.ContainsKey(required[i])) Fail(path,"缺少键 "+required[i]); foreach(string key in value.Keys) if(!allowed.Contains(key)) Fail(path,"包含未知键 "+key); }
 private static void RequireExact(string value,string expected,string path){ if(!String.Equals(value,expected,StringComparison.Ordinal)) Fail(path,"与固定值不匹配"); }
 private static void Fail(string path,string message){ throw new InvalidDataException(path+"："+message); }
 /// <summary>
 /// \A and \z anchor the whole string, so a trailing newline does not match as it would with $.
 /// </summary>
 internal static readonly TimeSpan MaximumFutureClockSkew=TimeSpan.FromMinutes(10); private static readonly Regex TimestampPattern=new Regex("\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\\z",RegexOptions.CultureInvariant);
}
}
namespace Bribetro.LostArkManager.Update {
using System;
using System.IO;
using System.Net;
using System.Threading;
/// <summary>
/// Helpers for fetching a signed descriptor; callers supply the exception factories so failures
/// surface in their own exception types.
/// </summary>
internal static partial class SignedManifestHttpCore {
 internal const int ConnectTimeoutMilliseconds=5000; internal const int ReadTimeoutMilliseconds=5000; private const int ReadBufferBytes=8192;
 /// <summary>
 /// The raw string must first equal the built-in URL exactly. The parsed form is then still
 /// required to be HTTPS on the expected host and default port, with no user info, query or
 /// fragment.
 /// </summary>
 internal static Uri ValidateStableManifestUrl(string raw, string expectedUrl, string expectedHost){ if(!String.Equals(raw, expectedUrl, StringComparison.Ordinal)) throw new InvalidDataException("更新描述符 URL 必须精确等于内置 stable 地址"); Uri uri; if(!Uri.TryCreate(raw,UriKind.Absolute,out uri) || !String.Equals(uri.Scheme,Uri.UriSchemeHttps,StringComparison.Ordinal) || !String.Equals(uri.Host,expectedHost,StringComparison.Ordinal) || !uri.IsDefaultPort || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment)) throw new InvalidDataException("更新描述符 URL 超出 HTTPS/host/port 白名单"); return uri; }
 /// <summary>
 /// Redirects, caching, compression and connection reuse are all turned off, so the bytes read are
 /// exactly what this URL served. Timeout covers getting the response, while ReadWriteTimeout
 /// covers each body read.
 /// </summary>
 internal static HttpWebRequest CreateRequest(Uri uri, string userAgent){ HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri); request.Method="GET"; request.AllowAutoRedirect=false; request.AutomaticDecompression=DecompressionMethods.None; request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache); request.Timeout=ConnectTimeoutMilliseconds; request.ReadWriteTimeout=ReadTimeoutMilliseconds; request.KeepAlive=false; request.Pipelined=false; request.UserAgent=userAgent; request.Accept="application/json"; request.Headers[HttpRequestHeader.AcceptEncoding]="identity"; return request; }
 /// <summary>
 /// Uses OR-assignment so TLS 1.2 is added without removing protocols already enabled process-wide.
 /// </summary>
 internal static void EnableTls12(){ ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12; }
 /// <summary>
 /// Only the media type and an optional charset=utf-8 are accepted, case-insensitively.
 /// "application/json;" fails because its empty second part is not the charset.
 /// </summary>
 internal static void ValidateContentType(string value, Func<string,Exception> error){ if(String.IsNullOrWhiteSpace(value)) throw error("更新描述符缺少 application/json Content-Type"); string[] parts=value.Split(';'); if(!String.Equals(parts[0].Trim(),"application/json",StringComparison.OrdinalIgnoreCase)) throw error("更新描述符 Content-Type 必须为 application/json"); if(parts.Length>2 || (parts.Length==2 && !String.Equals(parts[1].Trim(),"charset=utf-8",StringComparison.OrdinalIgnoreCase))) throw error("更新描述符 Content-Type 只允许 charset=utf-8"); }
 /// <summary>
 /// The cap is checked before each chunk is written, so at most maximumBytes are kept. A declared
 /// Content-Length of -1 (unknown) skips the length comparison, but any other mismatch fails,
 /// catching truncated bodies.
 /// </summary>
 internal static byte[] ReadBoundedBody(Stream body,long declaredContentLength,int maximumBytes,CancellationToken cancellationToken,Func<string,Exception> error){ if(body==null) throw error("更新描述符没有正文流"); using(MemoryStream memory=new MemoryStream()){ byte[] buffer=new byte[ReadBufferBytes]; while(true){ cancellationToken.ThrowIfCancellationRequested(); int count=body.Read(buffer,0,buffer.Length); if(count<=0) break; if(checked(memory.Length+count)>maximumBytes) throw error("更新描述符正文超出大小限制"); memory.Write(buffer,0,count);} byte[] result=memory.ToArray(); if(result.Length==0) throw error("更新描述符正文为空"); if(declaredContentLength>=0 && declaredContentLength!=result.LongLength) throw error("更新描述符 Content-Length 与实际正文不一致"); return result; } }
 /// <summary>
 /// Cancellation wins over any other cause. An HTTP error status is reported by number after its
 /// response is disposed; otherwise the WebExceptionStatus name becomes an IOException.
 /// </summary>
 internal static Exception TranslateWebException(WebException exception, CancellationToken cancellationToken, string subject, Func<string,Exception,Exception> error){ if(cancellationToken.IsCancellationRequested) return new OperationCanceledException(cancellationToken); HttpWebResponse response=exception.Response as HttpWebResponse; if(response!=null){ int status=(int)response.StatusCode; response.Dispose(); return error("更新描述符服务器返回 HTTP "+status.ToString(), exception); } return new IOException("无法获取"+subject+"："+exception.Status.ToString(), exception); }
}
}
namespace Bribetro.UI2Prototype {
using System;
using System.IO;
using Bribetro.LostArkManager.Download;
/// <summary>
/// All source switching is delegated to the wrapped HttpDownloadTransport; only the response body
/// differs.
/// </summary>
internal sealed class DownloadUiTestTransport : IDownloadTransport, IDualSourceDownloadTransport{private readonly HttpDownloadTransport inner=new HttpDownloadTransport();
 public DownloadSourceKind CurrentSource{get{return inner.CurrentSource;}} public void ResetForOperation(){inner.ResetForOperation();} public bool TryActivateSecondary(DownloadTransportException failure){return inner.TryActivateSecondary(failure);}
 /// <summary>
 /// The response is rebuilt with every field copied, but the body is wrapped. Each Read sleeps 50
 /// ms and returns at most 65536 bytes, capping throughput near 20 × 65536 = 1,310,720 bytes per
 /// second. Interruption is checked before and after the sleep so pause or cancel stays responsive.
 /// Disposing the wrapper disposes the whole inner response.
 /// </summary>
 public DownloadResponse Open(DownloadSpec spec,long resumeOffset,string ifRange,DownloadControl control){DownloadResponse innerResponse=inner.Open(spec,resumeOffset,ifRange,control);return new DownloadResponse(innerResponse.StatusCode,innerResponse.ContentLength,innerResponse.ContentRange,innerResponse.ContentEncoding,innerResponse.ETag,innerResponse.ResponseUri,new LimitedRead(innerResponse,control),innerResponse.Source);}private sealed class LimitedRead:Stream{private readonly DownloadResponse response;private readonly DownloadControl control;internal LimitedRead(DownloadResponse response,DownloadControl control){this.response=response;this.control=control;} public override int Read(byte[] buffer,int offset,int count){control.ThrowIfInterrupted();System.Threading.Thread.Sleep(50);control.ThrowIfInterrupted();return response.Body.Read(buffer,offset,Math.Min(count,65536));} public override bool CanRead{get{return true;}} public override bool CanSeek{get{return false;}} public override bool CanWrite{get{return false;}} public override long Length{get{throw new NotSupportedException();}} public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}} public override void Flush(){throw new NotSupportedException();} public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();} public override void SetLength(long value){throw new NotSupportedException();} public override void Write(byte[] buffer,int offset,int count){throw new NotSupportedException();} protected override void Dispose(bool disposing){if(disposing)response.Dispose();base.Dispose(disposing);}}}
internal sealed class DownloadOffer{public string language;public string version;public string displayVersion;public string sha256;public long bytes;}
/// <summary>
/// Defaults describe the state before any check or download has run.
/// </summary>
internal sealed class LocalizationSnapshot{
 /// <summary>
 /// Offers starts as an empty array rather than null.
 /// </summary>
 public int revision; public int checkGeneration; public int activityOrder; public string checkStatus="NotChecked"; public string checkMessage="尚未检查汉化更新。"; public string checkedAtUtc=""; public long manifestOrdinal; public DownloadOffer[] offers=new DownloadOffer[0];
 /// <summary>
 /// Copy is a shallow MemberwiseClone: strings are immutable, but the offers array and its
 /// DownloadOffer objects are shared with the source snapshot.
 /// </summary>
 public string operationId=""; public string language=""; public string version=""; public string displayVersion=""; public string sha256=""; public string phase="Idle"; public string message=""; public string cachePath=""; public string manifestSha256=""; public long totalBytes; public long completedBytes; public long bytesPerSecond; public bool active; public bool canPause; public bool canResume; public bool canCancel; public bool cacheHit; internal LocalizationSnapshot Copy(){return (LocalizationSnapshot)MemberwiseClone();} }
}
