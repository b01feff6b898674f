/*
 * The manager manifest check: the signed envelope verified against a key, and
 * ManagerUpdateService.Check with its network and cache sources, as the host's update flow uses it.
 */
using System;
using System.IO;
using System.Threading;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Tests for checking the manager manifest. Each manifest is built as JSON and wrapped by
    /// TestKeys.Envelope under the trust anchor's key id. ManagerUpdateService.Check is driven
    /// through a scripted transport and a store in a temp folder, with the clock fixed at Now. The
    /// verifier is also called directly to show which ordinals and issue times it throws on.
    /// </summary>
    public class ManagerManifestTests
    {
        /// <summary>
        /// Fixed clock for every check here. Issue times in the cases are measured against it, for
        /// example 09:00 is one hour before and 10:11 is eleven minutes ahead.
        /// </summary>
        internal static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Returns a signed envelope whose body has the given ordinal, issue time and version. The
        /// file name, size and sha256 are fixed.
        /// </summary>
        internal static byte[] Manifest(long ordinal, string issuedAtUtc, string version)
        {
            // The URL path repeats the sha256 and file name. This is the same download layout that
            // ProgramUpdateTests serves from.
            string sha = new string('C', 64), name = "BRIBETRO_LOST_ARK_Manager_v" + version + ".exe";
            return TestKeys.Envelope(1, ManagerUpdateTrustAnchorV1.KeyId,
                "{\"schemaVersion\":1,\"ordinal\":" + ordinal + ",\"issuedAtUtc\":\"" + issuedAtUtc
                + "\",\"product\":\"BRIBETRO-LostArkManager\",\"version\":\"" + version
                + "\",\"executable\":{\"fileName\":\"" + name + "\",\"bytes\":1024,\"sha256\":\"" + sha
                + "\",\"url\":\"https://download.updates.example/lostark-manager/manager/v1/" + sha + "/" + name + "\"}}");
        }

        /// <summary>
        /// Transport scripted per test. Fetch throws Failure when it is set and otherwise returns
        /// Body, so one instance can play online and then offline.
        /// </summary>
        private sealed class Served : IManagerManifestV1Transport
        {
            internal byte[] Body; internal Exception Failure;
            public byte[] Fetch(CancellationToken token) { if (Failure != null) throw Failure; return Body; }
        }

        [Fact]
        public void CheckUsesTheNetworkThenFallsBackToTheVerifiedCache()
        {
            using (var dir = new TempDir())
            {
                var served = new Served { Body = Manifest(2026121801, "2026-12-18T09:00:00Z", "6.7.0") };
                var store = new ManagerUpdateStore(dir.Path);
                var service = new ManagerUpdateService(served, TestKeys.Manager(), store, () => Now);

                // The running version 6.6.0 is older than the served 6.7.0, so the network result
                // offers the update. The store then records the manifest's ordinal as the highest
                // seen.
                ManagerUpdateCheckResult network = service.Check("6.6.0", CancellationToken.None);
                Assert.Equal(ManagerUpdateSourceKind.Network, network.Source);
                Assert.True(network.UpdateAvailable);
                Assert.Equal("6.7.0", network.Release.Version);
                Assert.Equal(2026121801, store.HighestSeenOrdinal);

                // Makes the next fetch throw. Check then falls back to the manifest it cached, and
                // the network error is kept in Reason behind a "network:" prefix.
                served.Failure = new IOException("offline");
                // The running version now equals the cached release, so no update is offered.
                ManagerUpdateCheckResult cached = service.Check("6.7.0", CancellationToken.None);
                Assert.Equal(ManagerUpdateSourceKind.Cache, cached.Source);
                Assert.False(cached.UpdateAvailable);
                Assert.StartsWith("network:", cached.Reason);
            }
        }

        [Fact]
        public void ThePinnedKeyRejectsAManifestSignedByAnyOtherKey()
        {
            using (var dir = new TempDir())
            {
                var served = new Served { Body = Manifest(2026121801, "2026-12-18T09:00:00Z", "6.7.0") };
                // The manifest is signed with TestKeys.Manager but checked against the anchor's
                // public key. The mismatch is expected to come back as a hard rejection with no
                // release.
                var service = new ManagerUpdateService(served, ManagerUpdateTrustAnchorV1.CreatePublicKey(), new ManagerUpdateStore(dir.Path), () => Now);
                ManagerUpdateCheckResult result = service.Check("6.6.0", CancellationToken.None);
                Assert.True(result.HardRejected);
                Assert.Null(result.Release);
                Assert.Contains("签名验证失败", result.Reason);
            }
        }

        [Fact]
        public void VerifierRefusesOrdinalsBelowTheFloorDatesThatDisagreeAndAFutureIssueTime()
        {
            var key = TestKeys.Manager();
            // Floor 2026121802 is one above the manifest's ordinal 2026121801, so the ordinal
            // counts as too old.
            Assert.Throws<InvalidDataException>(() => SignedManagerManifestV1Verifier.Verify(
                Manifest(2026121801, "2026-12-18T09:00:00Z", "6.7.0"), key, Now, 2026121802));
            // The ordinal's day part differs from the day in issuedAtUtc, so it is rejected even
            // with a floor of zero.
            Assert.Throws<InvalidDataException>(() => SignedManagerManifestV1Verifier.Verify(
                Manifest(2026121701, "2026-12-18T09:00:00Z", "6.7.0"), key, Now, 0));
            // The issue time is eleven minutes after Now. IsClockRejection tells this future-time
            // case apart from the other refusals.
            var future = Assert.Throws<InvalidDataException>(() => SignedManagerManifestV1Verifier.Verify(
                Manifest(2026121801, "2026-12-18T10:11:00Z", "6.7.0"), key, Now, 0));
            Assert.True(SignedManagerManifestV1Verifier.IsClockRejection(future));
        }
    }
}
