/*
 * U3-U5: the program update as the host runs it (ProgramUpdateOperations), from the check against
 * the stand-in server to a started helper, with a test key passed through its constructor.
 */
using System;
using System.IO;
using System.Linq;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Update;
using Bribetro.UI2Prototype;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Runs the whole program update as ProgramUpdateOperations drives it against URLs registered
    /// with Served: check, download, prepare, confirm. Each step starts work in the background, so
    /// the test polls Snapshot with Wait.Until until the phase changes. Prepare and Confirm are
    /// tied to a session id and a confirmation token. The test checks that a wrong session, a wrong
    /// token and an expired token are each refused and drop the phase back to Ready. A valid
    /// confirm must start the helper and leave an Issued ticket that names the downloaded sha.
    /// </summary>
    [Collection("stand-in server")]
    public class ProgramUpdateTests
    {
        [Fact]
        public void CheckDownloadPrepareAndConfirmStartTheHelperAndRefuseStaleOrExpiredTokens()
        {
            using (var dir = new TempDir())
            {
                // 70000 bytes of a repeating pattern (i*13 truncated to a byte) make a download
                // whose sha256 is computed rather than fixed.
                byte[] exe = Enumerable.Range(0, 70000).Select(i => (byte)(i * 13)).ToArray();
                string sha = Files.Sha256(exe), name = "BRIBETRO_LOST_ARK_Manager_v6.7.0.exe";
                // Serves the exe at exactly the URL the manifest below names, so the download can
                // be checked against the sha and size.
                Served.Put("https://download.updates.example/lostark-manager/manager/v1/" + sha + "/" + name, exe);
                string now = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                // Issue time and ordinal come from the real clock. The ordinal is the day as
                // yyyyMMdd times 100 plus 1, so its day part always agrees with issuedAtUtc and
                // the verifier accepts it.
                long ordinal = long.Parse(DateTimeOffset.UtcNow.ToString("yyyyMMdd")) * 100 + 1;
                Served.Put(ManagerUpdateTrustAnchorV1.StableManifestUrl, TestKeys.Envelope(1, ManagerUpdateTrustAnchorV1.KeyId,
                    "{\"schemaVersion\":1,\"ordinal\":" + ordinal + ",\"issuedAtUtc\":\"" + now + "\",\"product\":\"BRIBETRO-LostArkManager\",\"version\":\"6.7.0\","
                    + "\"executable\":{\"fileName\":\"" + name + "\",\"bytes\":" + exe.Length + ",\"sha256\":\"" + sha
                    + "\",\"url\":\"https://download.updates.example/lostark-manager/manager/v1/" + sha + "/" + name + "\"}}"));
                // The host reports itself as 6.6.0 running from app/, so 6.7.0 counts as newer and
                // the app exe is the update target.
                var host = new ScriptedHost { Path = dir.Write("app/BRIBETRO LOST ARK Manager.exe", new byte[] { 1, 2, 3 }), Version = "6.6.0" };
                bool exitRequested = false;
                using (var updates = new ProgramUpdateOperations(dir.Combine("shared"), host, new HttpManagerManifestV1Transport(), TestKeys.Manager(), () => new HttpDownloadTransport()))
                {
                    updates.ExitRequested += () => exitRequested = true;
                    updates.Check();
                    Wait.Until(() => !updates.Snapshot().active, "check");
                    Assert.True(updates.Snapshot().phase == "Available", updates.Snapshot().message);
                    Assert.Equal("6.7.0", updates.Snapshot().targetVersion);

                    // Download takes the operation id from the Available snapshot, tying it to
                    // that check.
                    updates.Download(updates.Snapshot().operationId);
                    Wait.Until(() => updates.Snapshot().phase == "Ready" || updates.Snapshot().phase == "Failed", "download");
                    Assert.Equal("Ready", updates.Snapshot().phase);

                    string id = updates.Snapshot().operationId;
                    updates.Prepare(id, "session-1");
                    Wait.Until(() => updates.Snapshot().phase == "AwaitingConfirmation", "prepare");
                    string token = updates.Snapshot().confirmationToken;
                    // A correct token from another session is refused as stale, and so is an
                    // unknown token from the right session.
                    Assert.Equal("STALE_UPDATE_CONFIRMATION", Assert.Throws<InvalidOperationException>(() => updates.Confirm(token, "session-2")).Message);
                    Assert.Equal("STALE_UPDATE_CONFIRMATION", Assert.Throws<InvalidOperationException>(() => updates.Confirm("other", "session-1")).Message);
                    // Moving the host clock three minutes ahead expires the token. The expected
                    // effect is the EXPIRED error and a return to Ready, which is why Prepare must
                    // run again.
                    host.Now = host.Now.AddMinutes(3);
                    Assert.Equal("EXPIRED_UPDATE_CONFIRMATION", Assert.Throws<InvalidOperationException>(() => updates.Confirm(token, "session-1")).Message);
                    Assert.Equal("Ready", updates.Snapshot().phase);

                    updates.Prepare(id, "session-1");
                    Wait.Until(() => updates.Snapshot().phase == "AwaitingConfirmation", "prepare again");
                    updates.Confirm(updates.Snapshot().confirmationToken, "session-1");
                    // Waiting for ExitRequested shows the host was asked to exit so the helper can
                    // replace the running exe.
                    Wait.Until(() => exitRequested || updates.Snapshot().phase == "Failed", "apply");
                    Assert.Equal("Restarting", updates.Snapshot().phase);
                    string started = host.Started.Single();
                    // ScriptedHost records each start as "path|arguments". The helper is the
                    // downloaded exe started with --apply-update.
                    Assert.EndsWith(name + "|--apply-update", started);
                    string reason;
                    // The ticket sits under shared/runtime-data/program/update. It is still Issued
                    // because the helper has not run yet.
                    SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(new SelfUpdatePaths(dir.Combine("shared", "runtime-data", "program", "update")), out reason);
                    Assert.Equal(SelfUpdateTicketState.Issued, ticket.State);
                    Assert.Equal(sha, ticket.PendingSha256);
                }
            }
        }
    }
}
