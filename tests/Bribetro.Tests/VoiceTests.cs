/*
 * U10-U13 and the voice part of H4: the signed voice check, the download, the install and the
 * restore into a stand-in game folder through the host's own services, an interrupted write that
 * converges, and the read-only voice status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;
using Bribetro.UI2Prototype;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Runs the voice pipeline against a temporary game folder and the test server. Manifest
    /// publishes each file at an address built from its hash and signs a version-2 manifest with
    /// the test key. Host wires a VoicePreparationService, which checks and downloads, to
    /// VoiceSampleOperations, which installs and restores, and both use the same shared folder and
    /// client selection. Each step is started and then polled through snapshots until it stops
    /// being active. The transaction and read-only status tests call the recovery store, the
    /// journal and the state reader directly, without a Host.
    /// </summary>
    [Collection("stand-in server")]
    public class VoiceTests
    {
        /// <summary>
        /// The real local application data folder, passed unchanged to every
        /// VoicePreparationService.
        /// </summary>
        private static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Counts the manifests built during the run so each gets its own ordinal.
        /// </summary>
        private static int ordinalCounter;

        private static VoiceManifestRsaPublicKey Key()
        {
            return new VoiceManifestRsaPublicKey(VoiceManifestTrustAnchorV2.KeyId, TestKeys.Public.Modulus, TestKeys.Public.Exponent);
        }

        /// <summary>A signed voice manifest for the files, each served by the stand-in server at its content address.</summary>
        private static byte[] Manifest(IDictionary<string, byte[]> files)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The date times 100 plus the counter modulo 100: on 2026-12-18 the third manifest
            // gets 2026121803.
            long ordinal = long.Parse(now.ToString("yyyyMMdd")) * 100 + Interlocked.Increment(ref ordinalCounter) % 100;
            var entries = new List<string>();
            foreach (var file in files)
            {
                // The address ends in the file's last path segment, so Dialogue\npc_01.wem is
                // served at .../voice/v2/<sha>/npc_01.wem.
                string sha = Files.Sha256(file.Value), url = "https://download.voice-archive.example/lostark-manager/voice/v2/" + sha + "/" + file.Key.Split('\\').Last();
                Served.Put(url, file.Value);
                // Backslashes are doubled so the path stays a valid JSON string.
                entries.Add("{\"path\":\"" + file.Key.Replace("\\", "\\\\") + "\",\"bytes\":" + file.Value.Length + ",\"sha256\":\"" + sha + "\",\"url\":\"" + url + "\"}");
            }
            // The root names the Russian voice folder relative to the game folder, and no retired
            // files are listed.
            return TestKeys.Envelope(2, VoiceManifestTrustAnchorV2.KeyId, "{\"schemaVersion\":2,\"ordinal\":" + ordinal + ",\"issuedAtUtc\":\""
                + now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\",\"version\":\"ko-2.9.1\",\"root\":\"EFGame\\\\ReleasePC\\\\WwiseAudioPackage\\\\Russian\","
                + "\"files\":[" + string.Join(",", entries) + "],\"retiredFiles\":[]}");
        }

        /// <summary>
        /// The voice folder that GameFolder.Make creates under the game root.
        /// </summary>
        private static string Russian(string root) { return Path.Combine(root, "EFGame", "ReleasePC", "WwiseAudioPackage", "Russian"); }

        private sealed class Host : IDisposable
        {
            internal readonly TempDir Dir = new TempDir();
            internal readonly string Root;
            internal readonly VoicePreparationService Voice;
            internal readonly VoiceSampleOperations Installs;
            internal Host(VoiceManifestRsaPublicKey key)
            {
                Root = GameFolder.Make(Dir, new byte[] { 1 });
                // Seeds an original file for the install to replace and back up, and for the
                // restore to bring back.
                File.WriteAllBytes(Path.Combine(Russian(Root), "original.bnk"), Encoding.ASCII.GetBytes("russian original"));
                // The client selection always names this game root.
                Func<InstallClientSelection> selected = () => new InstallClientSelection(Root, 1);
                // With no key, the service is built without a transport or key, and the check test
                // expects it to reject the test-signed manifest with a signature failure.
                Voice = key == null ? new VoicePreparationService(Dir.Combine("shared"), LocalData, selected)
                    : new VoicePreparationService(Dir.Combine("shared"), LocalData, selected, new HttpVoiceManifestV2Transport(), () => new HttpDownloadTransport(), key, null);
                Installs = VoiceSampleOperations.ForReal(Dir.Combine("shared"), Voice, selected);
            }
            internal VoicePreparationSnapshot Check()
            {
                Voice.Check();
                // Check only starts the work, so the snapshot is polled until its status leaves
                // "Checking".
                Wait.Until(() => Voice.Snapshot().checkStatus != "Checking", "voice check");
                return Voice.Snapshot();
            }
            internal string Download()
            {
                // The current check generation is passed to Start, and the returned id is used
                // later as the install source.
                string id = Voice.Start(Voice.Snapshot().checkGeneration);
                Wait.Until(() => !Voice.Snapshot().active, "voice download");
                Assert.True(Voice.Snapshot().phase == "Ready", Voice.Snapshot().message);
                return id;
            }
            /// <summary>
            /// Returns early when prepare does not reach AwaitingConfirmation. beforeConfirm runs
            /// between prepare and confirm, so a test can change files in that window. Prepare and
            /// confirm use the same session id.
            /// </summary>
            internal VoiceSampleSnapshot Run(string kind, string source, Action beforeConfirm = null)
            {
                Installs.Prepare(kind, source, "session-1");
                Wait.Until(() => !Installs.Snapshot().active, "voice prepare");
                VoiceSampleSnapshot prepared = Installs.Snapshot();
                if (prepared.phase != "AwaitingConfirmation") return prepared;
                if (beforeConfirm != null) beforeConfirm();
                Installs.Confirm(prepared.confirmationToken, "session-1");
                Wait.Until(() => !Installs.Snapshot().active, "voice " + kind);
                return Installs.Snapshot();
            }
            /// <summary>
            /// The services are disposed before the folder is deleted.
            /// </summary>
            public void Dispose() { Installs.Dispose(); Voice.Dispose(); Dir.Dispose(); }
        }

        private static Dictionary<string, byte[]> Content()
        {
            // One file replaces the seeded original and one is new in a subfolder, so install
            // covers both a backup and a fresh file.
            return new Dictionary<string, byte[]>
            {
                { "original.bnk", Encoding.ASCII.GetBytes("korean replacement of the original") },
                { "Dialogue\\npc_01.wem", Enumerable.Range(0, 5000).Select(i => (byte)(i * 3)).ToArray() }
            };
        }

        [Fact]
        public void CheckVerifiesATrustedManifestServedByTheStandInAndThePinnedKeyRejectsIt()
        {
            Served.Put(VoiceManifestTrustAnchorV2.StableManifestUrl, Manifest(Content()));
            using (var trusted = new Host(Key()))
            {
                VoicePreparationSnapshot state = trusted.Check();
                // The check message and diagnostic are passed as the failure text.
                Assert.True(state.checkStatus == "Verified", state.checkMessage + state.diagnostic);
                Assert.True(state.canDownload);
                // Two planned files, one for each entry in Content.
                Assert.Equal(2, state.planFiles);
            }
            using (var pinned = new Host(null))
            {
                VoicePreparationSnapshot state = pinned.Check();
                Assert.Equal("Rejected", state.checkStatus);
                Assert.Contains("签名验证失败", state.diagnostic);
            }
        }

        [Fact]
        public void DownloadFillsTheCacheWithThePlannedFilesAndPausesResumesAndCancels()
        {
            var content = Content();
            // A 30 MiB file keeps the download running long enough to be paused part-way; shifting
            // by 7 gives runs of 128 equal bytes.
            content["Music\\theme.wem"] = Enumerable.Range(0, 30 * 1024 * 1024).Select(i => (byte)(i >> 7)).ToArray();
            Served.Put(VoiceManifestTrustAnchorV2.StableManifestUrl, Manifest(content));
            using (var host = new Host(Key()))
            {
                host.Check();
                string id = host.Voice.Start(host.Voice.Snapshot().checkGeneration);
                // Pausing is attempted only once it is offered and some bytes are done.
                Wait.Until(() => host.Voice.Snapshot().canPause && host.Voice.Snapshot().completedBytes > 0, "voice download running");
                host.Voice.Pause(id);
                Wait.Until(() => host.Voice.Snapshot().phase == "Paused", "voice pause");
                host.Voice.Resume(id);
                Wait.Until(() => !host.Voice.Snapshot().active, "voice resume");
                Assert.True(host.Voice.Snapshot().phase == "Ready", host.Voice.Snapshot().message);
                string cache = host.Voice.Snapshot().cacheRoot;
                foreach (byte[] file in content.Values)
                {
                    string sha = Files.Sha256(file);
                    // Each planned file must sit alone under objects/<sha> in the cache, with the
                    // hash it was planned with.
                    Assert.Equal(sha, Files.Sha256(File.ReadAllBytes(Directory.GetFiles(Path.Combine(cache, "objects", sha)).Single())));
                }

            }
            // A new manifest with a further 30 MiB file gives a new host something still in
            // progress to cancel.
            content["Music\\other.wem"] = Enumerable.Range(0, 30 * 1024 * 1024).Select(i => (byte)(i >> 5)).ToArray();
            Served.Put(VoiceManifestTrustAnchorV2.StableManifestUrl, Manifest(content));
            using (var host = new Host(Key()))
            {
                host.Check();
                string id = host.Voice.Start(host.Voice.Snapshot().checkGeneration);
                Wait.Until(() => host.Voice.Snapshot().canCancel && host.Voice.Snapshot().completedBytes > 0, "voice download running");
                host.Voice.Cancel(id);
                Wait.Until(() => !host.Voice.Snapshot().active, "voice cancel");
                Assert.Equal("Cancelled", host.Voice.Snapshot().phase);
                // After a cancel, no *.partial file may remain anywhere under the cache root.
                Assert.Empty(Directory.GetFiles(host.Voice.Snapshot().cacheRoot, "*.partial", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void InstallBacksUpOriginalsAndRestoreBringsThemBackByteForByte()
        {
            var content = Content();
            Served.Put(VoiceManifestTrustAnchorV2.StableManifestUrl, Manifest(content));
            using (var host = new Host(Key()))
            {
                host.Check();
                VoiceSampleSnapshot installed = host.Run("install", host.Download());
                Assert.True(installed.phase == "Complete", installed.message);
                Assert.Equal("Installed", installed.outcome);
                foreach (var file in content)
                    Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(new[] { Russian(host.Root) }.Concat(file.Key.Split('\\')).ToArray())));
                // The store and journal are opened with false and are only read here.
                var paths = VoiceRecoveryPaths.ForClient(host.Root);
                var store = new VoiceRecoveryStore(paths, false);
                // One sidecar for each installed file.
                Assert.Equal(2, store.EnumerateSidecars().Count);
                // The backup of the replaced original must verify against its record.
                Assert.True(store.InspectBackup(store.ReadRecord("original.bnk").Record, true).Verified);
                string step;
                new VoiceRecoveryJournal(paths, false).Read(out step);
                // "none" means no write is in progress after the install.
                Assert.Equal("none", step);

                // Restore is given an empty source.
                VoiceSampleSnapshot restored = host.Run("restore", "");
                Assert.True(restored.phase == "Complete", restored.message);
                Assert.Equal("Restored", restored.outcome);
                Assert.Equal("russian original", File.ReadAllText(Path.Combine(Russian(host.Root), "original.bnk")));
                // A file that had no original is removed, not restored.
                Assert.False(File.Exists(Path.Combine(Russian(host.Root), "Dialogue", "npc_01.wem")));
            }
        }

        [Fact]
        public void InstallIsRefusedWhileTheGameRunsOrWhenAFileChangedAfterPrepare()
        {
            Served.Put(VoiceManifestTrustAnchorV2.StableManifestUrl, Manifest(Content()));
            using (var host = new Host(Key()))
            {
                host.Check();
                string id = host.Download();
                string game = host.Dir.Combine("LOSTARK");
                // Copying sleep to a file named LOSTARK and running it for 60 seconds gives a
                // running process under the game's name during the install.
                File.Copy("/bin/sleep", game);
                using (Process running = Process.Start(new ProcessStartInfo(game, "60") { UseShellExecute = false }))
                {
                    try
                    {
                        VoiceSampleSnapshot refused = host.Run("install", id);
                        Assert.Equal("Failed", refused.phase);
                        Assert.Contains("游戏或启动器仍在运行", refused.message);
                        // The refused install must leave the original untouched.
                        Assert.Equal("russian original", File.ReadAllText(Path.Combine(Russian(host.Root), "original.bnk")));
                    }
                    finally { running.Kill(); running.WaitForExit(); }
                }

                string original = Path.Combine(Russian(host.Root), "original.bnk");
                // The player changes the original after prepare; the confirm must fail as stale
                // and keep the player's change.
                VoiceSampleSnapshot stale = host.Run("install", id, () => File.WriteAllText(original, "changed by the player"));
                Assert.True(stale.phase == "Failed", stale.message);
                Assert.Contains("STALE_VOICE_STATE", stale.diagnostic + stale.message);
                Assert.Equal("changed by the player", File.ReadAllText(original));
            }
        }

        [Fact]
        public void AWriteInterruptedAfterTheLiveSwapConvergesOnTheNextRun()
        {
            using (var dir = new TempDir())
            {
                string root = GameFolder.Make(dir, new byte[] { 1 });
                File.WriteAllText(Path.Combine(Russian(root), "a.bnk"), "before");
                byte[] target = Encoding.ASCII.GetBytes("after");
                string source = dir.Write("cache/a.bnk", target);
                // The recovery state goes in its own state folder for this game root.
                var paths = VoiceRecoveryPaths.ForExactStateRoot(dir.Combine("state"), root);
                var spec = new VoiceFileWriteSpec { RelativePath = "a.bnk", TargetBytes = target.Length, TargetSha256 = Files.Sha256(target), SourcePath = source };
                // The hook throws right after the live file is swapped, which stops the write as
                // if the process had ended there.
                var hooks = new VoiceFileTransactionHooks { AfterLiveCommitted = () => { throw new VoiceSimulatedTerminationException("terminated after the live swap"); } };
                Assert.Throws<VoiceSimulatedTerminationException>(() =>
                    new VoiceFileTransaction(new VoiceRecoveryStore(paths, true), new VoiceRecoveryJournal(paths, true), hooks).Write(spec, DateTime.UtcNow));
                string step;
                new VoiceRecoveryJournal(paths, false).Read(out step);
                // The journal still holds a step, so the interrupted write is on record.
                Assert.NotEqual("none", step);

                // A new transaction with no hooks finishes the recorded write: the journal returns
                // to "none", the record becomes Managed and the live file holds the target bytes.
                new VoiceFileTransaction(new VoiceRecoveryStore(paths, true), new VoiceRecoveryJournal(paths, true), null).Converge(DateTime.UtcNow);
                new VoiceRecoveryJournal(paths, false).Read(out step);
                Assert.Equal("none", step);
                Assert.Equal(VoiceRecoveryPhase.Managed, new VoiceRecoveryStore(paths, false).ReadRecord("a.bnk").Record.Phase);
                Assert.Equal("after", File.ReadAllText(Path.Combine(Russian(root), "a.bnk")));
            }
        }

        [Fact]
        public void ReadOnlyVoiceStatusIsMatchedDifferentOrUnavailable()
        {
            using (var dir = new TempDir())
            {
                string root = GameFolder.Make(dir, new byte[] { 1 });
                var content = Content();
                foreach (var file in content)
                {
                    string live = Path.Combine(new[] { Russian(root) }.Concat(file.Key.Split('\\')).ToArray());
                    Directory.CreateDirectory(Path.GetDirectoryName(live));
                    File.WriteAllBytes(live, file.Value);
                }
                // The manifest is verified once and then handed to the readers through a delegate.
                VoiceManifestV2 manifest = SignedVoiceManifestV2Verifier.Verify(Manifest(content), Key(), DateTimeOffset.UtcNow, 0);
                var matched = new ReadOnlySnapshot { gamePath = root };
                new ReadOnlyStateReader(dir.Combine("local"), () => manifest).ReadVoice(matched);
                Assert.Equal("Matched", matched.voiceStatus);
                Assert.Equal("韩语", matched.voiceLanguage);

                // Changing one live file makes the status Different, with a count of one.
                File.WriteAllText(Path.Combine(Russian(root), "original.bnk"), "something else");
                var different = new ReadOnlySnapshot { gamePath = root };
                new ReadOnlyStateReader(dir.Combine("local"), () => manifest).ReadVoice(different);
                Assert.Equal("Different", different.voiceStatus);
                Assert.Equal(1, different.voiceDifferent);

                var unavailable = new ReadOnlySnapshot { gamePath = root };
                // With no manifest delegate the status is Unavailable.
                new ReadOnlyStateReader(dir.Combine("local")).ReadVoice(unavailable);
                Assert.Equal("Unavailable", unavailable.voiceStatus);
            }
        }
    }
}
