/*
 * Persists the last accepted v2 manifest envelope and a small state document holding the highest
 * ordinal seen, both inside one absolute directory. Save writes the envelope first and the state
 * second, each through VoiceRecoveryStore.AtomicWriteBytes. HighestSeenOrdinal reads the state
 * back. LoadVerified runs the full verifier again on the cached envelope instead of trusting the
 * bytes on disk. Read failures never escape either member: they collapse to 0, or to a null
 * manifest plus a reason string.
 */
namespace Bribetro.LostArkManager.VoiceUpdate {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using Bribetro.LostArkManager.Catalog;
    using Bribetro.LostArkManager.VoiceInstall;

    /// <summary>
    /// v2 清单的本地缓存：保存签名信封以及已见过的最高序号状态。
    /// </summary>
    internal sealed class VoiceManifestV2Store {
        /// <summary>
        /// A state file larger than 4096 bytes is treated as absent rather than parsed.
        /// </summary>
        private const int MaximumStateBytes = 4096;

        private readonly string directory;
        private readonly string envelopePath;
        private readonly string statePath;

        internal VoiceManifestV2Store(string exactDirectory) {
            // Relative paths are refused, so the cache location never depends on the process
            // working directory.
            if (string.IsNullOrWhiteSpace(exactDirectory) || !Path.IsPathRooted(exactDirectory)) {
                throw new ArgumentException("需要绝对目录", "exactDirectory");
            }
            // GetFullPath normalizes the path and the trailing separators are then trimmed, so
            // Directory always has one form no matter how the caller wrote it.
            directory = Path.GetFullPath(exactDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            envelopePath = Path.Combine(directory, "manifest.v2.envelope.json");
            statePath = Path.Combine(directory, "state.v2.json");
        }

        /// <summary>
        /// 生产环境存储；位于本地 BRIBETRO\LostArkManager\voice-update 下。
        /// </summary>
        internal static VoiceManifestV2Store CreateProduction() {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) {
                throw new InvalidOperationException("无法定位 LocalApplicationData");
            }
            return new VoiceManifestV2Store(Path.Combine(
                Path.Combine(Path.Combine(local, "BRIBETRO"), "LostArkManager"),
                "voice-update"));
        }

        internal string Directory {
            get { return directory; }
        }

        internal long HighestSeenOrdinal {
            get {
                // An unreadable, empty, oversized or malformed state yields 0, which the service's
                // own ordinal floor then outweighs. The file is read again on every access.
                if (!File.Exists(statePath)) {
                    return 0L;
                }
                try {
                    byte[] bytes = File.ReadAllBytes(statePath);
                    if (bytes.Length == 0 || bytes.Length > MaximumStateBytes) {
                        return 0L;
                    }
                    Dictionary<string, object> document = StrictJsonParser.ParseUtf8(
                        bytes, MaximumStateBytes) as Dictionary<string, object>;
                    if (document == null || !document.ContainsKey("highestSeenOrdinal")) {
                        return 0L;
                    }
                    JsonNumber number = document["highestSeenOrdinal"] as JsonNumber;
                    long value;
                    // NumberStyles.None admits only plain digits, so a sign, decimal point,
                    // exponent or whitespace in Raw gives 0. A value beyond Int64.MaxValue also
                    // fails the parse and gives 0.
                    if (number == null || !number.IsInteger || !Int64.TryParse(
                            number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out value)) {
                        return 0L;
                    }
                    return value;
                } catch (InvalidDataException) {
                    return 0L;
                } catch (IOException) {
                    return 0L;
                } catch (UnauthorizedAccessException) {
                    return 0L;
                }
            }
        }

        internal VoiceManifestV2 LoadVerified(
            VoiceManifestRsaPublicKey publicKey,
            DateTimeOffset nowUtc,
            long minimumOrdinal,
            out string reason) {
            // reason starts as missing and is overwritten for each outcome: ok, invalid: plus the
            // verifier message, io-error or access-denied.
            reason = "missing";
            if (!File.Exists(envelopePath)) {
                return null;
            }
            try {
                byte[] bytes = File.ReadAllBytes(envelopePath);
                // The cached bytes go through the same Verify call, with the caller's key, time
                // and ordinal floor, that a downloaded envelope goes through.
                VoiceManifestV2 manifest = SignedVoiceManifestV2Verifier.Verify(
                    bytes, publicKey, nowUtc, minimumOrdinal);
                reason = "ok";
                return manifest;
            } catch (InvalidDataException ex) {
                reason = "invalid:" + ex.Message;
                return null;
            } catch (IOException) {
                reason = "io-error";
                return null;
            } catch (UnauthorizedAccessException) {
                reason = "access-denied";
                return null;
            }
        }

        internal bool Save(byte[] envelope, VoiceManifestV2 manifest) {
            try {
                System.IO.Directory.CreateDirectory(directory);
                // The envelope is written before the state. If the state write then fails, the
                // method returns false, leaving the new envelope alongside the old highest ordinal
                // on disk.
                VoiceRecoveryStore.AtomicWriteBytes(envelopePath, envelope);
                StringBuilder state = new StringBuilder();
                // The state is built by hand as compact JSON with schemaVersion 1, the ordinal,
                // the payload hash and the version. Only highestSeenOrdinal is read back by this
                // class.
                state.Append("{\"schemaVersion\":1,\"highestSeenOrdinal\":")
                    .Append(manifest.Ordinal.ToString(CultureInfo.InvariantCulture));
                state.Append(",\"payloadSha256\":\"").Append(manifest.PayloadSha256);
                state.Append("\",\"version\":\"").Append(manifest.Version).Append("\"}");
                // Encoded as UTF-8 without a byte-order mark.
                VoiceRecoveryStore.AtomicWriteBytes(statePath, new UTF8Encoding(false).GetBytes(state.ToString()));
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }
    }
}
