/*
 * Decides whether a signed voice manifest envelope can be trusted by checking it against every
 * record already saved. Two directories are read, one under the user's local data and one under
 * the prototype root, and each may hold a state file and a saved envelope. Evidence requires that
 * one ordinal never maps to two payload hashes. Verify uses the highest ordinal as the floor,
 * Accept saves into the prototype directory and rereads it, and ReadEffectiveManifest returns a
 * saved envelope that still meets that floor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Bribetro.LostArkManager;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Bribetro.UI2Prototype
{
    sealed class PrototypeVoiceTrust
    {
        sealed class Seen { internal long Ordinal; internal string Sha; }
        readonly string formal;
        readonly string local;
        readonly VoiceManifestRsaPublicKey key;
        internal PrototypeVoiceTrust(string localData, string prototypeRoot, VoiceManifestRsaPublicKey publicKey)
        {
            formal = Path.Combine(localData, "BRIBETRO", "LostArkManager", "voice-update");
            local = Path.Combine(prototypeRoot, "runtime-data", "voice", "voice-update");
            key = publicKey;
        }
        /// <summary>
        /// Returns null only when the file or its folder is missing; any other problem throws. The
        /// file is capped at 4096 bytes and must have exactly four keys, a schema version written
        /// as 1, and an ordinal of bare digits no lower than the fixed minimum.
        /// </summary>
        Seen ReadState(string directory)
        {
            var p = Path.Combine(directory, "state.v2.json");
            try
            {
                var o = StrictJsonParser.ParseUtf8(ReadOnlyStateReader.ReadSmall(p, 4096), 4096) as Dictionary<string, object>;
                if (o == null || o.Count != 4 || !o.ContainsKey("schemaVersion") || !o.ContainsKey("highestSeenOrdinal") || !o.ContainsKey("payloadSha256") || !o.ContainsKey("version")) throw new InvalidDataException("语音可信状态格式无效");
                var schema = o["schemaVersion"] as JsonNumber; var ordinal = o["highestSeenOrdinal"] as JsonNumber; long value;
                if (schema == null || schema.Raw != "1" || ordinal == null || !ordinal.IsInteger || !long.TryParse(ordinal.Raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value) || value < VoiceManifestTrustAnchorV2.EmbeddedBaselineOrdinal || !(o["version"] is string)) throw new InvalidDataException("语音可信序号无效");
                string sha = o["payloadSha256"] as string; FontUpdateHashPolicy.ValidateSha256(sha, "voice-state.payloadSha256");
                return new Seen { Ordinal = value, Sha = sha };
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        List<Seen> Evidence()
        {
            var result = new List<Seen>();
            foreach (var directory in new[] { formal, local })
            {
                var state = ReadState(directory);
                if (state != null) result.Add(state);
                try
                {
                    var file = Path.Combine(directory, "manifest.v2.envelope.json");
                    byte[] envelope = ReadOnlyStateReader.ReadSmall(file, SignedVoiceManifestV2Verifier.MaximumEnvelopeBytes);
                    // Each envelope is verified with its own directory's state ordinal as the
                    // floor. If it has the same ordinal as that state but a different hash, this
                    // throws instead of skipping it.
                    var manifest = SignedVoiceManifestV2Verifier.Verify(envelope, key, DateTimeOffset.UtcNow, Math.Max(VoiceManifestTrustAnchorV2.EmbeddedBaselineOrdinal, state == null ? 0L : state.Ordinal));
                    if (state != null && manifest.Ordinal == state.Ordinal && manifest.PayloadSha256 != state.Sha) throw new InvalidDataException("本地同序号语音清单身份冲突");
                    result.Add(new Seen { Ordinal = manifest.Ordinal, Sha = manifest.PayloadSha256 });
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
            // Across both directories, every ordinal must carry one hash, so the two directories
            // cannot disagree about the same ordinal.
            foreach (var group in result.GroupBy(x => x.Ordinal))
                if (group.Select(x => x.Sha).Distinct().Count() != 1) throw new InvalidDataException("既有记录与应用语音可信状态冲突");
            return result;
        }
        internal VoiceManifestV2 Verify(byte[] envelope)
        {
            var evidence = Evidence();
            // The floor is the highest ordinal in the evidence and is never below the fixed
            // minimum. With no records at all, it is the minimum itself.
            long floor = evidence.Select(x => x.Ordinal).Concat(new long[] { VoiceManifestTrustAnchorV2.EmbeddedBaselineOrdinal }).Max();
            var manifest = SignedVoiceManifestV2Verifier.Verify(envelope, key, DateTimeOffset.UtcNow, floor);
            if (evidence.Any(x => x.Ordinal == manifest.Ordinal && x.Sha != manifest.PayloadSha256)) throw new InvalidDataException("同序号语音清单身份不一致");
            return manifest;
        }
        internal VoiceManifestV2 Accept(byte[] envelope)
        {
            // Climbs to the nearest existing ancestor of the prototype directory, so the directory
            // check still runs before that folder is first created.
            var manifest = Verify(envelope); string parent = local; while (!Directory.Exists(parent)) parent = Path.GetDirectoryName(parent);
            ReadOnlyStateReader.RequireDirectory(parent);
            if (!new VoiceManifestV2Store(local).Save(envelope, manifest)) throw new IOException("无法保存应用语音可信状态");
            // Reading back and verifying again catches a save that stored something other than the
            // accepted envelope. By now the saved copy is itself part of the evidence.
            var saved = Verify(ReadOnlyStateReader.ReadSmall(Path.Combine(local, "manifest.v2.envelope.json"), SignedVoiceManifestV2Verifier.MaximumEnvelopeBytes));
            if (saved.PayloadSha256 != manifest.PayloadSha256) throw new IOException("语音清单保存后复核失败");
            return manifest;
        }
        internal VoiceManifestV2 ReadEffectiveManifest()
        {
            var evidence = Evidence();
            long floor = evidence.Select(x => x.Ordinal).Concat(new long[] { VoiceManifestTrustAnchorV2.EmbeddedBaselineOrdinal }).Max();
            // The prototype directory is tried first. The first verification uses only the fixed
            // minimum, so an older envelope is skipped instead of throwing. Only one at or above
            // the evidence floor is fully verified and returned.
            foreach (var directory in new[] { local, formal })
            {
                byte[] envelope;
                try { envelope = ReadOnlyStateReader.ReadSmall(Path.Combine(directory, "manifest.v2.envelope.json"), SignedVoiceManifestV2Verifier.MaximumEnvelopeBytes); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                var parsed = SignedVoiceManifestV2Verifier.Verify(envelope, key, DateTimeOffset.UtcNow, VoiceManifestTrustAnchorV2.EmbeddedBaselineOrdinal);
                if (parsed.Ordinal >= floor) return Verify(envelope);
            }
            throw new InvalidDataException("没有达到已验证序号的有效语音清单；不会回退到历史清单。");
        }
    }
}
