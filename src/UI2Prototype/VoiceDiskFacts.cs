/*
 * Turns disk budget reports and exceptions into short Chinese messages for users. VoiceDiskFacts
 * copies each volume of a budget report into flat VoiceDiskFact records and builds a shortfall
 * sentence from the volumes without room, while VoiceFailureText maps any exception to a user
 * message and passes disk-space and post-install-change texts through unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Bribetro.LostArkManager;
using Bribetro.LostArkManager.VoiceInstall;
namespace Bribetro.UI2Prototype
{
    sealed class VoiceDiskFact
    {
        public string volume = "";
        public long requiredBytes, availableBytes, downloadBytes, backupBytes, stagePeakBytes, metadataBytes, reserveBytes;
        public bool sufficient;
    }
    static class VoiceDiskFacts
    {
        internal static VoiceDiskFact[] From(VoiceDiskBudgetReport report)
        {
            return report.Volumes.Select(v => new VoiceDiskFact { volume = v.VolumeRoot,
                requiredBytes = v.RequiredBytes, availableBytes = v.AvailableBytes, downloadBytes = v.DownloadBytes,
                backupBytes = v.BackupBytes, stagePeakBytes = v.StagePeakBytes, metadataBytes = v.MetadataBytes,
                reserveBytes = v.SafetyReserveBytes, sufficient = v.Sufficient }).ToArray();
        }
        /// <summary>
        /// Rounds to one decimal of GiB by scaling by ten, cutting, then dividing back: 1.55 GiB
        /// gives 15.5, so 1.6 rounding up and 1.5 rounding down. Shortfall rounds required space up
        /// and available space down, so a shortfall it shows never looks covered.
        /// </summary>
        internal static string Gb(long bytes, bool roundUp)
        {
            double value = bytes / 1024.0 / 1024.0 / 1024.0 * 10.0;
            return ((roundUp ? Math.Ceiling(value) : Math.Floor(value)) / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
        internal static string Shortfall(VoiceDiskFact[] facts, string lead, string qualifier, string tail)
        {
            // Only volumes marked insufficient are listed, joined with a Chinese semicolon. If
            // none are, the text is just the prefix, lead, full stop and tail.
            return "磁盘空间不足：" + lead + string.Join("；", facts.Where(f => !f.sufficient)
                .Select(f => f.volume + " " + qualifier + " " + Gb(f.requiredBytes, true) + " GB，当前可用 " + Gb(f.availableBytes, false) + " GB")) + "。" + tail;
        }
    }
    sealed class VoiceDiskSpaceException : IOException { internal VoiceDiskSpaceException(string message) : base(message) { } }
    static class VoiceFailureText
    {
        /// <summary>
        /// Checks run in order and the first match wins, so a message containing both 备份 and 记录
        /// gets the backup text.
        /// </summary>
        internal static string Reason(Exception ex)
        {
            string raw = ex.Message;
            if (ex is VoiceDiskSpaceException || raw.Contains("安装后游戏文件又发生了变化")) return raw;
            if (ex is UnauthorizedAccessException || raw.Contains("access-denied") || raw.Contains("not-writable") || raw.Contains("只读")) return "没有所需的写入权限，请检查目录权限与文件只读状态。";
            if (raw.Contains("DISK_BUDGET") || raw.Contains("磁盘空间")) return "磁盘空间不足，请保留足够空间后重试。";
            if (raw.Contains("CACHE") || raw.Contains("缓存")) return "下载内容校验失败，请重新准备内容。";
            if (raw.Contains("BACKUP") || raw.Contains("备份") || raw.Contains("ORPHAN")) return "无法验证恢复备份，请先核对恢复记录；重新安装会保存当前文件作为新的恢复点。";
            if (raw.Contains("game-process-running")) return "游戏或启动器仍在运行，请退出后重试。";
            if (raw.Contains("DIRECTORY") || raw.Contains("unsafe-path")) return "游戏目录发生变化或路径不安全，请重新选择正确目录。";
            if (raw.Contains("STALE") || raw.Contains("CONTEXT") || raw.Contains("PREPARED")) return "操作条件已经变化，请重新检查并确认。";
            if (raw.Contains("未完成") || raw.Contains("记录")) return "存在无法安全处理的操作记录，请先核对；本次未自动修复。";
            // The low 16 bits of HResult hold the Win32 code, and 32 and 33 are the sharing and
            // lock violations.
            int code = ex.HResult & 0xFFFF;
            if (ex is IOException && (code == 32 || code == 33)) return "文件正在使用，请关闭占用文件的程序后重试。";
            if (ex is InvalidDataException) return "文件或内容来源校验失败，本次未继续写入。";
            // Any remaining message with four or more capitals or underscores in a row, or of 140
            // characters or more, gets a general text. Other messages are shown as they are.
            if (System.Text.RegularExpressions.Regex.IsMatch(raw, "[A-Z_]{4,}") || raw.Length >= 140) return "无法安全读取、保存或替换所需文件，请检查文件占用、权限与恢复记录。";
            return raw;
        }
    }
}
