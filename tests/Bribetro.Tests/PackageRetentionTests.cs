/*
 * L9: the launcher's package run record.
 */
using System;
using System.IO;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Checks that PackageRetention.RecordRun keeps one run record per folder. Two calls for the
    /// same sha and version are written to a single record file that is then read back as JSON
    /// text.
    /// </summary>
    public class PackageRetentionTests
    {
        [Fact]
        public void RecordRunCountsRunsAndKeepsTheFirstRunTime()
        {
            using (var dir = new TempDir())
            {
                // The second run is later, so it updates lastRunUtc and the run count but leaves
                // firstRunUtc as it was.
                PackageRetention.RecordRun(dir.Path, new string('a', 64), "6.6.0", new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc));
                PackageRetention.RecordRun(dir.Path, new string('a', 64), "6.6.0", new DateTime(2026, 12, 18, 9, 30, 0, DateTimeKind.Utc));
                string record = File.ReadAllText(Path.Combine(dir.Path, PackageRetention.RecordName));
                Assert.Contains("\"firstRunUtc\":\"2026-12-01T08:00:00Z\"", record);
                Assert.Contains("\"lastRunUtc\":\"2026-12-18T09:30:00Z\"", record);
                Assert.Contains("\"runs\":2", record);
            }
        }
    }
}
