/*
 * L1 and L3: the launcher's argument rule and its --apply-update helper, end to end through the
 * built exe, and the helper's refusals and rollback through SelfUpdateApplier.Run as Program calls it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Tests the --apply-update helper two ways. Launcher.Run starts the built exe as a real
    /// process with its own data folder and reads its exit code, stderr and bootstrap logs.
    /// SelfUpdateApplier.Run is also called in-process with a ScriptedHost as the helper. Each case
    /// first issues a ticket through SelfUpdateInitiator.Prepare for a target and a pending file,
    /// then runs the helper. It checks the outcome, the reason, what the target holds, and whether
    /// the ticket file and the last-result file exist.
    /// </summary>
    public class SelfUpdateHelperTests
    {
        /// <summary>
        /// Builds a release whose size and sha256 match the pending bytes, so Prepare sees the
        /// pending file as the download the release describes.
        /// </summary>
        private static ManagerReleaseV1 ReleaseFor(byte[] pending, string version)
        {
            string sha = Files.Sha256(pending);
            return new ManagerReleaseV1(2026121801, DateTimeOffset.UtcNow, version, new string('A', 64),
                "BRIBETRO_LOST_ARK_Manager_v" + version + ".exe", pending.LongLength, sha,
                "https://download.updates.example/lostark-manager/manager/v1/" + sha + "/BRIBETRO_LOST_ARK_Manager_v" + version + ".exe");
        }

        /// <summary>Issues a ticket the way the host's update flow does, for target and pending files.</summary>
        private static SelfUpdatePrepareResult Issue(SelfUpdatePaths paths, string target, string pending, int initiatorPid, string version)
        {
            // Initiator host running from the target with the given pid. Prepare records both in
            // the ticket.
            var initiator = new ScriptedHost { Path = target, ProcessId = initiatorPid };
            return SelfUpdateInitiator.Prepare(paths, initiator, ReleaseFor(File.ReadAllBytes(pending), version), target, pending, new SelfUpdatePrepareOptions());
        }

        [Fact]
        public void UnsupportedArgumentsExitTwoWithAStderrLine()
        {
            using (var data = new TempDir())
            {
                string stderr;
                // One extra argument after --apply-update is expected to end with exit code 2 and
                // a line on stderr.
                int code = Launcher.Run(Launcher.Exe, "--apply-update --again", data.Path, TimeSpan.FromSeconds(60), out stderr);
                Assert.Equal(2, code);
                Assert.Contains("Distribution candidate: unsupported arguments.", stderr);
            }
        }

        [Fact]
        public void ApplyUpdateWithoutTicketRefusesQuietlyWithTwelve()
        {
            using (var data = new TempDir())
            {
                string stderr;
                // Exit code 12 with nothing on stderr. The refusal is written to the helper's
                // bootstrap log as ticket-unusable:missing.
                int code = Launcher.Run(Launcher.Exe, "--apply-update", data.Path, TimeSpan.FromSeconds(60), out stderr);
                Assert.Equal(12, code);
                string log = File.ReadAllText(Directory.GetFiles(Launcher.LogsOf(data.Path), "bootstrap-*.jsonl").Single());
                Assert.Contains("\"kind\":\"helper\"", log);
                Assert.Contains("ticket-unusable:missing", log);
            }
        }

        [Fact]
        public void ApplyUpdateReplacesTheTargetStartsItAndSeesItConfirm()
        {
            using (var data = new TempDir())
            using (var app = new TempDir())
            {
                byte[] launcher = File.ReadAllBytes(Launcher.Exe);
                // The old file differs from the new build by a trailing byte, which Mono ignores.
                string target = app.Write("BRIBETRO LOST ARK Manager.exe", launcher.Concat(new byte[] { 0 }).ToArray());
                var paths = new SelfUpdatePaths(Launcher.UpdateRootOf(data.Path));
                string pending = Path.Combine(paths.PendingRoot, "objects", "new", "BRIBETRO_LOST_ARK_Manager_v6.6.0.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(pending));
                File.WriteAllBytes(pending, launcher);
                int exited;
                // Starts a short-lived "true" process and keeps its pid after it exits. The ticket
                // then names an initiator that is no longer running.
                using (Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { gone.WaitForExit(); exited = gone.Id; }
                Assert.Equal(SelfUpdatePrepareOutcome.Ready, Issue(paths, target, pending, exited, "6.6.0").Outcome);

                string stderr;
                // Runs the pending copy itself as the helper, which is allowed up to 200 seconds
                // to replace, start and see the confirmation.
                int code = Launcher.Run(pending, "--apply-update", data.Path, TimeSpan.FromSeconds(200), out stderr);
                try
                {
                    Assert.Equal(0, code);
                    // On success the target holds the new bytes, and the ticket, the .old backup
                    // and the pending folder are all gone.
                    Assert.Equal(Files.Sha256(launcher), SelfUpdateAtomicFile.Sha256OfFile(target));
                    Assert.False(File.Exists(paths.TicketPath));
                    Assert.False(File.Exists(target + ".old"));
                    Assert.False(Directory.Exists(paths.PendingRoot));
                    Assert.Contains("outcome=Updated", File.ReadAllText(SelfUpdateLastResult.PathFor(paths)));
                }
                finally
                {
                    // The started new version goes on to open its own window; once it has logged its
                    // start beside the helper's log, this test stops it.
                    string[] logs = new string[0];
                    // Polls up to 100 times, 200 ms apart (about 20 seconds), until the helper's
                    // log and the started version's log both exist.
                    for (int i = 0; i < 100 && logs.Length < 2; i++, Thread.Sleep(200))
                        logs = Directory.GetFiles(Launcher.LogsOf(data.Path), "bootstrap-*.jsonl");
                    foreach (string log in logs)
                    {
                        // Each bootstrap log is named after its process id, so the pid comes from
                        // the part after "bootstrap-".
                        int pid = int.Parse(Path.GetFileNameWithoutExtension(log).Substring("bootstrap-".Length));
                        // A process that has already exited throws from GetProcessById or Kill.
                        // Those errors are ignored so cleanup goes on with the next log.
                        try { using (Process started = Process.GetProcessById(pid)) started.Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
                    }
                }
            }
        }

        [Fact]
        public void HelperRefusesAndReleasesTheTicketWhenAFileIsNotTheOneIssued()
        {
            using (var dir = new TempDir())
            {
                var paths = new SelfUpdatePaths(dir.Combine("update"));
                string target = dir.Write("app/BRIBETRO LOST ARK Manager.exe", new byte[] { 1, 2, 3 });
                string pending = dir.Write("update/.pending/objects/x/new.exe", new byte[] { 4, 5, 6, 7 });
                // The helper pretends to run as the pending file, which is what the ticket expects
                // it to be.
                var helper = new ScriptedHost { Path = pending, ProcessId = 9001 };

                // The helper is not the pending build the ticket names.
                Issue(paths, target, pending, 1, "6.7.0");
                // The helper's own file no longer matches the pending digest. It must refuse,
                // release the ticket and start the old version again.
                helper.Path = dir.Write("elsewhere/new.exe", new byte[] { 9 });
                SelfUpdateApplyResult applied = SelfUpdateApplier.Run(paths, helper, new SelfUpdateApplyOptions());
                Assert.Equal("self-digest-mismatch", applied.Reason);
                Assert.True(applied.TicketReleased);
                Assert.True(applied.OldVersionRestarted);

                // The target changed after the ticket was issued.
                helper.Path = pending;
                Issue(paths, target, pending, 1, "6.7.0");
                // The target's bytes change after the ticket recorded its digest. The helper must
                // refuse and leave the target untouched.
                File.WriteAllBytes(target, new byte[] { 1, 2, 3, 4 });
                applied = SelfUpdateApplier.Run(paths, helper, new SelfUpdateApplyOptions());
                Assert.Equal("target-digest-mismatch", applied.Reason);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(target));

                // The target is gone.
                Issue(paths, target, pending, 1, "6.7.0");
                // With the target deleted, the refusal happens before the ticket is consumed, yet
                // the ticket file is still removed.
                File.Delete(target);
                applied = SelfUpdateApplier.Run(paths, helper, new SelfUpdateApplyOptions());
                Assert.Equal("target-missing", applied.Reason);
                Assert.Equal(SelfUpdateApplyOutcome.Refused, applied.Outcome);
                Assert.False(applied.TicketConsumed);
                Assert.False(File.Exists(paths.TicketPath));
            }
        }

        [Fact]
        public void HelperRollsBackWhenTheNewVersionNeverConfirmsAndReportsADeniedTicketWrite()
        {
            using (var dir = new TempDir())
            {
                var paths = new SelfUpdatePaths(dir.Combine("update"));
                byte[] old = { 1, 2, 3 };
                string target = dir.Write("app/BRIBETRO LOST ARK Manager.exe", old);
                string pending = dir.Write("update/.pending/objects/x/new.exe", new byte[] { 4, 5, 6, 7 });
                Issue(paths, target, pending, 1, "6.7.0");
                var helper = new ScriptedHost { Path = pending, ProcessId = 9001 };

                // The ScriptedHost helper never confirms, so the helper is expected to roll back
                // and put the old bytes in place again.
                SelfUpdateApplyResult applied = SelfUpdateApplier.Run(paths, helper, new SelfUpdateApplyOptions());

                Assert.Equal(SelfUpdateApplyOutcome.RolledBack, applied.Outcome);
                Assert.Equal(old, File.ReadAllBytes(target));
                Assert.False(File.Exists(paths.TicketPath));
                Assert.Contains("outcome=RolledBack", File.ReadAllText(SelfUpdateLastResult.PathFor(paths)));
                Assert.True(applied.OldVersionRestarted);
                // The target path is expected to be started twice, once for each version placed
                // there.
                Assert.Equal(2, helper.Started.Count(s => s.StartsWith(target + "|", StringComparison.Ordinal)));

                // The ticket write after the replace is denied (here the update folder turns into
                // a link to /sys, which takes no new file even from root): the run still reports
                // its result, Indeterminate, with the new build in place.
                dir.Write("update/.pending/objects/x/new.exe", new byte[] { 4, 5, 6, 7 });
                Issue(paths, target, pending, 1, "6.7.0");
                // Right after the Replaced step, the hook moves the update folder away and puts a
                // symbolic link to /sys/kernel in its place. The write that follows is denied
                // while the new bytes already sit in the target.
                var hooks = new SelfUpdateTestHooks { OnStepCompleted = step => { if (step == SelfUpdateStep.Replaced) { Directory.Move(paths.UpdateRoot, dir.Combine("update-moved")); Process.Start(new ProcessStartInfo("ln", "-s /sys/kernel \"" + paths.UpdateRoot + "\"") { UseShellExecute = false }).WaitForExitCode(); } } };
                try { applied = SelfUpdateApplier.Run(paths, helper, new SelfUpdateApplyOptions { Hooks = hooks }); }
                finally { File.Delete(paths.UpdateRoot); }
                Assert.Equal(SelfUpdateApplyOutcome.Indeterminate, applied.Outcome);
                Assert.StartsWith("awaiting-write-denied:", applied.Reason);
                Assert.Equal(new byte[] { 4, 5, 6, 7 }, File.ReadAllBytes(target));
            }
        }
    }
}
