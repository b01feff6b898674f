/*
 * Builds display records for font and voice releases: a readable version label plus update notes.
 * Notes come first from a JSON list embedded in the assembly, loaded once into a map keyed by
 * type, language, version and identity. When no record matches, the optional ExternalNotes
 * callback is asked. When no date can be derived, labels fall back to the raw version with an
 * unregistered-date suffix. A separate counter hands out increasing integers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Bribetro.UI2Prototype
{
    internal sealed class ReleaseInfo
    {
        public string kind; public string language; public string version; public string displayVersion; public string identity;
        public string notes = "暂无更新说明"; public string source = "";
    }

    internal static class ReleasePresentation
    {
        /// <summary>
        /// Receives type, language, version and identity and returns plain note text. It may be
        /// null, and any exception it throws is treated as no notes.
        /// </summary>
        internal static Func<string, string, string, string, string> ExternalNotes;

        internal static string FontVersion(string version)
        {
            // Expects a dotted date, then -r and a revision from 1 to 999999999 with no leading
            // zero, so r0 and r01 do not match.
            Match match = Regex.Match(version ?? "", @"\A(\d{4}\.\d{2}\.\d{2})-r([1-9]\d{0,8})\z");
            DateTime date;
            // A well-formed pattern with an impossible date, such as month 13, still fails here.
            // Null or empty input shows the unconfirmed label.
            if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value, "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return string.IsNullOrEmpty(version) ? "尚未确认" : version + "（日期未登记）";
            // Revision 1 shows the date alone; revision 3 appends the third-edition suffix to the
            // date.
            return match.Groups[1].Value + (match.Groups[2].Value == "1" ? "" : " · 第" + match.Groups[2].Value + "版");
        }

        internal static ReleaseInfo Font(string language, string version, string sha)
        {
            return Make("汉化内容", language, version, FontVersion(version), sha, "font");
        }

        internal static ReleaseInfo Voice(string version, string sha, string issued, long ordinal)
        {
            DateTimeOffset issuedAt;
            string display = string.IsNullOrEmpty(version) ? "尚未确认" : version + "（日期未登记）";
            // Timestamps without an offset are read as UTC and then shown as a UTC date.
            if (DateTimeOffset.TryParse(issued, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out issuedAt))
            {
                display = issuedAt.UtcDateTime.ToString("yyyy.MM.dd");
                // The edition comes from the last two digits of the ordinal. For example, 1203
                // gives 3 and a suffix, while 1201 and 1200 give none.
                long edition = ordinal % 100;
                if (edition > 1) display += " · 第" + edition + "版";
            }
            return Make("语音对照清单", "韩语", version, display, sha, "voice");
        }

        private static ReleaseInfo Make(string kind, string language, string version, string display, string identity, string type)
        {
            ReleaseInfo info = new ReleaseInfo { kind = kind, language = language, version = version ?? "", displayVersion = display, identity = identity ?? "" };
            string embedded;
            // The lookup uses the raw version, where null joins as empty text, so a null version
            // matches a record whose version is empty.
            if (Notes.TryGetValue(type + "|" + language + "|" + version + "|" + identity, out embedded))
            {
                // An embedded match wins even when its text is blank. In that case the default
                // text is shown and ExternalNotes is not asked.
                info.notes = string.IsNullOrWhiteSpace(embedded) ? "暂无更新说明" : embedded;
                info.source = "随程序提供、按发布身份关联的说明记录";
            }
            else
            {
                // Copies the delegate once so that a concurrent reset between the check and the
                // call cannot cause a null call.
                Func<string, string, string, string, string> e = ExternalNotes;
                string external = null;
                if (e != null) try { external = e(type, language, info.version, info.identity); } catch { external = null; }
                // Blank external text keeps the default notes and an empty source.
                if (!string.IsNullOrWhiteSpace(external))
                {
                    info.notes = external;
                    info.source = "国内站上的更新说明（不签名，只按纯文本显示）";
                }
            }
            return info;
        }

        /// <summary>
        /// Initialized once when the class is first used; every later lookup reads this same map.
        /// </summary>
        private static readonly Dictionary<string, string> Notes = LoadNotes();

        /// <summary>
        /// Lower-case property names match the JSON keys.
        /// </summary>
        private sealed class NoteRecord { public string type { get; set; } public string language { get; set; } public string version { get; set; } public string identity { get; set; } public string notes { get; set; } }

        private static Dictionary<string, string> LoadNotes()
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Any failure, such as a missing resource, oversized JSON or a duplicate key rejected
            // by Add, empties the whole map so that no partial set of notes is used.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Bribetro.ContentReleaseNotes"))
                using (StreamReader r = new StreamReader(s))
                {
                    // Input longer than 32768 characters makes the deserializer throw.
                    NoteRecord[] records = new JavaScriptSerializer { MaxJsonLength = 32768 }.Deserialize<NoteRecord[]>(r.ReadToEnd());
                    foreach (NoteRecord record in records) result.Add(record.type + "|" + record.language + "|" + record.version + "|" + record.identity, record.notes);
                }
            }
            catch { result.Clear(); }
            return result;
        }
    }

    internal static class TaskActivity
    {
        private static int value;
        /// <summary>
        /// Uses an atomic increment, so concurrent callers get distinct values starting at 1. The
        /// value wraps to int.MinValue after int.MaxValue.
        /// </summary>
        internal static int Next() { return System.Threading.Interlocked.Increment(ref value); }
    }
}
