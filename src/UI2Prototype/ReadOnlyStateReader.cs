/*
 * Reads the game installation state in stages and publishes progressive snapshots: Read locates or
 * validates the game folder, ReadFont identifies the installed font file, and ReadVoice verifies
 * voice files against a signed manifest. Each stage fills one shared ReadOnlySnapshot and
 * publishes a Copy of it. The current() callback is checked between stages, so a superseded read
 * stops without publishing further. If the folder cannot be confirmed, Unavailable marks font and
 * voice as Unknown and the read ends early. The path helpers reject files where folders are
 * expected, folders where files are expected, and reparse-point files before anything is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Bribetro.UI2Prototype {

/// <summary>
/// Holds only the local-data root and an optional manifest provider, while per-read results live in
/// the snapshot, so one instance can serve repeated reads serialized by scanLock.
/// </summary>
sealed class ReadOnlyStateReader {
    readonly string localData;
    /// <summary>
    /// When set, ReadVoiceManifest returns this provider's manifest instead of reading and
    /// verifying one from disk.
    /// </summary>
    readonly Func<Bribetro.LostArkManager.VoiceInstall.VoiceManifestV2> effectiveVoiceManifest;
    /// <summary>
    /// Serializes Read so two scans never interleave their publish calls.
    /// </summary>
    readonly object scanLock = new object();

    internal ReadOnlyStateReader(string localData)
        : this(localData, null) { }

    internal ReadOnlyStateReader(string localData,
        Func<Bribetro.LostArkManager.VoiceInstall.VoiceManifestV2> effectiveVoiceManifest) {
        this.localData = localData;
        this.effectiveVoiceManifest = effectiveVoiceManifest;
    }
    /// <summary>
    /// Root of the tool's own saved state under localData; the folder setting, font baseline, voice
    /// manifest state and voice recovery data all resolve beneath it.
    /// </summary>
    string StateRoot {
        get {
            return Path.Combine(localData, "BRIBETRO",
                "LostArkManager");
        }
    }
    /// <summary>
    /// A null selectedRoot means the folder is discovered automatically, and a non-null one skips
    /// discovery and is validated directly. Once current() returns false, the read returns without
    /// publishing anything more.
    /// </summary>
    internal void Read(string selectedRoot,
                       int generation,
                       Func<bool> current,
                       Action<ReadOnlySnapshot> publish) {
        lock (scanLock) {
            if (!current()) return;
            var s = new ReadOnlySnapshot { generation = generation };
            try {
                if (selectedRoot == null) {
                    // Set by any hook that hits an access failure, so a discovery with no
                    // candidates can report ReadFailed instead of NotFound.
                    bool denied = false;
                    var hooks = new Bribetro.LostArkManager
                        .Startup.ClientRootDiscoveryHooks {
                        DirectoryExists = (p) => DiscoveryExists(p, true,
                            () => { denied = true; }),
                        FileExists = (p) => DiscoveryExists(p, false,
                            () => { denied = true; }),
                        GetAttributes = (p) => {
                            try {
                                return File.GetAttributes(p);
                            }
                            catch (UnauthorizedAccessException) {
                                denied = true;
                                throw;
                            }
                            catch (System.Security.SecurityException) {
                                denied = true;
                                throw;
                            }
                        },
                        ReadSmallFile = (p) => {
                            try {
                                return ReadSmall(p, 256 * 1024);
                            }
                            catch (FileNotFoundException) {
                                throw;
                            }
                            catch (DirectoryNotFoundException) {
                                throw;
                            }
                            catch (IOException) {
                                denied = true;
                                throw;
                            }
                            catch (UnauthorizedAccessException) {
                                denied = true;
                                throw;
                            }
                            catch (System.Security.SecurityException) {
                                denied = true;
                                throw;
                            }
                        }
                    };
                    // The saved folder setting is read only to detect an access failure, and its
                    // contents are discarded; a missing file or folder does not set denied.
                    try {
                        ReadSmall(Path.Combine(StateRoot, "Settings",
                            "client-root.v1"), 4096);
                    }
                    catch (FileNotFoundException) {
                    }
                    catch (DirectoryNotFoundException) {
                    }
                    catch (Exception) {
                        denied = true;
                    }
                    // Discovery receives a fixed default path, the registry and fixed-drive
                    // providers, and the hooks above.
                    var discovery =
                        new Bribetro.LostArkManager.Startup
                            .ClientRootDiscovery(localData,
                                @"C:\VK Play\LOST ARK",
                                new Bribetro.LostArkManager.Startup
                                    .RuntimeClientRootRegistryReader(),
                                new Bribetro.LostArkManager.Startup
                                    .RuntimeClientRootFixedDriveProvider(),
                                hooks).Discover();
                    // At most 32 candidate roots are kept.
                    s.candidates = discovery.Candidates.Select(c =>
                        c.ClientRoot).Take(32).ToArray();
                    // Only a single candidate is used automatically. Example: 0 candidates with
                    // denied set gives ReadFailed, 0 without it gives NotFound, and 2 give
                    // Multiple, each publishing an Unavailable snapshot and ending the read.
                    if (s.candidates.Length != 1) {
                        s.gameStatus = s.candidates.Length > 1
                            ? "Multiple" : (denied ? "ReadFailed" : "NotFound");
                        s.gameNote = s.candidates.Length > 1
                            ? "发现多个候选目录，请选择本次查看的目录。"
                            : (denied ? "部分候选目录无法读取，请手动选择。" : "未找到可用游戏目录，请手动选择。");
                        Unavailable(s);
                        publish(s.Copy());
                        return;
                    }
                    selectedRoot = s.candidates[0];
                }
                if (!current()) return;
                // Manual and discovered roots both pass through the same normalization and layout
                // checks.
                s.gamePath = Bribetro.LostArkManager.Startup
                    .ClientRootPathSafety.NormalizeLocalAbsolutePath(
                        selectedRoot, false);
                // The layout needs the root, its EFGame folder and the executable under
                // Binaries\Win64, and any miss throws into the catches below.
                RequireDirectory(s.gamePath);
                RequireDirectory(Path.Combine(s.gamePath, "EFGame"));
                RequireFile(Path.Combine(s.gamePath, "Binaries", "Win64",
                    "LOSTARK.exe"));
                s.gameStatus = "Found";
                s.gameNote = "仅作目录识别，尚未通过真实安装前检查；目录选择仅在本次会话有效。";
            }
            catch (FileNotFoundException) {
                s.gameStatus = "Invalid";
                s.gameNote = "所选目录缺少游戏布局标识，请重新选择。";
                Unavailable(s);
                publish(s.Copy());
                return;
            }
            catch (DirectoryNotFoundException) {
                s.gameStatus = "NotFound";
                s.gameNote = "所选目录或游戏子目录不存在。";
                Unavailable(s);
                publish(s.Copy());
                return;
            }
            catch (Exception e) {
                s.gameStatus = "ReadFailed";
                s.gameNote = "目录暂无法读取或路径不安全：" + e.Message;
                Unavailable(s);
                publish(s.Copy());
                return;
            }
            // The game stage is published before the slower font and voice stages; the final
            // publish sets reading to false and stamps readAtUtc in round-trip format.
            if (!current()) return;
            publish(s.Copy());
            ReadFont(s);
            if (!current()) return;
            publish(s.Copy());
            ReadVoice(s);
            if (!current()) return;
            s.reading = false;
            s.readAtUtc = DateTime.UtcNow.ToString("o");
            publish(s.Copy());
        }
    }
    /// <summary>
    /// Ends a read whose folder is unconfirmed: font and voice are reported as Unknown rather than
    /// missing, because neither was checked.
    /// </summary>
    static void Unavailable(ReadOnlySnapshot s) {
        s.reading = false;
        s.localizationStatus = "Unknown";
        s.voiceStatus = "Unknown";
        s.localizationNote = "游戏目录尚未确认，不能判断汉化状态。";
        s.voiceNote = "游戏目录尚未确认，暂无法确认语音状态。";
    }
    // Treat only access failures as inconclusive discovery evidence; plain
    // missing paths remain ordinary misses.
    static bool DiscoveryExists(
        string p,
        bool directory,
        Action denied) {
        // Returns true only when the path exists and its kind matches, so a file found where a
        // folder is wanted returns false without marking denied.
        try {
            var attributes = File.GetAttributes(p);
            bool isDirectory =
                (attributes & FileAttributes.Directory) != 0;
            return isDirectory == directory;
        }
        catch (FileNotFoundException) {
            return false;
        }
        catch (DirectoryNotFoundException) {
            return false;
        }
        catch (IOException) {
            denied();
            return false;
        }
        catch (UnauthorizedAccessException) {
            denied();
            return false;
        }
        catch (System.Security.SecurityException) {
            denied();
            return false;
        }
    }
    /// <summary>
    /// Throws DirectoryNotFoundException for a missing path, so callers classify it as NotFound,
    /// and IOException when the path is a file. The ancestor check in ClientRootPathSafety runs
    /// only after both tests pass.
    /// </summary>
    internal static void RequireDirectory(string path) {
        FileAttributes a;
        try { a = File.GetAttributes(path); }
        catch (FileNotFoundException) {
            throw new DirectoryNotFoundException("目录不存在：" + path);
        }
        if ((a & FileAttributes.Directory) == 0) throw new IOException("不是目录");
        Bribetro.LostArkManager.Startup.ClientRootPathSafety
            .EnsurePlainDirectoryAndAncestors(path);
    }
    /// <summary>
    /// Rejects folders and reparse points, then validates the parent folder; a missing file
    /// surfaces as the FileNotFoundException or DirectoryNotFoundException from GetAttributes.
    /// </summary>
    internal static void RequireFile(string path) {
        var a = File.GetAttributes(path);
        if ((a & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("不是普通文件");
        RequireDirectory(Path.GetDirectoryName(path));
    }
    /// <summary>
    /// Every bounded read goes through RequireFile first, so non-regular files are rejected before
    /// the read.
    /// </summary>
    internal static byte[] ReadSmall(string path, int maximum) {
        RequireFile(path);
        return Bribetro.LostArkManager.Startup.ClientRootPathSafety
            .ReadBoundedPlainFile(path, maximum);
    }
    /// <summary>
    /// Only EFGame\font.lpk is examined. A missing file gives Missing and any other failure gives
    /// ReadFailed; otherwise the status stays Unknown unless exactly one known version matches.
    /// </summary>
    internal void ReadFont(ReadOnlySnapshot s) {
        try {
            RequireFile(Path.Combine(s.gamePath, "EFGame", "font.lpk"));
            var local =
                Bribetro.LostArkManager.FontUpdate.FontLocalTarget.Read(s.gamePath);
            // An unknown root or a vanished file after the check above is raised as an I/O failure
            // and reported as ReadFailed.
            if (!local.ClientRootKnown || !local.Exists) {
                throw new IOException("文件被占用、不可读取或在读取期间变化");
            }
            s.fontBytes = local.Bytes;
            s.fontSha256 = local.Sha256;
            s.localizationStatus = "Unknown";
            s.localizationNote = "已读取目标文件，但语言与内容版本尚未识别。";
            // Each match records the id, the version and the note to show.
            var matches = new List<Tuple<string, string, string>>();
            var ids = new[] {
                "font-zh-cn",
                "font-zh-tw"
            };
            var baseline = Bribetro.LostArkManager.FontUpdate
                .FileFontUpdateStateStore.CreateForTest(Path.Combine(
                    StateRoot, "font-update")).Load();
            // First source: the tool's record of what it installed, compared by SHA-256 for both
            // language ids.
            foreach (var id in ids) {
                Bribetro.LostArkManager.FontUpdate
                    .InstalledFontUpdateSnapshot installed;
                if (baseline.TryGetInstalled(id, out installed) &&
                    installed.Sha256 == local.Sha256) {
                    matches.Add(Tuple.Create(id, installed.Version,
                        "已核对：游戏里的汉化文件和上次安装的一致。"));
                }
            }
            // Second source, used only when the install record yields nothing: the embedded
            // catalog, which must match both the hash and the byte count.
            if (matches.Count == 0) {
                foreach (var component in ReadPinnedFonts()) {
                    var identity =
                        (Dictionary<string, object>)component["contentIdentity"];
                    if ((string)identity["sha256"] == local.Sha256
                        && Convert.ToInt64(identity["bytes"]) == local.Bytes) {
                        matches.Add(Tuple.Create(
                            (string)component["id"], (string)component["version"],
                            "已核对：游戏里的汉化文件和一个已知的汉化版本一致。"));
                    }
                }
            }
            // One match alone decides language and version; font-zh-cn means simplified and any
            // other id means traditional. Example: both ids recorded with the same hash give two
            // matches, so the status stays Unknown with the ambiguity note.
            if (matches.Count == 1) {
                s.installedLanguage = matches[0].Item1 == "font-zh-cn"
                    ? "simplified" : "traditional";
                s.contentVersion = matches[0].Item2;
                s.localizationStatus = "Recognized";
                s.localizationNote = matches[0].Item3;
            } else if (matches.Count > 1) {
                s.localizationNote = "本地识别资料存在歧义，语言与版本尚未确认。";
            }
        }
        catch (FileNotFoundException) {
            s.localizationStatus = "Missing";
            s.localizationNote = "未找到 EFGame\\font.lpk；不能据此判断其他汉化文件。";
        }
        catch (Exception e) {
            s.localizationStatus = "ReadFailed";
            s.localizationNote = "目标文件读取失败，不能判断是否安装：" + e.Message;
        }
    }
    /// <summary>
    /// Loads the embedded catalog, compares its SHA-256 with a pinned value before parsing, and
    /// returns only components whose id starts with font-. Missing or altered data throws
    /// InvalidDataException, which ReadFont reports as ReadFailed.
    /// </summary>
    static IEnumerable<Dictionary<string, object>> ReadPinnedFonts() {
        using (Stream s = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(
                "Bribetro.ReadOnly.FontCatalog"))
        using (var ms = new MemoryStream()) {
            if (s == null) {
                throw new InvalidDataException("内置识别资料缺失");
            }
            s.CopyTo(ms);
            byte[] bytes = ms.ToArray();
            if (
                Bribetro.LostArkManager.VoiceInstall.SignedVoiceManifestV2Verifier
                    .Sha256Hex(bytes) !=
                "E127C9026455613D482D54AD966942820B74EB0CE0542EFB2701B34454FA7724"
            ) {
                throw new InvalidDataException("内置识别资料校验失败");
            }
            var catalog =
                new System.Web.Script.Serialization.
                    JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(
                        System.Text.Encoding.UTF8.GetString(bytes));
            // ToArray runs the casts and the filter now, so a malformed entry throws here rather
            // than during the caller's loop.
            return ((IEnumerable)catalog["components"]).Cast<
                Dictionary<string, object>>().Where(c =>
                ((string)c["id"]).StartsWith(
                    "font-", StringComparison.Ordinal)).ToArray();
        }
    }
    /// <summary>
    /// An injected provider wins outright. Otherwise the optional state file supplies a minimum
    /// ordinal and the last payload hash, and the on-disk envelope is verified against the built-in
    /// public key with that ordinal.
    /// </summary>
    internal Bribetro.LostArkManager.VoiceInstall
        .VoiceManifestV2 ReadVoiceManifest() {
        if (effectiveVoiceManifest != null) return effectiveVoiceManifest();
        string dir = Path.Combine(StateRoot, "voice-update");
        // Floor used when no state file exists; a state file may raise it but never lower it.
        long highest = Bribetro.LostArkManager.VoiceUpdate.VoiceManifestTrustAnchorV2.EmbeddedBaselineOrdinal;
        string payload = null;
        string statePath = Path.Combine(dir, "state.v2.json");
        // Only a missing state file or folder is ignored, and any other failure in this block
        // propagates to the caller.
        try {
            var fields = (Dictionary<string, object>)Bribetro
                .LostArkManager.Catalog.StrictJsonParser.ParseUtf8(
                    ReadSmall(statePath, 4096), 4096);
            var schema = fields["schemaVersion"] as
                Bribetro.LostArkManager.Catalog.JsonNumber;
            // schemaVersion must be the literal number 1, and no keys beyond the four listed may
            // appear. highestSeenOrdinal and payloadSha256 must also be present, because they are
            // indexed directly below.
            if (schema == null || schema.Raw != "1" ||
                fields.Keys.Any(k => k != "schemaVersion" &&
                    k != "highestSeenOrdinal" && k != "payloadSha256" &&
                    k != "version")) {
                throw new InvalidDataException("本地语音清单状态格式无效");
            }
            var ordinal = fields["highestSeenOrdinal"] as
                Bribetro.LostArkManager.Catalog.JsonNumber;
            long parsed;
            // NumberStyles.None accepts only plain digits, so a sign, spaces or an overflow fails,
            // and a value below the current floor is rejected too.
            if (ordinal == null || !ordinal.IsInteger ||
                !long.TryParse(ordinal.Raw, NumberStyles.None,
                    CultureInfo.InvariantCulture, out parsed) ||
                parsed < highest) {
                throw new InvalidDataException("本地语音清单序号状态无效");
            }
            highest = parsed;
            payload = fields["payloadSha256"] as string;
            Bribetro.LostArkManager.FontUpdate.FontUpdateHashPolicy
                .ValidateSha256(payload, "voice-state.payloadSha256");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        // The envelope is capped at 2 MiB and is read only after the state file, so highest
        // already holds the stored ordinal.
        var manifest = Bribetro.LostArkManager.VoiceInstall
            .SignedVoiceManifestV2Verifier.Verify(
            ReadSmall(Path.Combine(dir, "manifest.v2.envelope.json"),
                Bribetro.LostArkManager.VoiceInstall
                .SignedVoiceManifestV2Verifier.MaximumEnvelopeBytes),
            Bribetro.LostArkManager.VoiceUpdate
                .VoiceManifestTrustAnchorV2.CreatePublicKey(),
            DateTimeOffset.UtcNow, highest);
        // Two different payloads claiming the same ordinal are rejected; with no state file,
        // payload is null and this check is skipped.
        if (manifest.Ordinal == highest && payload != null &&
            payload != manifest.PayloadSha256)
            throw new InvalidDataException("同一序号的语音清单身份不一致");
        return manifest;
    }
    /// <summary>
    /// Clears the voice fields first, so a failed manifest leaves empty values rather than partial
    /// ones. A manifest failure gives Unavailable, while a later failure gives ReadFailed and keeps
    /// the manifest details already set.
    /// </summary>
    internal void ReadVoice(ReadOnlySnapshot s) {
        s.voiceVersion = s.voiceLanguage = s.voiceManifestSha256 =
            s.voiceIssuedAtUtc = "";
        s.voiceOrdinal = 0;
        s.voiceFiles = s.voiceMatched = s.voiceMissing = s.voiceDifferent =
            s.voiceUnreadable = null;
        Bribetro.LostArkManager.VoiceInstall.VoiceManifestV2 manifest;
        try {
            manifest = ReadVoiceManifest();
        }
        catch (Exception e) {
            // An absent/malformed local manifest is an unknown condition,
            // not permission to synthesize or infer voice state.
            s.voiceStatus = "Unavailable";
            s.voiceNote = "暂无法确认：本地可信语音清单缺失或重新验证失败。" + e.Message;
            return;
        }
        s.voiceIssuedAtUtc = manifest.IssuedAtUtc.ToString("o");
        s.voiceOrdinal = manifest.Ordinal;
        s.voiceVersion = manifest.Version;
        s.voiceManifestSha256 = manifest.PayloadSha256;
        s.voiceFiles = manifest.FileCount;
        try {
            var paths = Bribetro.LostArkManager.VoiceInstall
                .VoiceRecoveryPaths.ForExactStateRoot(
                Path.Combine(StateRoot, "voice",
                    Bribetro.LostArkManager.VoiceInstall
                        .VoiceRecoveryPaths.ClientKeyOf(s.gamePath)),
                s.gamePath);
            // A missing or non-directory Russian root fails the whole voice check as ReadFailed.
            RequireDirectory(paths.RussianRoot);
            // Pre-checks each live file: a missing one is left to the scanner, but a folder, a
            // reparse point or a bad parent aborts the check.
            foreach (var f in manifest.Files) {
                try { RequireFile(paths.LivePathFor(f.RelativePath)); }
                catch (FileNotFoundException) {
                    // Missing target is evaluated by VoiceScanner, not an
                    // immediate reader failure that erases the manifest.
                }
            }
            // The scanner runs in Verify mode with read-only metadata and cache policies, and the
            // recovery store and journal are opened with false.
            var scan = new
                Bribetro.LostArkManager.VoiceInstall.VoiceScanner(
                    new Bribetro.LostArkManager.VoiceInstall
                        .VoiceRecoveryStore(paths, false),
                    new Bribetro.LostArkManager.VoiceInstall
                        .VoiceRecoveryJournal(paths, false)).Scan(
                manifest,
                new
                    Bribetro.LostArkManager.VoiceInstall.VoiceScanOptions {
                        Mode = Bribetro.LostArkManager.VoiceInstall
                            .VoiceScanMode.Verify,
                        MetadataPolicy = Bribetro.LostArkManager.VoiceInstall
                            .VoiceMetadataPolicy.ReadOnly,
                        CachePolicy = Bribetro.LostArkManager.VoiceInstall
                            .VoiceCachePolicy.ReadOnly,
                        NowUtc = DateTime.UtcNow
                    });
            // Merges all scan lists and keeps the entries whose path is in the manifest, so an
            // entry listed twice or a file absent from every list makes the count differ from
            // FileCount.
            var items = scan.UpToDate.Concat(scan.ToDownload)
                .Concat(scan.ToUpdate)
                .Concat(scan.Conflicts).Where(i => manifest.Find(
                  i.RelativePath) != null).ToArray();
            s.voiceFiles = manifest.FileCount;
            // Conflicts and existing files without a hash count as unreadable. Matched needs both
            // hash and size to agree, so a file with the same hash but a different size is neither
            // matched nor different.
            s.voiceUnreadable = items.Count(i => i.Disposition ==
                Bribetro.LostArkManager.VoiceInstall.VoiceScanDisposition
                    .Conflict || (i.LiveExists &&
                    string.IsNullOrEmpty(i.LiveSha256)));
            s.voiceMatched = items.Count(i => i.LiveExists &&
                i.LiveSha256 == manifest.Find(i.RelativePath).Sha256 &&
                i.LiveBytes == manifest.Find(i.RelativePath).Bytes);
            s.voiceMissing = items.Count(i => !i.LiveExists &&
                i.Disposition == Bribetro.LostArkManager.VoiceInstall
                    .VoiceScanDisposition.ToDownload);
            s.voiceDifferent = items.Count(i => i.LiveExists &&
                !string.IsNullOrEmpty(i.LiveSha256) &&
                i.LiveSha256 != manifest.Find(i.RelativePath).Sha256);
            // Example: 10 manifest files with 9 matched and 1 missing give 10 items and no
            // unreadable ones, so the status is Different and the language stays unconfirmed. Any
            // unreadable file or count mismatch gives ReadFailed instead.
            bool allMatch = items.Length == manifest.FileCount &&
                s.voiceMatched == manifest.FileCount &&
                s.voiceUnreadable == 0 && s.voiceMissing == 0 &&
                s.voiceDifferent == 0;
            s.voiceStatus = s.voiceUnreadable > 0 ||
                items.Length != manifest.FileCount ? "ReadFailed"
                : (allMatch ? "Matched" : "Different");
            s.voiceLanguage = allMatch ? "韩语" : "尚未确认";
            s.voiceNote = "已核对你电脑上的语音文件。是否有新版本，请点「检查语音更新」。";
            // A stale manifest only prefixes the note and leaves the status unchanged.
            if (manifest.IsStale(DateTimeOffset.UtcNow))
                s.voiceNote = "本地清单已超过一年；" + s.voiceNote;
        }
        catch (Exception e) {
            s.voiceStatus = "ReadFailed";
            s.voiceNote = "语音读取失败，暂无法确认：" + e.Message;
        }
    }
}

}
