/*
 * L4, L5 and L7: what a start does with the ticket it finds (SelfUpdateStartup.OnStartup), the
 * replaced-while-starting check, and the rename to the fixed name after a confirmed update.
 */
using System;
using System.IO;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Tests what SelfUpdateStartup.OnStartup does at each start with the ticket it finds. Setup
    /// creates a target with old bytes, a pending file with new bytes and a host running at the
    /// target as 6.7.0. It can write a ticket in any state that matches those files. Each case
    /// writes a ticket, adjusts the host's version, path, clock or live pids, and checks the
    /// outcome and what stays on disk. Two more cases test ReplacedWhileStarting and
    /// ManagerCanonicalLaunch.StartConfirmed.
    /// </summary>
    public class SelfUpdateStartupTests
    {
        private sealed class Setup : IDisposable
        {
            internal readonly TempDir Dir = new TempDir();
            internal readonly SelfUpdatePaths Paths;
            internal readonly string Target, Pending;
            internal readonly ScriptedHost Self;
            /// <summary>
            /// Old and new bytes differ in length and content, so size and digest each tell them
            /// apart.
            /// </summary>
            internal readonly byte[] Old = { 1, 2, 3 }, New = { 4, 5, 6, 7 };
            internal Setup()
            {
                Paths = new SelfUpdatePaths(Dir.Combine("update"));
                Target = Dir.Write("app/BRIBETRO LOST ARK Manager.exe", Old);
                Pending = Dir.Write("update/.pending/objects/x/new.exe", New);
                // Version 6.7.0 equals the ticket's ToVersion, so by default the host is the new
                // build at the target path.
                Self = new ScriptedHost { Path = Target, Version = "6.7.0" };
            }
            /// <summary>
            /// Writes a ticket with helper pid 77 that runs from one minute before the host's Now
            /// to nine minutes after it.
            /// </summary>
            internal SelfUpdateTicket Ticket(SelfUpdateTicketState state)
            {
                var ticket = new SelfUpdateTicket
                {
                    Token = new string('B', 64), State = state, InitiatorPid = 1, HelperPid = 77,
                    TargetPath = Target, TargetCurrentBytes = Old.Length, TargetCurrentSha256 = Files.Sha256(Old),
                    PendingPath = Pending, PendingBytes = New.Length, PendingSha256 = Files.Sha256(New),
                    FromVersion = "6.6.0", ToVersion = "6.7.0", ManifestOrdinal = 2026121801,
                    CreatedAtUtc = Self.Now.AddMinutes(-1), ExpiresAtUtc = Self.Now.AddMinutes(9)
                };
                // A Confirmed ticket also gets a confirmation time, set equal to its creation
                // time.
                if (state == SelfUpdateTicketState.Confirmed) { ticket.HasConfirmedAt = true; ticket.ConfirmedAtUtc = ticket.CreatedAtUtc; }
                SelfUpdateTicketStore.Write(Paths, ticket);
                return ticket;
            }
            internal SelfUpdateStartupResult Start() { return SelfUpdateStartup.OnStartup(Paths, Self); }
            public void Dispose() { Dir.Dispose(); }
        }

        [Fact]
        public void NoTicketSweepsOnlyOurOwnDiscards()
        {
            using (var s = new Setup())
            {
                // Only discard files named after the target exe should be swept. The other exe's
                // discard has to stay.
                string ours = s.Dir.Write("app/BRIBETRO LOST ARK Manager.exe.discard." + Guid.NewGuid().ToString("N"), new byte[] { 1 });
                string other = s.Dir.Write("app/Other.exe.discard." + Guid.NewGuid().ToString("N"), new byte[] { 1 });
                SelfUpdateStartupResult result = s.Start();
                Assert.Equal(SelfUpdateStartupOutcome.NoTicket, result.Outcome);
                Assert.False(File.Exists(ours));
                Assert.True(File.Exists(other));
            }
        }

        [Fact]
        public void AwaitingTicketIsConfirmedByTheNewVersionAtItsPath()
        {
            using (var s = new Setup())
            {
                // The new version starting at the target path turns AwaitingConfirmation into
                // Confirmed and records Updated.
                s.Ticket(SelfUpdateTicketState.AwaitingConfirmation);
                SelfUpdateStartupResult result = s.Start();
                Assert.Equal(SelfUpdateStartupOutcome.Confirmed, result.Outcome);
                Assert.True(result.ConfirmedWritten);
                string reason;
                Assert.Equal(SelfUpdateTicketState.Confirmed, SelfUpdateTicketStore.Read(s.Paths, out reason).State);
                Assert.Contains("outcome=Updated", File.ReadAllText(SelfUpdateLastResult.PathFor(s.Paths)));
            }
        }

        [Fact]
        public void AwaitingTicketSeenByTheOldVersionIsReleasedAsRolledBack()
        {
            using (var s = new Setup())
            {
                s.Ticket(SelfUpdateTicketState.AwaitingConfirmation);
                // Starting as FromVersion means the old build is back. The ticket is released and
                // RolledBack is recorded.
                s.Self.Version = "6.6.0";
                SelfUpdateStartupResult result = s.Start();
                Assert.Equal(SelfUpdateStartupOutcome.StaleCleanup, result.Outcome);
                Assert.Equal("awaiting-rolled-back-released", result.Reason);
                Assert.False(File.Exists(s.Paths.TicketPath));
                Assert.Contains("outcome=RolledBack", File.ReadAllText(SelfUpdateLastResult.PathFor(s.Paths)));
            }
        }

        [Fact]
        public void ConsumedTicketIsSettledByWhatTheTargetHolds()
        {
            using (var s = new Setup())
            {
                // Old bytes: the swap never happened; a provable partial .new is ours to delete.
                s.Ticket(SelfUpdateTicketState.Consumed);
                // A 2-byte .new file that matches the first two new bytes counts as a partial copy
                // and is deleted.
                File.WriteAllBytes(s.Target + ".new", new byte[] { 4, 5 });
                Assert.Equal(SelfUpdateStartupOutcome.CanceledConsumedBeforeReplace, s.Start().Outcome);
                Assert.False(File.Exists(s.Target + ".new"));
                Assert.False(File.Exists(s.Paths.TicketPath));
                Assert.False(Directory.Exists(s.Paths.PendingRoot));

                // New bytes with a verified .old: the swap happened, so the start confirms it.
                s.Dir.Write("update/.pending/objects/x/new.exe", s.New);
                s.Ticket(SelfUpdateTicketState.Consumed);
                File.WriteAllBytes(s.Target + ".old", s.Old);
                File.WriteAllBytes(s.Target, s.New);
                SelfUpdateStartupResult recovered = s.Start();
                Assert.Equal(SelfUpdateStartupOutcome.RecoveredConsumedAfterReplace, recovered.Outcome);
                Assert.True(recovered.ConfirmedWritten);

                // A third content blocks any new update.
                s.Ticket(SelfUpdateTicketState.Consumed);
                // The target matches neither old nor new bytes, so the outcome is a conflict that
                // blocks further updates.
                File.WriteAllBytes(s.Target, new byte[] { 9 });
                SelfUpdateStartupResult conflict = s.Start();
                Assert.Equal(SelfUpdateStartupOutcome.ConsumedConflict, conflict.Outcome);
                Assert.True(conflict.BlocksNewUpdate);
            }
        }

        [Fact]
        public void ConfirmedAndIssuedTicketsAreCleanedOnlyWhenNoHelperNeedsThem()
        {
            using (var s = new Setup())
            {
                s.Ticket(SelfUpdateTicketState.Confirmed);
                // Helper pid 77 is still alive, so the Confirmed ticket is left for it. Once the
                // pid is gone the start cleans it up.
                s.Self.Alive.Add(77);
                Assert.Equal(SelfUpdateStartupOutcome.Ignored, s.Start().Outcome);
                s.Self.Alive.Clear();
                Assert.Equal(SelfUpdateStartupOutcome.StaleCleanup, s.Start().Outcome);
                Assert.False(File.Exists(s.Paths.TicketPath));

                s.Ticket(SelfUpdateTicketState.Issued);
                Assert.Equal(SelfUpdateStartupOutcome.Ignored, s.Start().Outcome);
                // Thirty minutes later is past the nine-minute expiry, so an Issued ticket whose
                // helper never started is released.
                s.Self.Now = s.Self.Now.AddMinutes(30);
                SelfUpdateStartupResult released = s.Start();
                Assert.Equal(SelfUpdateStartupOutcome.StaleCleanup, released.Outcome);
                Assert.StartsWith("issued-never-started-released", released.Reason);
            }
        }

        [Fact]
        public void UnreadableTicketIsLeftAloneAndAPendingCopyHandsOverToTheTarget()
        {
            using (var s = new Setup())
            {
                // A ticket with only schemaVersion cannot be used and is kept on disk, not
                // deleted.
                File.WriteAllText(s.Paths.TicketPath, "{\"schemaVersion\":1}");
                Assert.Equal(SelfUpdateStartupOutcome.Unreadable, s.Start().Outcome);
                Assert.True(File.Exists(s.Paths.TicketPath));

                s.Ticket(SelfUpdateTicketState.AwaitingConfirmation);
                // Running from the pending path while a ticket awaits confirmation starts the
                // target with no arguments and keeps this instance's window closed.
                s.Self.Path = s.Pending;
                SelfUpdateStartupResult redirected = s.Start();
                Assert.Equal(SelfUpdateStartupOutcome.RedirectedToInstalledCopy, redirected.Outcome);
                Assert.True(redirected.MainWindowSuppressed);
                Assert.Equal(s.Target + "|", s.Self.Started[0]);
            }
        }

        [Fact]
        public void ReplacedWhileStartingComparesTheFileVersionWithTheLoadedOne()
        {
            string found;
            // The built launcher's file version is 6.6.0. It counts as replaced only when the
            // loaded version differs.
            Assert.True(SelfUpdateStartup.ReplacedWhileStarting(Launcher.Exe, "6.5.8", out found));
            Assert.Equal("6.6.0", found);
            Assert.False(SelfUpdateStartup.ReplacedWhileStarting(Launcher.Exe, "6.6.0", out found));
        }

        [Fact]
        public void ConfirmedStartRenamesAVersionedExeOnceToTheFixedName()
        {
            using (var dir = new TempDir())
            {
                var confirmed = new SelfUpdateStartupResult { ConfirmedWritten = true };
                string versioned = dir.Write("BRIBETRO LOST ARK Manager 6.7.0.exe", new byte[] { 1 });
                var host = new ScriptedHost { Path = versioned };
                // Without ConfirmedWritten nothing is renamed or started.
                Assert.False(ManagerCanonicalLaunch.StartConfirmed(host, new SelfUpdateStartupResult()));
                Assert.True(ManagerCanonicalLaunch.StartConfirmed(host, confirmed));
                string canonical = dir.Combine(ManagerCanonicalLaunch.FixedName);
                Assert.True(File.Exists(canonical));
                Assert.Equal(canonical + "|", host.Started[0]);

                // An existing file under the fixed name is never overwritten.
                string second = dir.Write("BRIBETRO_LOST_ARK_Manager_v6.8.0.exe", new byte[] { 2 });
                host.Path = second;
                // The fixed name already exists, so the second versioned exe is not moved and the
                // existing bytes stay.
                Assert.False(ManagerCanonicalLaunch.StartConfirmed(host, confirmed));
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(canonical));

                // A renamed file that does not start is moved back and the failure reported.
                File.Delete(canonical);
                // A start that returns -1 counts as failed. The file is moved back to its
                // versioned name and an IOException is thrown.
                host.Start = path => -1;
                Assert.Throws<IOException>(() => ManagerCanonicalLaunch.StartConfirmed(host, confirmed));
                Assert.True(File.Exists(second));
            }
        }
    }
}
