/*
 * Holds one snapshot of the read-only scan of the game folder for the interface: the folder, the
 * installed localization font and the voice files. A new snapshot is the in-progress placeholder,
 * with every status "Reading".
 */
namespace Bribetro.UI2Prototype
{
    // 只读扫描状态快照；Copy 返回浅拷贝
    internal sealed class ReadOnlySnapshot
    {
        public int generation;
        public bool reading = true;
        public string gameStatus = "Reading";
        public string gamePath = "";
        public string gameNote = "正在读取游戏目录…";
        /// <summary>
        /// Starts as an empty array rather than null; it is replaced, never changed in place.
        /// </summary>
        public string[] candidates = new string[0];
        public string localizationStatus = "Reading";
        public string localizationNote = "正在读取汉化状态…";
        public string installedLanguage = "";
        public string contentVersion = "";
        public string fontSha256 = "";
        public long? fontBytes;
        public string voiceStatus = "Reading";
        public string voiceVersion = "";
        public string voiceLanguage = "";
        public string voiceManifestSha256 = "";
        public string voiceIssuedAtUtc = "";
        public long voiceOrdinal;
        public int? voiceFiles;
        public int? voiceMatched;
        public int? voiceMissing;
        public int? voiceDifferent;
        public int? voiceUnreadable;
        public string voiceNote = "正在读取语音状态…";
        public string readAtUtc = "";
        /// <summary>
        /// Every field is a value type, an immutable string or an array that is only ever replaced,
        /// so the copy shares nothing that changes under the original.
        /// </summary>
        internal ReadOnlySnapshot Copy() { return (ReadOnlySnapshot)MemberwiseClone(); }
    }
}
