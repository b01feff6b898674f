/*
 * Downloads one small JSON notes document from a single fixed HTTPS address, checks the response
 * and body strictly, and turns it into an immutable snapshot of display-ready notes. Start runs
 * the refresh once on a worker thread. Read pulls a response through a replaceable transport,
 * Parse checks the document shape, and the nested Builder validates each font or voice entry, runs
 * every text through Clean and drops identities listed twice. The finished snapshot replaces the
 * shared volatile field in one write, so a failed or cancelled refresh leaves the earlier one in
 * place. Find reads that field and looks notes up by type, locale, patch version and identity, and
 * ContentNotesResponse ties an HTTP response to its cancellation registration so both are released
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.ContentNotes
{
    // Fetches and caches the ContentNotesDocument v1 published over HTTPS. Every
    // refresh is best-effort and isolated: a failure leaves the previous snapshot
    // untouched, and nothing here executes code or forces UI to render text.
    sealed class ContentNotesV1 : IDisposable
    {
        /// <summary>
        /// Read compares the final response address to this exact string ordinally, so a response
        /// that ends up at any other address fails the refresh.
        /// </summary>
        internal const string Address = "https://cn.content-archive.example/manager-notes/content-notes.v1.json";
        internal const string AddressHost = "cn.content-archive.example";
        internal const string UserAgent = "BRIBETRO-LostArk-Manager/content-notes-v1";
        internal const string Kind = "bribetro-manager-content-notes";
        /// <summary>
        /// One 65536-byte cap serves the Content-Length check, the bounded body read, the parser
        /// limit and Parse's own length check.
        /// </summary>
        internal const int MaximumBytes = 64 * 1024;
        /// <summary>
        /// Applies to each array separately; more than 50 entries in either font or voice rejects
        /// the whole document instead of skipping the extras.
        /// </summary>
        internal const int MaximumEntries = 50;
        internal const int MaximumLines = 6;
        internal const int MaximumLineChars = 30;
        internal const int MaximumTextChars = 180;

        /// <summary>
        /// Cancelled only by Dispose; its token reaches both the transport and the bounded body
        /// read.
        /// </summary>
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Starts at 0; Start swaps it to 1 atomically, so each instance performs at most one
        /// refresh.
        /// </summary>
        int started;

        public ContentNotesV1()
        {
        }

        // Latest validated snapshot; empty until the first successful refresh. Replaced
        // atomically as a whole, never merged.
        internal ContentNotesSnapshot Snapshot => snapshot;
        /// <summary>
        /// Volatile so a snapshot written on the worker thread is seen by UI-thread readers without
        /// a lock; a snapshot is never modified after Build, so readers need no further locking.
        /// </summary>
        volatile ContentNotesSnapshot snapshot = ContentNotesSnapshot.Empty;

        internal Task Start(Action<object> report)
        {
            return Start(HttpTransport, report);
        }

        /// <summary>
        /// Runs the refresh on the thread pool and always completes normally; every outcome reaches
        /// the caller only through report as an anonymous object with a result field of loaded,
        /// cancelled or unavailable.
        /// </summary>
        internal Task Start(Func<CancellationToken, ContentNotesResponse> transport, Action<object> report)
        {
            // A second or later call returns an already completed task and never invokes report,
            // even when the first refresh failed.
            if (Interlocked.Exchange(ref started, 1) != 0)
            {
                return Task.FromResult(0);
            }
            CancellationToken token = cancellation.Token;
            return Task.Run(delegate
            {
                object state;
                try
                {
                    ContentNotesSnapshot result = Read(transport, token);
                    // Assigned only after Read returns, so any exception thrown during fetch or
                    // parse leaves the previous snapshot in place.
                    snapshot = result;
                    state = new { result = "loaded", notes = result.Count, skipped = result.Skipped, bytes = result.Bytes };
                }
                catch (OperationCanceledException)
                {
                    state = new { result = "cancelled" };
                }
                catch (Exception exception)
                {
                    // The reason text is cut to 200 characters by Describe.
                    state = new { result = "unavailable", reason = Describe(exception) };
                }
                if (report != null)
                {
                    // Exceptions from the callback are swallowed so a faulty report handler cannot
                    // fault the returned task.
                    try
                    {
                        report(state);
                    }
                    catch
                    {
                    }
                }
            });
        }

        // Roster-gated lookup; identity is matched case-insensitively.
        //
        // `version` is the roster's sourceObservedPatch and must match exactly: an entry
        // recorded against a different game patch is stale wording and has no business on
        // the current roster, however similar the name reads.
        internal string Find(string type, string locale, string version, string identity)
        {
            // The field is read once, so the whole lookup runs against one snapshot even if a
            // refresh replaces it during the call.
            return snapshot.Find(type, locale, version, identity);
        }

        public void Dispose()
        {
            try
            {
                // Signals the token so an in-flight request is aborted; an ObjectDisposedException
                // is ignored.
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        internal static Uri ValidateAddress(string raw)
        {
            // Delegates to the shared helper with the fixed address and host; Read and
            // CreateRequest call it before any network work.
            return SignedManifestHttpCore.ValidateStableManifestUrl(raw, Address, AddressHost);
        }

        internal static ContentNotesSnapshot Read(Func<CancellationToken, ContentNotesResponse> transport, CancellationToken token)
        {
            ValidateAddress(Address);
            token.ThrowIfCancellationRequested();
            // The using block releases the body, the underlying response and the cancellation
            // registration on every path, including each throw below.
            using (ContentNotesResponse response = transport(token))
            {
                if (response == null)
                {
                    throw new IOException("更新说明没有响应");
                }
                if (response.StatusCode != 200)
                {
                    throw new InvalidDataException("更新说明必须返回 HTTP 200，实际是 " + response.StatusCode.ToString(CultureInfo.InvariantCulture));
                }
                // OriginalString is compared ordinally, so even a difference in letter case from
                // the fixed address rejects the response.
                if (response.ResponseUri == null || !string.Equals(response.ResponseUri.OriginalString, Address, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("更新说明的响应地址不是固定地址");
                }
                // Any non-empty Content-Encoding value rejects the response.
                if (!string.IsNullOrEmpty(response.ContentEncoding))
                {
                    throw new InvalidDataException("更新说明不接受内容压缩");
                }
                SignedManifestHttpCore.ValidateContentType(response.ContentType, Error);
                // Zero is rejected here; a negative length, meaning unknown, is not, and goes on
                // to ReadBoundedBody together with the 64 KiB cap.
                if (response.ContentLength == 0 || response.ContentLength > MaximumBytes)
                {
                    throw new InvalidDataException("更新说明 Content-Length 超出限制");
                }
                byte[] bytes = SignedManifestHttpCore.ReadBoundedBody(response.Body, response.ContentLength, MaximumBytes, token, Error);
                return Parse(bytes);
            }
        }

        internal static HttpWebRequest CreateRequest()
        {
            Uri uri = ValidateAddress(Address);
            SignedManifestHttpCore.EnableTls12();
            HttpWebRequest request = SignedManifestHttpCore.CreateRequest(uri, UserAgent);
            // A cached copy could lag a refresh of the notes.
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return request;
        }

        static ContentNotesResponse HttpTransport(CancellationToken token)
        {
            HttpWebRequest request = CreateRequest();
            // Cancellation aborts the pending request; on success the registration is handed to
            // ContentNotesResponse, which disposes it.
            CancellationTokenRegistration registration = token.Register(request.Abort);
            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                return new ContentNotesResponse((int)response.StatusCode, response.ContentType, response.Headers[HttpResponseHeader.ContentEncoding],
                    response.ContentLength, response.ResponseUri, response.GetResponseStream(), response, registration);
            }
            catch (WebException exception)
            {
                // No response object exists yet to own the registration, so it is released here
                // before the exception leaves.
                registration.Dispose();
                // The helper's result is thrown; the factory passed to it wraps its message, after
                // Rename, in an InvalidDataException.
                throw SignedManifestHttpCore.TranslateWebException(exception, token, "更新说明", (message, inner) => new InvalidDataException(Rename(message), inner));
            }
            catch
            {
                registration.Dispose();
                throw;
            }
        }

        // Strict parser shared by live refresh. Entry errors skip that entry and
        // count it; document-shape errors reject the whole document.
        internal static ContentNotesSnapshot Parse(byte[] bytes)
        {
            // Rechecked here because Parse takes bytes from any caller, not only from Read.
            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidDataException("更新说明为空");
            }
            if (bytes.Length > MaximumBytes)
            {
                throw new InvalidDataException("更新说明超过 64 KiB");
            }
            // A top-level value that is not an object becomes null through the cast; together with
            // HasExactKeys, a missing or extra key rejects the document.
            Dictionary<string, object> document = StrictJsonParser.ParseUtf8(bytes, MaximumBytes) as Dictionary<string, object>;
            if (document == null || !HasExactKeys(document, "schemaVersion", "kind", "font", "voice"))
            {
                throw new InvalidDataException("更新说明顶层必须正好是 schemaVersion、kind、font、voice");
            }
            JsonNumber schemaVersion = document["schemaVersion"] as JsonNumber;
            // The raw number text is compared, so only the literal 1 passes.
            if (schemaVersion == null || !schemaVersion.IsInteger || schemaVersion.Raw != "1")
            {
                throw new InvalidDataException("更新说明 schemaVersion 必须为 1");
            }
            if (!string.Equals(document["kind"] as string, Kind, StringComparison.Ordinal))
            {
                throw new InvalidDataException("更新说明 kind 与固定值不匹配");
            }
            List<object> fonts = document["font"] as List<object>;
            List<object> voices = document["voice"] as List<object>;
            if (fonts == null || voices == null)
            {
                throw new InvalidDataException("更新说明 font、voice 必须是数组");
            }
            if (fonts.Count > MaximumEntries || voices.Count > MaximumEntries)
            {
                throw new InvalidDataException("更新说明条目数超出限制");
            }
            var builder = new ContentNotesSnapshot.Builder();
            foreach (object fontEntry in fonts)
            {
                // A non-object array element arrives as null, and AddFont counts it as skipped
                // through HasExactKeys.
                builder.AddFont(fontEntry as Dictionary<string, object>);
            }
            foreach (object voiceEntry in voices)
            {
                builder.AddVoice(voiceEntry as Dictionary<string, object>);
            }
            // The body length is stored so Start can report it as bytes.
            return builder.Build(bytes.Length);
        }

        // Display hygiene for one note: strip directional/invisible characters and
        // bidi-override spoofing, then bound it hard. Returns null when the text
        // carries anything that could impersonate a link or overflow its slot.
        internal static string Clean(string raw)
        {
            if (raw == null)
            {
                return null;
            }
            var filtered = new StringBuilder(raw.Length);
            // CRLF is folded first so each line break survives as a single LF; a lone CR is then
            // removed by the control filter.
            string normalizedRaw = raw.Replace("\r\n", "\n");
            for (int index = 0; index < normalizedRaw.Length; index++)
            {
                char current = normalizedRaw[index];
                if (current == '\n')
                {
                    filtered.Append(current);
                    continue;
                }
                if (current < ' ')
                {
                    continue; // any other C0 control is stripped
                }
                if (current >= '\u007f' && current <= '\u009f')
                {
                    continue;
                }
                // Removes the zero-width and directional mark range U+200B–U+200F plus the line
                // and paragraph separators.
                if ((current >= '\u200b' && current <= '\u200f') || current == '\u2028' || current == '\u2029')
                {
                    continue;
                }
                if (current >= '\u202a' && current <= '\u202e')
                {
                    continue;
                }
                // Removes the U+2060–U+2069 block, which includes the word joiner and the bidi
                // isolates.
                if (current >= '\u2060' && current <= '\u2069')
                {
                    continue;
                }
                if (current == '\ufeff')
                {
                    continue;
                }
                filtered.Append(current);
            }
            // Trimming after filtering means text made only of stripped characters and spaces
            // becomes empty and yields null.
            string value = filtered.ToString().Trim();
            if (value.Length == 0 || LooksLikeLink(value))
            {
                return null;
            }
            string[] lines = value.Split('\n');
            if (lines.Length > MaximumLines)
            {
                return null;
            }
            int total = 0;
            foreach (string line in lines)
            {
                // Newlines are not counted: "ab\ncd" gives two lines of 2 characters each, for a
                // total of 4.
                int chars = CountChars(line);
                if (chars > MaximumLineChars)
                {
                    return null;
                }
                total = checked(total + chars);
            }
            return total <= MaximumTextChars ? value : null;
        }

        // Detects links under width-1 normalization: fullwidth scheme/host spellings
        // must be viewed at the same skeleton as ASCII ones.
        internal static bool LooksLikeLink(string text)
        {
            StringBuilder normalized = new StringBuilder(text.Length);
            foreach (char current in text)
            {
                normalized.Append(current >= '\uff01' && current <= '\uff5e' ? (char)(current - 0xfee0) : current);
            }
            string lower = normalized.ToString().ToLowerInvariant();
            return lower.Contains("://") || lower.Contains("www.");
        }

        // Character count with surrogate pairs counted once.
        internal static int CountChars(string text)
        {
            int count = 0;
            for (int index = 0; index < text.Length; index = checked(index + 1))
            {
                // A valid high-low pair advances twice but counts once: "a" followed by one emoji
                // is length 3 and counts 2; a lone surrogate counts 1.
                if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                {
                    index = checked(index + 1);
                }
                count = checked(count + 1);
            }
            return count;
        }

        internal static bool HasExactKeys(Dictionary<string, object> value, params string[] keys)
        {
            // Equal counts plus every key present means exactly these keys; a null dictionary
            // yields false.
            if (value == null || value.Count != keys.Length)
            {
                return false;
            }
            foreach (string key in keys)
            {
                if (!value.ContainsKey(key))
                {
                    return false;
                }
            }
            return true;
        }

        static Exception Error(string message)
        {
            return new InvalidDataException(Rename(message));
        }

        static string Rename(string message)
        {
            // Rewrites one fixed substring into another so the messages read with this module's
            // term; a null message becomes an empty string.
            return message == null ? "" : message.Replace("更新描述符", "更新说明");
        }

        static string Describe(Exception exception)
        {
            string message = exception.GetType().Name + ": " + exception.Message;
            // Type name and message are joined and cut to 200 characters for the report.
            return message.Length <= 200 ? message : message.Substring(0, 200);
        }
    }

    sealed class ContentNotesSnapshot
    {
        /// <summary>
        /// Initial value of the shared field, with zero notes, skipped entries and bytes.
        /// </summary>
        internal static readonly ContentNotesSnapshot Empty = new ContentNotesSnapshot(
            new Dictionary<string, string>(StringComparer.Ordinal),
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal), 0, 0);

        /// <summary>
        /// Accepts four digits, two digits and two digits separated by dots, then "-r" and a number
        /// from 1 to 999999999 with no leading zero.
        /// </summary>
        static readonly Regex FontVersionPattern = new Regex(@"\A[0-9]{4}\.[0-9]{2}\.[0-9]{2}-r[1-9][0-9]{0,8}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// One leading letter or digit, then up to 63 more letters, digits, dots, underscores or
        /// hyphens.
        /// </summary>
        static readonly Regex VoiceVersionPattern = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Uppercase hex only, so an entry with a lowercase hash is skipped; Find upper-cases the
        /// caller's identity, so lookups ignore case.
        /// </summary>
        static readonly Regex Sha256Pattern = new Regex(@"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Also fixes the order Find tries when falling back to another locale for voice notes.
        /// </summary>
        static readonly string[] Locales = new[] { "zh-CN", "zh-TW" };

        /// <summary>
        /// Keyed by "locale|version|SHA", with one text per key.
        /// </summary>
        readonly Dictionary<string, string> font;
        /// <summary>
        /// Keyed by "version|SHA", each holding a locale-to-text map.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, string>> voice;

        private ContentNotesSnapshot(Dictionary<string, string> fontValues, Dictionary<string, Dictionary<string, string>> voiceValues, int skipped, int bytes)
        {
            font = fontValues;
            voice = voiceValues;
            Skipped = skipped;
            Bytes = bytes;
            // Only non-null texts are counted; a text that failed Clean stays in its map with a
            // null value.
            int count = 0;
            foreach (string value in fontValues.Values)
            {
                if (value != null) count = checked(count + 1);
            }
            foreach (Dictionary<string, string> dictionary in voiceValues.Values)
            {
                foreach (string value in dictionary.Values)
                {
                    if (value != null) count = checked(count + 1);
                }
            }
            Count = count;
        }

        internal int Count { get; private set; }
        internal int Skipped { get; private set; }
        internal int Bytes { get; private set; }

        // Identity is matched case-insensitively against the dump-backed roster, but
        // `version` must still equal the observed patch exactly -- see Find above.
        internal string Find(string type, string locale, string version, string identity)
        {
            if (locale == null || version == null || identity == null)
            {
                return null;
            }
            // Stored hashes are uppercase, so upper-casing the identity makes the match
            // case-insensitive.
            string key = identity.ToUpperInvariant();
            if (string.Equals(type, "font", StringComparison.Ordinal))
            {
                string found;
                // Fonts have no locale fallback, and a stored null comes back as null.
                return font.TryGetValue(locale + "|" + version + "|" + key, out found) ? found : null;
            }
            if (string.Equals(type, "voice", StringComparison.Ordinal))
            {
                Dictionary<string, string> byLocale;
                if (!voice.TryGetValue(version + "|" + key, out byLocale))
                {
                    return null;
                }
                string found;
                if (byLocale.TryGetValue(locale, out found) && found != null)
                {
                    return found;
                }
                // Example: a request for zh-TW whose entry holds only zh-CN text returns the zh-CN
                // text; a null text in either locale is passed over.
                foreach (string other in Locales)
                {
                    if (other != locale && byLocale.TryGetValue(other, out found) && found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
            return null;
        }

        internal sealed class Builder
        {
            readonly Dictionary<string, string> font = new Dictionary<string, string>(StringComparer.Ordinal);
            readonly Dictionary<string, Dictionary<string, string>> voice = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            readonly HashSet<string> duplicateFont = new HashSet<string>(StringComparer.Ordinal);
            readonly HashSet<string> duplicateVoice = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Counts rejected entries, texts that fail Clean, and two per identity removed as
            /// duplicate.
            /// </summary>
            int skipped;

            internal void AddFont(Dictionary<string, object> entry)
            {
                if (!ContentNotesV1.HasExactKeys(entry, "version", "sha256", "text"))
                {
                    skipped = checked(skipped + 1);
                    return;
                }
                string version = entry["version"] as string;
                Dictionary<string, object> shas = entry["sha256"] as Dictionary<string, object>;
                Dictionary<string, object> texts = entry["text"] as Dictionary<string, object>;
                if (version == null || !FontVersionPattern.IsMatch(version) || !SameLocales(shas, texts))
                {
                    skipped = checked(skipped + 1);
                    return;
                }
                // Every locale is checked before anything is added, so a malformed entry adds
                // nothing and counts once.
                foreach (string locale in shas.Keys)
                {
                    string sha = shas[locale] as string;
                    if (sha == null || !Sha256Pattern.IsMatch(sha) || !(texts[locale] is string))
                    {
                        skipped = checked(skipped + 1);
                        return;
                    }
                }
                foreach (string locale in shas.Keys)
                {
                    string key = locale + "|" + version + "|" + (string)shas[locale];
                    string cleaned = ContentNotesV1.Clean((string)texts[locale]);
                    if (cleaned == null)
                    {
                        // The null is still stored under its key, so it still takes part in
                        // duplicate detection.
                        skipped = checked(skipped + 1);
                    }
                    // The first value stays for now; Build later removes every key recorded here.
                    if (font.ContainsKey(key))
                    {
                        duplicateFont.Add(key);
                    }
                    else
                    {
                        font.Add(key, cleaned);
                    }
                }
            }

            internal void AddVoice(Dictionary<string, object> entry)
            {
                if (!ContentNotesV1.HasExactKeys(entry, "version", "payloadSha256", "text"))
                {
                    skipped = checked(skipped + 1);
                    return;
                }
                string version = entry["version"] as string;
                string sha = entry["payloadSha256"] as string;
                Dictionary<string, object> texts = entry["text"] as Dictionary<string, object>;
                // The text map must be non-empty and use only zh-CN or zh-TW keys.
                if (version == null || !VoiceVersionPattern.IsMatch(version) || sha == null || !Sha256Pattern.IsMatch(sha) || !LocalesOnly(texts))
                {
                    skipped = checked(skipped + 1);
                    return;
                }
                // Every value is checked to be a string before any is stored, so a bad entry adds
                // nothing.
                foreach (object value in texts.Values)
                {
                    if (!(value is string))
                    {
                        skipped = checked(skipped + 1);
                        return;
                    }
                }
                Dictionary<string, string> perLocale = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> localeEntry in texts)
                {
                    string cleaned = ContentNotesV1.Clean((string)localeEntry.Value);
                    if (cleaned == null)
                    {
                        skipped = checked(skipped + 1);
                    }
                    perLocale.Add(localeEntry.Key, cleaned);
                }
                // The voice key leaves out the locale, so a repeated version and hash is a
                // duplicate whatever locales each entry carries.
                string key = version + "|" + sha;
                if (voice.ContainsKey(key))
                {
                    duplicateVoice.Add(key);
                    return;
                }
                voice.Add(key, perLocale);
            }

            internal ContentNotesSnapshot Build(int bytes)
            {
                // Duplicate identities were only known once every entry was seen and each
                // had been counted via whichever side arrived first, so reconcile here: an
                // identity that appears twice must not match either entry, not just the
                // second one.
                foreach (string key in duplicateFont)
                {
                    font.Remove(key);
                    // Adds a fixed 2 per duplicated identity, however many times it appeared.
                    skipped = checked(skipped + 2);
                }
                foreach (string key in duplicateVoice)
                {
                    voice.Remove(key);
                    skipped = checked(skipped + 2);
                }
                return new ContentNotesSnapshot(font, voice, skipped, bytes);
            }

            static bool LocalesOnly(Dictionary<string, object> value)
            {
                // A null or empty map fails, so every accepted entry names at least one locale.
                if (value == null || value.Count == 0)
                {
                    return false;
                }
                foreach (string locale in value.Keys)
                {
                    if (Array.IndexOf(Locales, locale) < 0)
                    {
                        return false;
                    }
                }
                return true;
            }

            static bool SameLocales(Dictionary<string, object> shas, Dictionary<string, object> texts)
            {
                // Both maps must use only known locales and have the same key set, so every hash
                // has a matching text.
                if (!LocalesOnly(shas) || !LocalesOnly(texts) || shas.Count != texts.Count)
                {
                    return false;
                }
                foreach (string locale in shas.Keys)
                {
                    if (!texts.ContainsKey(locale))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    // Owns the response and one registration. Dispose releases both even if the
    // caller stops reading early, which keeps the abort path leak-free.
    sealed class ContentNotesResponse : IDisposable
    {
        readonly IDisposable owner;
        readonly IDisposable registration;
        bool disposed;

        internal ContentNotesResponse(int statusCode, string contentType, string contentEncoding, long contentLength,
            Uri responseUri, Stream body, IDisposable ownerValue, IDisposable registrationValue)
        {
            StatusCode = statusCode;
            ContentType = contentType;
            ContentEncoding = contentEncoding;
            ContentLength = contentLength;
            ResponseUri = responseUri;
            Body = body;
            owner = ownerValue;
            registration = registrationValue;
        }

        internal int StatusCode { get; private set; }
        internal string ContentType { get; private set; }
        internal string ContentEncoding { get; private set; }
        internal long ContentLength { get; private set; }
        internal Uri ResponseUri { get; private set; }
        internal Stream Body { get; private set; }

        /// <summary>
        /// Repeat calls do nothing; the nested finally blocks still dispose the owner and then the
        /// registration if disposing the body throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            try
            {
                if (Body != null) Body.Dispose();
            }
            finally
            {
                try
                {
                    if (owner != null) owner.Dispose();
                }
                finally
                {
                    if (registration != null) registration.Dispose();
                }
            }
        }
    }
}
