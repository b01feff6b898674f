/*
 * The first commit's own HTTP code, unchanged, against the stand-in server (stubs/server) through
 * the proxy and the certificate test.sh sets up: the manager manifest transport, the content notes
 * and the resumable download transport.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.ContentNotes;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Runs three HTTP clients against the test server, and each test decides what the server
    /// answers by writing or deleting files through Served. The manager manifest transport must
    /// hand back the served envelope bytes unchanged. It must raise
    /// ManagerManifestProtocolException for an oversize body, a 404 or an answer whose Content-Type
    /// is not JSON. Content notes are loaded through Start and then looked up by kind, language,
    /// version and hash. The download transport is checked on a full fetch, a ranged resume and a
    /// restart after the served bytes change. The class sits in the shared collection, so it and
    /// VoiceTests never rewrite the same addresses at the same time.
    /// </summary>
    [Collection("stand-in server")]
    public class StandInServerTests
    {
        /// <summary>
        /// Copies the whole response body into memory so its bytes can be compared with what was
        /// served; the caller's using block disposes the response afterwards.
        /// </summary>
        private static byte[] Read(DownloadResponse response)
        {
            using (var memory = new MemoryStream()) { response.Body.CopyTo(memory); return memory.ToArray(); }
        }

        [Fact]
        public void ManagerManifestTransportTakesTheServedEnvelopeAndRefusesA404AndAnOversizeBody()
        {
            byte[] envelope = ManagerManifestTests.Manifest(2026121801, "2026-12-18T09:00:00Z", "6.7.0");
            Served.Put(ManagerUpdateTrustAnchorV1.StableManifestUrl, envelope);
            // Assert.Equal on two byte arrays compares them element by element, so Fetch must
            // return exactly the served envelope bytes.
            Assert.Equal(envelope, new HttpManagerManifestV1Transport().Fetch(CancellationToken.None));

            // One byte past MaximumEnvelopeBytes hits the limit at its boundary; the test expects
            // the size message, so the size check must come before any parsing of these zero
            // bytes.
            Served.Put(ManagerUpdateTrustAnchorV1.StableManifestUrl, new byte[HttpManagerManifestV1Transport.MaximumEnvelopeBytes + 1]);
            Assert.Contains("超出大小限制", Assert.Throws<ManagerManifestProtocolException>(() => new HttpManagerManifestV1Transport().Fetch(CancellationToken.None)).Message);

            // With the file deleted, the server answers 404, and the transport's message must
            // carry the status code.
            Served.Remove(ManagerUpdateTrustAnchorV1.StableManifestUrl);
            Assert.Contains("HTTP 404", Assert.Throws<ManagerManifestProtocolException>(() => new HttpManagerManifestV1Transport().Fetch(CancellationToken.None)).Message);
        }

        [Fact]
        public void ManagerManifestTransportRefusesAnAnswerThatIsNotJson()
        {
            // The body "{}" would parse as JSON, so only the response's Content-Type can cause the
            // refusal; the .txt address is what makes that header differ.
            const string text = "https://download.updates.example/lostark-manager/manager/update/v1/stable.txt";
            Served.Put(text, Encoding.UTF8.GetBytes("{}"));
            // The fetch delegate ignores its first argument and always does one GET of the .txt
            // address, while the core's deadline check and retry waits are kept as they are.
            var transport = new HttpManagerManifestV1Transport(null,
                (line, token) => SignedManifestHttpCore.GetOnce(new Uri(text), "test", HttpManagerManifestV1Transport.MaximumEnvelopeBytes,
                    token, "程序更新清单", (message, inner) => new ManagerManifestProtocolException(message, inner)),
                SignedManifestHttpCore.CheckDeadline, SignedManifestHttpCore.RetryWaits);
            Assert.Contains("Content-Type", Assert.Throws<ManagerManifestProtocolException>(() => transport.Fetch(CancellationToken.None)).Message);
        }

        [Fact]
        public void ContentNotesAreFetchedParsedAndLookedUp()
        {
            // The hash is written in upper case here but looked up in lower case below, so Find
            // must match hashes without regard to case.
            string sha = new string('D', 64);
            Served.Put(ContentNotesV1.Address, Encoding.UTF8.GetBytes(
                "{\"schemaVersion\":1,\"kind\":\"bribetro-manager-content-notes\",\"font\":[{\"version\":\"2026.12.18-r1\","
                + "\"sha256\":{\"zh-CN\":\"" + sha + "\"},\"text\":{\"zh-CN\":\"修正了任务文本。\"}}],\"voice\":[]}"));
            using (var notes = new ContentNotesV1())
            {
                object outcome = null;
                // Wait blocks until the load task ends; the report callback keeps the last report
                // it was given, and that report must say the notes loaded.
                notes.Start(report => outcome = report).Wait();
                Assert.Contains("loaded", outcome.ToString());
                Assert.Equal("修正了任务文本。", notes.Find("font", "zh-CN", "2026.12.18-r1", sha.ToLowerInvariant()));
                // Only a zh-CN text is served, so asking for zh-TW with the same version and hash
                // must give null.
                Assert.Null(notes.Find("font", "zh-TW", "2026.12.18-r1", sha));
            }
        }

        [Fact]
        public void DownloadTransportFetchesResumesWithIfRangeAndRestartsWhenTheETagChanged()
        {
            // Bytes 0 to 255 repeat over 1000 bytes, which makes any offset error show up in the
            // compared content.
            byte[] first = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            // The address embeds the SHA-256 of the content, as the voice manifests in VoiceTests
            // build their addresses.
            string url = "https://download.voice-archive.example/lostark-manager/voice/v2/" + Files.Sha256(first) + "/a.bnk";
            Served.Put(url, first);
            var spec = new DownloadSpec { ComponentId = "voice-file-v2", Label = "a.bnk", Url = url, FileName = "a.bnk", ExpectedBytes = 1000, ExpectedSha256 = Files.Sha256(first) };
            var transport = new HttpDownloadTransport();
            string etag;
            // Offset 0 with no ETag asks for the whole file, so the answer is a plain 200 with all
            // 1000 bytes; its ETag is kept for the resume.
            using (DownloadResponse full = transport.Open(spec, 0, null, new DownloadControl()))
            {
                Assert.Equal(200, full.StatusCode);
                Assert.Equal(first, Read(full));
                etag = full.ETag;
            }
            // Resuming at offset 400 with the saved ETag gives a 206 whose range runs from 400 to
            // the last index, 999, of 1000 bytes, which is 600 bytes in all.
            using (DownloadResponse rest = transport.Open(spec, 400, etag, new DownloadControl()))
            {
                Assert.Equal(206, rest.StatusCode);
                Assert.Equal("bytes 400-999/1000", rest.ContentRange);
                Assert.Equal(first.Skip(400).ToArray(), Read(rest));
            }
            // Reversing the bytes changes the served content, so the server's ETag no longer
            // matches; with If-Range the server then sends the whole new file with a 200 instead
            // of a range.
            byte[] changed = first.Reverse().ToArray();
            Served.Put(url, changed);
            using (DownloadResponse again = transport.Open(spec, 400, etag, new DownloadControl()))
            {
                Assert.Equal(200, again.StatusCode);
                Assert.NotEqual(etag, again.ETag);
                Assert.Equal(changed, Read(again));
            }
        }
    }
}
