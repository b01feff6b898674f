/*
 * The host as the program runs it: the bridge rules through the built launcher and the WebView2
 * stand-in's line channel (handshake, ids, stale session, the close gate and token), the payload
 * the launcher carries (Payload.Prepare: extract, verify, tampered file, linked folder), and the
 * read-only scan of a stand-in game folder (H4).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Bribetro.UI2Distribution;
using Bribetro.UI2Prototype;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Runs the built launcher under mono and drives its bridge over a local TCP line channel: the
    /// hello and welcome handshake, the request-id and session rules, the close gate and its token,
    /// and a clean exit. It then calls Payload.Prepare in-process on the launcher assembly to check
    /// extraction, reuse, a changed file and a symbolic-link folder. Finally it runs
    /// ReadOnlyStateReader over temporary folders. Page owns one connection: Request sends a
    /// message and drops every line until the reply with the same id, so an event the test needs
    /// must arrive after that reply and be read with Next.
    /// </summary>
    public class HostTests
    {
        /// <summary>The page's side of the stand-in's line channel: one JSON object a line each way.</summary>
        private sealed class Page : IDisposable
        {
            private readonly TcpClient client;
            private readonly StreamReader reader;
            private readonly StreamWriter writer;
            private readonly JavaScriptSerializer json = new JavaScriptSerializer();
            /// <summary>
            /// Sent as sessionId by Request unless the caller passes one; it is null until set from
            /// uiWelcome.
            /// </summary>
            internal string Session;
            /// <summary>
            /// Retries every 100 ms because the launcher opens its listener some time after
            /// Process.Start; once more than 60 seconds have passed, the SocketException is
            /// rethrown.
            /// </summary>
            internal Page(int port)
            {
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    try { client = new TcpClient("127.0.0.1", port); break; }
                    catch (SocketException) { if (clock.Elapsed.TotalSeconds > 60) throw; System.Threading.Thread.Sleep(100); }
                }
                // A 30-second read timeout makes a missing message fail Next with an IOException
                // instead of blocking the test forever.
                client.ReceiveTimeout = 30000;
                reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
                // Both sides use UTF-8 without a byte-order mark, and "\n" line ends with
                // AutoFlush, so each Send goes out at once as exactly one JSON line.
                writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            }
            internal void Send(object message) { writer.WriteLine(json.Serialize(message)); }
            internal Dictionary<string, object> Request(string id, string type, object payload = null, string session = null)
            {
                // Protocol version 1. Choosing between two anonymous types leaves the payload
                // member out entirely when it is null, instead of sending it as null.
                Send(payload == null ? (object)new { v = 1, id, type, sessionId = session ?? Session } : new { v = 1, id, type, sessionId = session ?? Session, payload });
                // Matching on id discards any other line read in the meantime, whether it is a
                // reply or an event.
                return Next(m => Equals(m.ContainsKey("id") ? m["id"] : null, id));
            }
            /// <summary>
            /// Blocks until a line satisfies wanted and drops all others. A closed channel becomes
            /// EndOfStreamException, and a line that is not a JSON object makes the cast throw.
            /// </summary>
            internal Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> wanted)
            {
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null) throw new EndOfStreamException("the host closed the channel");
                    var message = (Dictionary<string, object>)json.DeserializeObject(line);
                    if (wanted(message)) return message;
                }
            }
            /// <summary>
            /// Replies to a request carry their code under error.code. The id-less error event read
            /// at INVALID_REQUEST_ID carries it under data.code instead.
            /// </summary>
            internal static string Code(Dictionary<string, object> reply) { return (string)((Dictionary<string, object>)reply["error"])["code"]; }
            public void Dispose() { client.Close(); }
        }

        /// <summary>
        /// Returns false, rather than throwing, for messages that have no type member.
        /// </summary>
        private static bool Is(Dictionary<string, object> message, string type) { return Equals(message.ContainsKey("type") ? message["type"] : null, type); }

        [Fact]
        public void BridgeHandshakeIdsSessionCloseGateAndToken()
        {
            using (var data = new TempDir())
            {
                // Picks a port from 20000 to 39999 (the upper bound is exclusive) and hands it to
                // the launcher through the environment, so the launcher and Page meet on it.
                int port = new Random().Next(20000, 40000);
                // Launcher.Exe is quoted so a path with spaces stays one argument to mono.
                // UseShellExecute must be false for EnvironmentVariables to apply.
                var info = new ProcessStartInfo("mono", "\"" + Launcher.Exe + "\"") { UseShellExecute = false };
                // Points XDG_DATA_HOME at the temporary folder, so anything the launcher writes
                // under its data home is deleted with it.
                info.EnvironmentVariables["XDG_DATA_HOME"] = data.Path;
                info.EnvironmentVariables["WEBVIEW2_STANDIN_PORT"] = port.ToString();
                using (Process launcher = Process.Start(info))
                using (var page = new Page(port))
                {
                    // The finally kills the launcher if an assertion failed first, so no process
                    // outlives the test.
                    try
                    {
                        // The hello carries no id or session. The uiBuild sent here is what
                        // getVersion echoes back below.
                        page.Send(new { v = 1, type = "uiHello", uiBuild = "b2-m0-integration" });
                        Dictionary<string, object> welcome = page.Next(m => Is(m, "uiWelcome"));
                        page.Session = (string)welcome["sessionId"];
                        Assert.Equal(true, welcome["distribution"]);
                        // uiReady reports the window metrics and must be answered ok. The
                        // hostReveal event is then read by type.
                        Assert.Equal(true, page.Request("b2-1", "uiReady", new { innerWidth = 1040, innerHeight = 746, devicePixelRatio = 1, reducedMotion = false })["ok"]);
                        page.Next(m => Is(m, "hostReveal"));

                        // Ids b2-2 to b2-4 are never sent. Once b2-5 has been used, the lower b2-3
                        // is refused as STALE_REQUEST_ID, even though it was never used.
                        Assert.Equal("b2-m0-integration", ((Dictionary<string, object>)page.Request("b2-5", "getVersion")["data"])["uiBuild"]);
                        Assert.Equal("STALE_REQUEST_ID", Page.Code(page.Request("b2-3", "getVersion")));
                        // Uses a fresh id with a wrong session to isolate the session check.
                        Assert.Equal("STALE_SESSION", Page.Code(page.Request("b2-6", "getVersion", null, "0123")));
                        // An id containing a space is answered by an error event rather than a
                        // reply, so it is read by type, not by id.
                        page.Send(new { v = 1, id = "b2 7", type = "getVersion", sessionId = page.Session });
                        Assert.Equal("INVALID_REQUEST_ID", (string)((Dictionary<string, object>)page.Next(m => Is(m, "error"))["data"])["code"]);
                        Assert.Equal("UNKNOWN_API", Page.Code(page.Request("b2-8", "formatDisk")));

                        // The reply to requestClose is discarded. The token comes in the later
                        // closeRequested event, which Request would have dropped had it arrived
                        // before the reply.
                        page.Request("b2-9", "requestClose");
                        string token = (string)((Dictionary<string, object>)page.Next(m => Is(m, "closeRequested"))["data"])["token"];
                        // While the close is pending, other calls get CLOSE_PENDING but replyClose
                        // still goes through. A wrong token gives STALE_CLOSE_REQUEST, and
                        // confirm=false cancels the close, so getVersion works again.
                        Assert.Equal("CLOSE_PENDING", Page.Code(page.Request("b2-10", "checkLocalization")));
                        Assert.Equal("STALE_CLOSE_REQUEST", Page.Code(page.Request("b2-11", "replyClose", new { token = "other", confirm = true })));
                        Assert.Equal(true, page.Request("b2-12", "replyClose", new { token, confirm = false })["ok"]);
                        Assert.Equal(true, page.Request("b2-13", "getVersion")["ok"]);

                        // A second requestClose issues a new token. Confirming it must make the
                        // launcher exit within 60 s with code 0.
                        page.Request("b2-14", "requestClose");
                        token = (string)((Dictionary<string, object>)page.Next(m => Is(m, "closeRequested"))["data"])["token"];
                        page.Request("b2-15", "replyClose", new { token, confirm = true });
                        Assert.True(launcher.WaitForExit(60000));
                        Assert.Equal(0, launcher.ExitCode);
                    }
                    finally { if (!launcher.HasExited) launcher.Kill(); }
                }
            }
        }

        [Fact]
        public void PayloadIsExtractedVerifiedAndRefusedWhenChangedOrLinked()
        {
            using (var data = new TempDir())
            {
                // Loads the built launcher as an assembly so Payload.Prepare runs in this process
                // on the payload it carries.
                Assembly launcher = Assembly.LoadFrom(Launcher.Exe);
                string root = data.Combine("ui2");
                string directory;
                using (Payload payload = Payload.Prepare(launcher, root))
                {
                    // Kept after the using, to compare with a second Prepare and to alter an
                    // extracted file later.
                    directory = payload.DirectoryPath;
                    Assert.True(File.Exists(Path.Combine(directory, "UI2Host.exe")));
                    Assert.True(File.Exists(Path.Combine(directory, "Web", "index.html")));
                    // DataRoot is expected to be the full path of root plus shared-v1, not a
                    // folder inside the extracted directory.
                    Assert.Equal(Path.Combine(Path.GetFullPath(root), "shared-v1"), payload.DataRoot);
                }
                // Mono keeps the pinned handles until they are collected (a FileStream made from a
                // handle does not own it there).
                GC.Collect(); GC.WaitForPendingFinalizers();
                // A second Prepare over the same root must reuse the same directory rather than
                // extract again.
                using (Payload again = Payload.Prepare(launcher, root)) Assert.Equal(directory, again.DirectoryPath);
                GC.Collect(); GC.WaitForPendingFinalizers();

                // Appending to an extracted file changes its content. The next Prepare must throw
                // InvalidDataException with the identity-mismatch message.
                File.AppendAllText(Path.Combine(directory, "Web", "index.html"), "<!-- changed -->");
                var changed = Assert.Throws<InvalidDataException>(() => Payload.Prepare(launcher, root));
                Assert.StartsWith("Payload identity mismatch", changed.Message);
                GC.Collect(); GC.WaitForPendingFinalizers();

                string linked = data.Combine("linked");
                Directory.CreateDirectory(data.Combine("elsewhere"));
                Directory.CreateDirectory(linked);
                // Makes packages a symbolic link to another folder using ln -s. WaitForExitCode
                // returns 0 when the link was created.
                Assert.Equal(0, Process.Start(new ProcessStartInfo("ln", "-s \"" + data.Combine("elsewhere") + "\" \"" + Path.Combine(linked, "packages") + "\"") { UseShellExecute = false }).WaitForExitCode());
                // Prepare over that root must refuse with kind Reparse, flag the entry as a
                // directory, and give FailureText containing the expected wording.
                var refused = Assert.Throws<PayloadPinException>(() => Payload.Prepare(launcher, linked));
                Assert.Equal(PayloadPinFailure.Reparse, refused.Kind);
                Assert.True(refused.IsDirectory);
                Assert.Contains("链接", Bribetro.UI2Distribution.Program.FailureText(refused, linked));
            }
        }

        [Fact]
        public void ReadOnlyScanFindsTheStandInGameFolderAndRecognizesItsFont()
        {
            using (var local = new TempDir())
            using (var games = new TempDir())
            {
                var published = new List<ReadOnlySnapshot>();
                // Without a GameCenter.ini under the local folder, the last published snapshot
                // must report NotFound. Only the last snapshot is checked each time.
                new ReadOnlyStateReader(local.Path).Read(null, 1, () => true, published.Add);
                Assert.Equal("NotFound", published[published.Count - 1].gameStatus);

                // Make writes the given bytes as EFGame/font.lpk under a new game root inside
                // games and returns that root.
                string root = GameFolder.Make(games, GameFolder.SimplifiedFont);
                // The ini's GamesInstallPath pointing at the games folder is what lets the reader
                // find that root when no game path is passed.
                local.Write("GameCenter/GameCenter.ini", Encoding.UTF8.GetBytes("[Main]\nGamesInstallPath=" + games.Path + "\n"));
                published.Clear();
                new ReadOnlyStateReader(local.Path).Read(null, 2, () => true, published.Add);
                ReadOnlySnapshot found = published[published.Count - 1];
                // reading false marks a finished scan. The font is recognized as simplified, and
                // voice is reported Unavailable.
                Assert.False(found.reading);
                Assert.Equal("Found", found.gameStatus);
                Assert.Equal(root, found.gamePath);
                Assert.Equal("Recognized", found.localizationStatus);
                Assert.Equal("simplified", found.installedLanguage);
                Assert.Equal("Unavailable", found.voiceStatus);

                // Replacing font.lpk with two bytes that match no known font gives Unknown. This
                // run passes the root directly as the first argument.
                File.WriteAllBytes(Path.Combine(root, "EFGame", "font.lpk"), new byte[] { 1, 2 });
                published.Clear();
                new ReadOnlyStateReader(local.Path).Read(root, 3, () => true, published.Add);
                Assert.Equal("Unknown", published[published.Count - 1].localizationStatus);
            }
        }
    }

    internal static class ProcessExtensions
    {
        /// <summary>
        /// Waits with no timeout, reads the exit code and disposes the Process in one call.
        /// </summary>
        internal static int WaitForExitCode(this Process process) { using (process) { process.WaitForExit(); return process.ExitCode; } }
    }
}
