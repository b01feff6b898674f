/*
 * Holds one snapshot of program-update state for the interface; a new snapshot starts idle with
 * nothing checked.
 */
using Bribetro.LostArkManager.Download;

namespace Bribetro.UI2Prototype
{
    // 程序更新状态快照；Copy 返回浅拷贝
    internal sealed class ProgramUpdateSnapshot
    {
        public int revision;
        public bool enabled;
        public bool active;
        public bool awaitingConfirmation;
        public bool canCancel;
        public bool canPause;
        public bool canResume;
        public bool exitRequested;
        public long totalBytes;
        public long completedBytes;
        public long bytesPerSecond;
        public string phase = "Idle";
        public string message = "尚未检查程序更新。";
        public string currentVersion = "";
        public string targetVersion = "";
        public string source = "";
        public string operationId = "";
        public string confirmationToken = "";
        /// <summary>
        /// Every field is a value type or an immutable string, so the copy shares nothing that can
        /// change under the original.
        /// </summary>
        internal ProgramUpdateSnapshot Copy() { return (ProgramUpdateSnapshot)MemberwiseClone(); }
    }
}
