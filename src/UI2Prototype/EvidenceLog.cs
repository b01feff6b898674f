/*
 * Appends one JSON line per event to host.jsonl in a per-run folder named by UTC start time and
 * build kind; each line carries UTC time, milliseconds since construction and thread id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Bribetro.UI2Prototype {
    internal sealed class EvidenceLog {
        private readonly string file; private readonly object gate = new object(); internal readonly string RunDirectory; private readonly Stopwatch clock = Stopwatch.StartNew();
        internal EvidenceLog(string root, string buildKind) { RunDirectory = Path.Combine(root, "evidence", "runs", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + buildKind); Directory.CreateDirectory(RunDirectory); file = Path.Combine(RunDirectory, "host.jsonl"); }
        /// <summary>
        /// The lock keeps concurrent writes through this instance from interleaving; text is
        /// written as UTF-8 without a byte-order mark.
        /// </summary>
        internal void Write(string name, object data) { lock (gate) { string entry = new JavaScriptSerializer().Serialize(new { utc = DateTime.UtcNow.ToString("O"), elapsedMs = clock.ElapsedMilliseconds, threadId = Thread.CurrentThread.ManagedThreadId, name, data }); File.AppendAllText(file, entry + Environment.NewLine, new UTF8Encoding(false)); } }
    }
}
