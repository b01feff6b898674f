/*
 * The journal of voice file operations: <state>\journal.v1.json holds the one step in progress as
 *   {"schemaVersion":1,"operation","relativePath","step","expectedBeforeSha256",
 *    "expectedAfterSha256","startedAtUtc"}
 * (operation and step are the enum names). Write replaces it atomically before each step, Clear
 * deletes it when an operation has settled, and Read reports the active step: "none" when there
 * is no journal, the step name when there is one, "corrupt" when it cannot be read as a journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.VoiceInstall
{
    internal sealed class VoiceRecoveryJournal
    {
        private const int MaximumJournalBytes = 8192;
        private readonly string journalPath;
        private readonly bool writesAllowed;

        internal VoiceRecoveryJournal(VoiceRecoveryPaths paths, bool writesAllowed)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            journalPath = Path.Combine(paths.StateRoot, "journal.v1.json");
            this.writesAllowed = writesAllowed;
        }

        internal void Write(VoiceJournalRecord record)
        {
            RequireWrites();
            if (record == null) throw new ArgumentNullException("record");
            StringBuilder json = new StringBuilder();
            json.Append("{\"schemaVersion\":").Append(VoiceJournalRecord.SchemaVersion.ToString(CultureInfo.InvariantCulture))
                .Append(",\"operation\":").Append(SelfUpdateAtomicFile.Quote(record.Operation.ToString()))
                .Append(",\"relativePath\":").Append(SelfUpdateAtomicFile.Quote(record.RelativePath))
                .Append(",\"step\":").Append(SelfUpdateAtomicFile.Quote(record.Step.ToString()))
                .Append(",\"expectedBeforeSha256\":").Append(SelfUpdateAtomicFile.Quote(record.ExpectedBeforeSha256))
                .Append(",\"expectedAfterSha256\":").Append(SelfUpdateAtomicFile.Quote(record.ExpectedAfterSha256))
                .Append(",\"startedAtUtc\":").Append(SelfUpdateAtomicFile.Quote(record.StartedAtUtc)).Append('}');
            VoiceRecoveryStore.AtomicWriteBytes(journalPath, new UTF8Encoding(false).GetBytes(json.ToString()));
        }

        internal void Clear()
        {
            RequireWrites();
            if (File.Exists(journalPath)) File.Delete(journalPath);
        }

        /// <summary>
        /// Returns the journal entry, or null when activeStep is "none" or "corrupt". An I/O error
        /// while reading propagates.
        /// </summary>
        internal VoiceJournalRecord Read(out string activeStep)
        {
            activeStep = "none";
            if (!File.Exists(journalPath)) return null;
            activeStep = "corrupt";
            if (new FileInfo(journalPath).Length > MaximumJournalBytes) return null;
            try
            {
                Dictionary<string, object> json = StrictJsonParser.ParseUtf8(File.ReadAllBytes(journalPath), MaximumJournalBytes) as Dictionary<string, object>;
                object version;
                if (json == null || json.Count != 7 || !json.TryGetValue("schemaVersion", out version)
                    || !(version is JsonNumber) || ((JsonNumber)version).Raw != VoiceJournalRecord.SchemaVersion.ToString(CultureInfo.InvariantCulture))
                {
                    return null;
                }
                string operation = Text(json, "operation", false);
                string step = Text(json, "step", false);
                if (!Enum.IsDefined(typeof(VoiceJournalOperation), operation) || !Enum.IsDefined(typeof(VoiceJournalStep), step))
                {
                    return null;
                }
                VoiceJournalRecord record = new VoiceJournalRecord();
                record.Operation = (VoiceJournalOperation)Enum.Parse(typeof(VoiceJournalOperation), operation);
                record.Step = (VoiceJournalStep)Enum.Parse(typeof(VoiceJournalStep), step);
                record.RelativePath = VoiceRelativePathRules.Validate(Text(json, "relativePath", false), "relativePath");
                record.ExpectedBeforeSha256 = Text(json, "expectedBeforeSha256", true);
                record.ExpectedAfterSha256 = Text(json, "expectedAfterSha256", true);
                record.StartedAtUtc = Text(json, "startedAtUtc", true);
                activeStep = step;
                return record;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// The key's string value, or null for a JSON null when nullable; InvalidDataException
        /// otherwise.
        /// </summary>
        private static string Text(Dictionary<string, object> json, string key, bool nullable)
        {
            object value;
            if (!json.TryGetValue(key, out value)) throw new InvalidDataException("日志缺少键 " + key);
            if (value == null && nullable) return null;
            string text = value as string;
            if (text == null) throw new InvalidDataException("日志字段 " + key + " 必须是字符串");
            return text;
        }

        private void RequireWrites()
        {
            if (!writesAllowed) throw new InvalidOperationException("语音操作日志以只读方式打开，不能写入");
        }
    }
}
