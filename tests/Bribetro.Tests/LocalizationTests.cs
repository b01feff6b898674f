/*
 * U6-U9: the font update check, the download engine against the stand-in server, and the font
 * install and restore into a stand-in game folder, through the classes as the host joins them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Catalog;
using Bribetro.UI2Prototype;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Tests the font path from signed manifest to installed file. It checks the download service's
    /// manifest check; FontUpdateService's signature, rollback, content and clock rules; and
    /// DownloadPlanRunner fetching URLs registered with Served. It also checks
    /// FontInstallTransaction and RealInstallService installing and restoring font.lpk in a
    /// temporary game folder. Catalog reads the embedded pinned catalog, Manifest builds a signed
    /// envelope, and Cached writes a font where an install expects to find it, so the install tests
    /// need no download. The collection attribute keeps xUnit from running these tests in parallel
    /// with others in the same named collection.
    /// </summary>
    [Collection("stand-in server")]
    public class LocalizationTests
    {
        /// <summary>
        /// A fixed clock handed to FontUpdateService, so manifest issue times are judged against
        /// this instant and not the machine's time.
        /// </summary>
        internal static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Reads the catalog embedded in this test assembly and passes its bytes through the
        /// pinned-embedded validation before any test uses it.
        /// </summary>
        internal static InstallCatalogV3 Catalog()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(CatalogV3Loader.ResourceName))
            using (var bytes = new MemoryStream()) { stream.CopyTo(bytes); return CatalogV3Loader.ValidatePinnedEmbedded(bytes.ToArray()); }
        }

        /// <summary>
        /// Builds one current-component entry from the font bytes: their length, their SHA-256, and
        /// the URL FontUpdateIdentityPolicy derives from that hash. Any bytes therefore yield a
        /// self-consistent entry.
        /// </summary>
        private static string Component(byte[] font)
        {
            string sha = Files.Sha256(font);
            return "{\"version\":\"2026.12.18-r1\",\"bytes\":" + font.Length + ",\"sha256\":\"" + sha + "\",\"url\":\"" + FontUpdateIdentityPolicy.DownloadUrl(sha) + "\"}";
        }

        /// <summary>
        /// Builds a schema-2 manifest with zh-CN and zh-TW entries and a history of both hashes,
        /// wrapped by TestKeys.Envelope under the pinned key id. The tests lower the ordinal to
        /// test rollback and move issuedAtUtc past the fixed clock to test future times.
        /// </summary>
        internal static byte[] Manifest(long ordinal, string issuedAtUtc, byte[] simplified, byte[] traditional)
        {
            return TestKeys.Envelope(2, FontUpdateTrustAnchorV1.KeyId, "{\"schemaVersion\":2,\"ordinal\":" + ordinal + ",\"issuedAtUtc\":\"" + issuedAtUtc
                + "\",\"current\":{\"zh-CN\":" + Component(simplified) + ",\"zh-TW\":" + Component(traditional) + "},\"history\":[\""
                + Files.Sha256(simplified) + "\",\"" + Files.Sha256(traditional) + "\"]}");
        }

        /// <summary>
        /// Returns whatever Body holds at each Fetch, so a test can swap the manifest between
        /// checks on the same service.
        /// </summary>
        private sealed class InMemoryManifest : IFontUpdateManifestTransport
        {
            internal byte[] Body;
            public FontUpdateManifestResponse Fetch(CancellationToken token) { return new FontUpdateManifestResponse(Body); }
        }

        [Fact]
        public void TheHostsCheckRejectsAManifestNotSignedByThePinnedKey()
        {
            using (var dir = new TempDir())
            {
                // Puts the manifest at the stable URL on the test server. The service below uses
                // the HTTP transports and is given no key, and its check must end Failed with no
                // offers.
                Served.Put(FontUpdateTrustAnchorV1.StableManifestUrl, Manifest(2026121801, "2026-12-18T09:00:00Z", new byte[] { 1 }, new byte[] { 2 }));
                using (var service = new LocalizationDownloadService(dir.Combine("shared"), dir.Combine("local"), new HttpFontUpdateManifestTransport(), () => new HttpDownloadTransport()))
                {
                    service.Check();
                    // Check runs in the background, so the test polls until checkStatus leaves
                    // Checking.
                    Wait.Until(() => service.Snapshot().checkStatus != "Checking", "font check");
                    LocalizationSnapshot state = service.Snapshot();
                    Assert.Equal("Failed", state.checkStatus);
                    Assert.Contains("清单签名、身份或防回退验证失败", state.checkMessage);
                    Assert.Empty(state.offers);
                }
            }
        }

        [Fact]
        public void FontUpdateServiceAcceptsATrustedManifestAndRefusesRollbackChangeAndFutureTime()
        {
            using (var dir = new TempDir())
            {
                // The service gets TestKeys.Font() as its key and a file store in the temporary
                // folder. The first manifest is accepted, and its ordinal is stored as the highest
                // seen.
                var served = new InMemoryManifest { Body = Manifest(2026121802, "2026-12-18T09:00:00Z", new byte[] { 1 }, new byte[] { 2 }) };
                var store = FileFontUpdateStateStore.CreateForTest(dir.Path);
                var service = new FontUpdateService(FontUpdateBaseline.FromPinnedEmbeddedCatalog(Catalog()), served, TestKeys.Font(), store, () => Now);

                // .Result blocks on the async check. Later checks reuse the same service and
                // store.
                FontUpdateCheckResult verified = service.CheckAsync(CancellationToken.None).Result;
                Assert.True(verified.HasVerifiedRemote);
                // font-zh-tw must select the entry whose hash is that of {2}, which Manifest
                // places under zh-TW.
                Assert.Equal(Files.Sha256(new byte[] { 2 }), verified.SelectForDownload("font-zh-tw").Sha256);
                Assert.Equal(2026121802, store.Load().HighestSeenOrdinal);

                // An ordinal one below the stored highest is refused.
                served.Body = Manifest(2026121801, "2026-12-18T09:00:00Z", new byte[] { 1 }, new byte[] { 2 });
                Assert.Equal(FontUpdateFallbackReason.ManifestRejected, service.CheckAsync(CancellationToken.None).Result.FallbackReason);
                // The stored ordinal with a different zh-CN font ({3}) is refused too, so an
                // ordinal cannot be reissued with other content.
                served.Body = Manifest(2026121802, "2026-12-18T09:00:00Z", new byte[] { 3 }, new byte[] { 2 });
                Assert.Equal(FontUpdateFallbackReason.ManifestRejected, service.CheckAsync(CancellationToken.None).Result.FallbackReason);
                // A higher ordinal issued 11 minutes after the fixed clock is refused. The result
                // has no verified remote, and SelectForDownload throws InvalidOperationException.
                served.Body = Manifest(2026121803, "2026-12-18T10:11:00Z", new byte[] { 1 }, new byte[] { 2 });
                FontUpdateCheckResult future = service.CheckAsync(CancellationToken.None).Result;
                Assert.False(future.HasVerifiedRemote);
                Assert.Equal(FontUpdateFallbackReason.ManifestRejected, future.FallbackReason);
                Assert.Throws<InvalidOperationException>(() => future.SelectForDownload("font-zh-cn"));
            }
        }

        /// <summary>
        /// Subscribes before Start so an early Finished is not missed, then polls until the handler
        /// has stored the result. onProgress also receives the runner, so it can Pause or Cancel
        /// from inside a progress report.
        /// </summary>
        private static DownloadPlanResult Run(DownloadPlanRunner runner, DownloadSpec spec, Action<DownloadPlanRunner, DownloadProgressSnapshot> onProgress = null)
        {
            DownloadPlanResult finished = null;
            runner.Finished += result => finished = result;
            if (onProgress != null) runner.Progress += progress => onProgress(runner, progress);
            runner.Start(new[] { spec });
            Wait.Until(() => finished != null, "download");
            return finished;
        }

        /// <summary>
        /// Serves content at the URL derived from sha, which need not be the real hash of content.
        /// ExpectedBytes is always content's length, so a wrong sha leaves the size check passing
        /// and only the hash check failing.
        /// </summary>
        private static DownloadSpec Spec(byte[] content, string sha)
        {
            string url = FontUpdateIdentityPolicy.DownloadUrl(sha);
            Served.Put(url, content);
            return new DownloadSpec { ComponentId = "font-zh-cn", Label = "简体中文汉化 2026.12.18-r1", Url = url, FileName = "font.lpk", ExpectedBytes = content.Length, ExpectedSha256 = sha };
        }

        [Fact]
        public void DownloadCompletesWithItsHashAndRefusesACorruptedObject()
        {
            using (var dir = new TempDir())
            {
                var cache = new CachePathPolicy(dir.Path);
                // 300000 bytes of i*7 truncated to a byte; for example, i=40 gives 280, which
                // becomes 24.
                byte[] content = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
                DownloadSpec spec = Spec(content, Files.Sha256(content));
                using (var runner = new DownloadPlanRunner(cache, new HttpDownloadTransport()))
                {
                    DownloadPlanResult done = Run(runner, spec);
                    Assert.Equal(DownloadRunState.Completed, done.State);
                    // The object must sit at the FinalPath that cache.Prepare computes for the
                    // same spec, and must hold exactly the served bytes.
                    Assert.Equal(cache.Prepare(spec).FinalPath, done.Objects[0].FinalPath);
                    Assert.Equal(content, File.ReadAllBytes(done.Objects[0].FinalPath));
                }

                // Serves the same bytes under the URL for the hash of {9}, so only the hash check
                // can fail. After the failure, neither the final file nor the partial file may
                // remain.
                string claimed = Files.Sha256(new byte[] { 9 });
                DownloadSpec corrupted = Spec(content, claimed);
                corrupted.ExpectedBytes = content.Length;
                using (var runner = new DownloadPlanRunner(cache, new HttpDownloadTransport()))
                {
                    DownloadPlanResult refused = Run(runner, corrupted);
                    Assert.Equal(DownloadRunState.Failed, refused.State);
                    Assert.False(File.Exists(cache.Prepare(corrupted).FinalPath));
                    Assert.False(File.Exists(cache.Prepare(corrupted).PartialPath));
                }
            }
        }

        [Fact]
        public void DownloadPausesResumesAndCancels()
        {
            using (var dir = new TempDir())
            {
                var cache = new CachePathPolicy(dir.Path);
                // 40 MiB where each byte is i>>9 truncated, so each value repeats for 512 bytes in
                // a row.
                byte[] content = Enumerable.Range(0, 40 * 1024 * 1024).Select(i => (byte)(i >> 9)).ToArray();
                DownloadSpec spec = Spec(content, Files.Sha256(content));
                using (var runner = new DownloadPlanRunner(cache, new HttpDownloadTransport()))
                {
                    var paused = new ManualResetEventSlim();
                    DownloadPlanResult finished = null;
                    runner.Finished += result => finished = result;
                    runner.Progress += p =>
                    {
                        // Pauses on the first Downloading report with bytes done. Until a Paused
                        // report sets the event, later reports can call Pause again.
                        if (p.State == DownloadRunState.Downloading && p.CompletedBytes > 0 && !paused.IsSet) runner.Pause();
                        if (p.State == DownloadRunState.Paused) paused.Set();
                    };
                    runner.Start(new[] { spec });
                    Assert.True(paused.Wait(TimeSpan.FromSeconds(60)));
                    // The partial file must hold at least 1 byte and less than the whole, and
                    // Finished must not have fired while paused.
                    long kept = new FileInfo(cache.Prepare(spec).PartialPath).Length;
                    Assert.InRange(kept, 1, content.Length - 1);
                    Assert.Null(finished);
                    runner.Resume();
                    Wait.Until(() => finished != null, "resumed download");
                    Assert.Equal(DownloadRunState.Completed, finished.State);
                    // Hashes the final file from disk with a second helper, which cross-checks it
                    // against Files.Sha256 of the source bytes.
                    Assert.Equal(Files.Sha256(content), SelfUpdateSha(finished.Objects[0].FinalPath));
                }

                // Reversed bytes give a different hash, so a different URL and cache path.
                // Cancelling on the first report with bytes done must leave neither a partial nor
                // a final file.
                byte[] other = content.Reverse().ToArray();
                DownloadSpec second = Spec(other, Files.Sha256(other));
                using (var runner = new DownloadPlanRunner(cache, new HttpDownloadTransport()))
                {
                    DownloadPlanResult cancelled = Run(runner, second, (r, p) => { if (p.State == DownloadRunState.Downloading && p.CompletedBytes > 0) r.Cancel(); });
                    Assert.Equal(DownloadRunState.Cancelled, cancelled.State);
                    Assert.False(File.Exists(cache.Prepare(second).PartialPath));
                    Assert.False(File.Exists(cache.Prepare(second).FinalPath));
                }
            }
        }

        private static string SelfUpdateSha(string path) { return Bribetro.LostArkManager.Update.SelfUpdateAtomicFile.Sha256OfFile(path); }

        /// <summary>Puts a catalog font into the default cache, as a finished download would.</summary>
        private static FontInstallSpec Cached(InstallCatalogV3 catalog, string id, string root, byte[] content)
        {
            // The cache layout is CacheRoot/objects/<expected sha>/<cache file name>. The given
            // content is written there whether or not it matches that hash.
            FontInstallSpec spec = CatalogV3InstallAdapter.ToFontInstallSpec(catalog, catalog.Get(id), root);
            string file = Path.Combine(spec.CacheRoot, "objects", spec.ExpectedSha256, spec.CacheFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
            return spec;
        }

        [Fact]
        public void InstallBacksUpTheOriginalOnceAndRestoreBringsItBack()
        {
            using (var dir = new TempDir())
            {
                byte[] original = Encoding.ASCII.GetBytes("the game's own font.lpk");
                string root = GameFolder.Make(dir, original);
                InstallCatalogV3 catalog = Catalog();
                FontInstallTransaction transaction = CatalogV3InstallAdapter.CreateProductionTransaction(catalog, CatalogV3InstallAdapter.EmbeddedFontHistory(catalog));
                string target = Path.Combine(root, "EFGame", "font.lpk");

                // The first install over the game's own font.lpk must report Installed and leave
                // the simplified font in place.
                FontInstallResult simplified = transaction.Install(Cached(catalog, "font-zh-cn", root, GameFolder.SimplifiedFont));
                Assert.Equal(FontInstallOutcome.Installed, simplified.Outcome);
                Assert.Equal(GameFolder.SimplifiedFont, File.ReadAllBytes(target));
                // Installing over an already-installed font must keep the existing backup, so the
                // backup still holds the game's original and not the simplified font.
                FontInstallResult traditional = transaction.Install(Cached(catalog, "font-zh-tw", root, GameFolder.TraditionalFont));
                Assert.Equal(FontBackupAction.PreserveExistingOriginalBackup, traditional.BackupAction);

                // Resolves the same root read-only against the default backup root. After both
                // installs the journal must be stable and the backup must hold the original.
                var policy = new FontInstallPathPolicy(FontInstallPathPolicy.GetDefaultBackupRoot());
                FontInstallPaths paths = policy.ResolveClientReadOnly(root);
                Assert.True(new FontInstallJournalStore(policy).Read(paths).IsStable);
                Assert.Equal(original, File.ReadAllBytes(paths.BackupPayloadPath));

                // Restore brings back the original. A second restore reports AlreadyRestored
                // instead of failing.
                Assert.Equal(FontInstallOutcome.Restored, transaction.Restore(root).Outcome);
                Assert.Equal(original, File.ReadAllBytes(target));
                Assert.Equal(FontInstallOutcome.AlreadyRestored, transaction.Restore(root).Outcome);

                // A leftover temp file under EFGame makes the next install throw, and the restored
                // original is left untouched.
                File.WriteAllBytes(Path.Combine(root, "EFGame", ".bribetro-font-leftover.tmp"), new byte[] { 1 });
                Assert.ThrowsAny<Exception>(() => transaction.Install(Cached(catalog, "font-zh-cn", root, GameFolder.SimplifiedFont)));
                Assert.Equal(original, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void TheCatalogGuardRefusesAClientBuildItDoesNotPin()
        {
            using (var dir = new TempDir())
            {
                string root = GameFolder.Make(dir, new byte[] { 5 });
                // A one-byte LOSTARK.exe gives a client build the catalog does not pin. The
                // install must throw and leave font.lpk as it was.
                File.WriteAllBytes(Path.Combine(root, "Binaries", "Win64", "LOSTARK.exe"), new byte[] { 6 });
                InstallCatalogV3 catalog = Catalog();
                FontInstallTransaction transaction = CatalogV3InstallAdapter.CreateProductionTransaction(catalog, CatalogV3InstallAdapter.EmbeddedFontHistory(catalog));
                Assert.ThrowsAny<Exception>(() => transaction.Install(Cached(catalog, "font-zh-cn", root, GameFolder.SimplifiedFont)));
                Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(Path.Combine(root, "EFGame", "font.lpk")));
            }
        }

        [Fact]
        public void RestoreAsTheHostRunsItRefusesALiveFileThatChangedAfterPrepare()
        {
            using (var dir = new TempDir())
            {
                byte[] original = Encoding.ASCII.GetBytes("original font");
                string root = GameFolder.Make(dir, original);
                InstallCatalogV3 catalog = Catalog();
                // Installs the simplified font first, so a backup exists for the restore below.
                CatalogV3InstallAdapter.CreateProductionTransaction(catalog, CatalogV3InstallAdapter.EmbeddedFontHistory(catalog))
                    .Install(Cached(catalog, "font-zh-cn", root, GameFolder.SimplifiedFont));
                string target = Path.Combine(root, "EFGame", "font.lpk");
                // Both services share the same shared folder. The client selection supplies this
                // game root.
                using (var downloads = new LocalizationDownloadService(dir.Combine("shared"), dir.Combine("local"), new InMemoryManifest(), () => new HttpDownloadTransport()))
                using (var installs = new RealInstallService(dir.Combine("shared"), downloads, () => new InstallClientSelection(root, 1)))
                {
                    // Prepare runs in the background and must stop at AwaitingConfirmation with a
                    // confirmation token bound to session-1.
                    installs.Prepare("restore", "", "session-1");
                    Wait.Until(() => !installs.Snapshot().active, "restore prepare");
                    Assert.Equal("AwaitingConfirmation", installs.Snapshot().phase);
                    // Overwrites the live font.lpk between Prepare and Confirm. Confirming must
                    // then fail and leave that file in place rather than restore over it.
                    File.WriteAllBytes(target, GameFolder.TraditionalFont);
                    installs.Confirm(installs.Snapshot().confirmationToken, "session-1");
                    Wait.Until(() => !installs.Snapshot().active, "restore confirm");
                    Assert.Equal("Failed", installs.Snapshot().phase);
                    Assert.Equal(GameFolder.TraditionalFont, File.ReadAllBytes(target));

                    // A fresh Prepare and Confirm after the change must succeed and bring back the
                    // original bytes.
                    installs.Prepare("restore", "", "session-1");
                    Wait.Until(() => !installs.Snapshot().active, "restore prepare again");
                    installs.Confirm(installs.Snapshot().confirmationToken, "session-1");
                    Wait.Until(() => !installs.Snapshot().active, "restore");
                    Assert.Equal("Restored", installs.Snapshot().phase);
                    Assert.Equal(original, File.ReadAllBytes(target));
                }
            }
        }
    }
}
