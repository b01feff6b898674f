/*
 * Records the outcome of an update attempt as a small UTF-8 key=value text file under the update
 * root, and reads it back exactly once. TryWrite writes a header line followed by outcome,
 * versions, a UTC timestamp and an optional exe line through SelfUpdateAtomicFile, ignoring I/O
 * failures. TakeOnce parses the file only if it has at most 1024 bytes, the header and an outcome
 * key, and then deletes it whatever the parse result. The same namespace also holds test hooks and
 * an exception tests use to simulate a kill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdateLastResult
    {
        internal const string FileName = "last-result.v1.txt";
        private const string Header = "BRIBETRO-UPDATE-RESULT-V1";
        internal static string PathFor(SelfUpdatePaths paths) { return Path.Combine(paths.UpdateRoot, FileName); }
        // exe 字段只记可执行文件名本身（不含路径）。旧格式无此字段，读出即空串。
        internal static void TryWrite(SelfUpdatePaths paths, string outcome, string fromVersion, string toVersion, DateTimeOffset nowUtc, string executableName = "")
        {
            try
            {
                // Every line ends in "\n", including the last, and the timestamp has whole-second
                // precision in UTC. The exe line is omitted entirely when no name is given.
                string body = Header + "\noutcome=" + Clean(outcome)
                    + "\nfromVersion=" + Clean(fromVersion)
                    + "\ntoVersion=" + Clean(toVersion)
                    + "\natUtc=" + nowUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\n"
                    + (string.IsNullOrEmpty(executableName) ? "" : "exe=" + Clean(executableName) + "\n");
                SelfUpdateAtomicFile.WriteBytes(PathFor(paths), new UTF8Encoding(false).GetBytes(body));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Returns null when the file is missing, larger than 1024 bytes, not valid UTF-8, lacking
        /// the header line or lacking an outcome key. In every case except a missing file, it
        /// attempts to delete the file afterwards.
        /// </summary>
        internal static SelfUpdateLastResult TakeOnce(SelfUpdatePaths paths)
        {
            string path = PathFor(paths);
            if (!File.Exists(path)) { return null; }
            SelfUpdateLastResult result = null;
            try
            {
                if (new FileInfo(path).Length <= 1024)
                {
                    // Decoding is strict, so invalid bytes throw DecoderFallbackException and
                    // result in null rather than replacement characters.
                    string[] lines = File.ReadAllText(path, new UTF8Encoding(false, true)).Split('\n');
                    Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Parsing starts at index 1 to skip the header. Each line is split at its
                    // first '=', lines with no '=' or an empty key are skipped (including the
                    // empty piece after the final "\n"), and a repeated key keeps its last value.
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int eq = lines[i].IndexOf('=');
                        if (eq > 0) { kv[lines[i].Substring(0, eq)] = lines[i].Substring(eq + 1); }
                    }
                    if (lines.Length > 0 && lines[0] == Header && kv.ContainsKey("outcome"))
                    {
                        result = new SelfUpdateLastResult();
                        result.Outcome = kv["outcome"];
                        // TryGetValue sets an absent key's field to null, so the lines below turn
                        // it back into an empty string.
                        kv.TryGetValue("fromVersion", out result.FromVersion);
                        kv.TryGetValue("toVersion", out result.ToVersion);
                        kv.TryGetValue("atUtc", out result.AtUtc);
                        kv.TryGetValue("exe", out result.Executable);
                        result.FromVersion = result.FromVersion ?? string.Empty;
                        result.ToVersion = result.ToVersion ?? string.Empty;
                        result.AtUtc = result.AtUtc ?? string.Empty;
                        result.Executable = result.Executable ?? string.Empty;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (DecoderFallbackException) { }
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }
        /// <summary>
        /// Drops characters below 0x20 (including "\r" and "\n") and every '=', so each value stays
        /// on one line. For example, "1.2\n3=4" becomes "1.234".
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value)) { return string.Empty; }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value) { if (c >= 0x20 && c != '=') { sb.Append(c); } }
            return sb.ToString();
        }
        /// <summary>
        /// All fields start empty, so a parsed result never exposes null for optional keys.
        /// </summary>
        internal string Outcome = string.Empty;
        internal string FromVersion = string.Empty;
        internal string ToVersion = string.Empty;
        internal string AtUtc = string.Empty;
        internal string Executable = string.Empty;
    }

    // 测试注入点（不是配置项）：每一条都只替换宿主的一个侧面。
    internal sealed class SelfUpdateTestHooks
    {
        internal Func<string, bool> TreatAsReparsePoint;
        internal Func<string, bool> DirectoryWritableOverride;
        /// <summary>
        /// Run calls this with the .new path immediately after the staged copy is written, before
        /// its digest is checked.
        /// </summary>
        internal Action<string> AfterStagedFileWritten;
        /// <summary>
        /// Called from Step with no exception handling, so a throwing hook aborts Run right after
        /// that step.
        /// </summary>
        internal Action<SelfUpdateStep> OnStepCompleted;
        // 测试专用：拒绝删除指定路径。
        internal Func<string, bool> BlockDelete;
    }

    // 测试专用：由测试的 OnStepCompleted 钩子抛出，模拟在某一步之后进程被强杀。
    internal sealed class SelfUpdateSimulatedKillException : Exception
    {
        /// <summary>
        /// The exception message includes the step's integer value.
        /// </summary>
        internal readonly SelfUpdateStep Step;
        internal SelfUpdateSimulatedKillException(SelfUpdateStep step)
            : base("模拟在第 " + ((int)step).ToString(CultureInfo.InvariantCulture) + " 步之后被强杀")
        {
            Step = step;
        }
    }
}
