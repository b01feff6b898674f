/*
 * Enforces a fixed production policy before any font download, font install or game file
 * replacement. CatalogV3InstallAdapter re-checks the whole pinned catalog on every call. Only then
 * does it build a download spec, install spec, transaction or known-hash set, and only from
 * component objects held by that same catalog. CatalogV3FontMutationGuard, built into each
 * production transaction, repeats the pin and client checks just before a file is replaced and
 * confirms the target is the client's font path. RuntimeClientProcessProvider turns running
 * processes into plain snapshots, and the remaining classes only carry data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;

namespace Bribetro.LostArkManager.Catalog
{
    /// <summary>
    /// Holds one catalog and one client guard for its whole lifetime; both are required.
    /// </summary>
    internal sealed class CatalogV3FontMutationGuard : IFontInstallMutationGuard
    {
        private readonly InstallCatalogV3 catalog;
        private readonly ClientInstallGuard clientGuard;

        /// <summary>
        /// Uses a fresh client guard when none is given.
        /// </summary>
        internal CatalogV3FontMutationGuard(InstallCatalogV3 catalog) : this(catalog, new ClientInstallGuard()) { }
        internal CatalogV3FontMutationGuard(InstallCatalogV3 catalog, ClientInstallGuard guard)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (guard == null) throw new ArgumentNullException("guard");
            this.catalog = catalog;
            clientGuard = guard;
        }

        public void ValidateImmediatelyBeforeReplace(FontInstallReplaceKind replaceKind, string explicitClientRoot, string targetPath)
        {
            // Only the four listed kinds pass. Any other value, including one added to the enum
            // later, is rejected until it is named here.
            if (replaceKind != FontInstallReplaceKind.Install && replaceKind != FontInstallReplaceKind.Restore && replaceKind != FontInstallReplaceKind.AutomaticRollback && replaceKind != FontInstallReplaceKind.RollbackRecovery) throw new InvalidDataException("未知字体替换类型，拒绝写入");
            // The pin is checked again at write time, not only when the transaction was created.
            CatalogV3Loader.RequirePinnedForProduction(catalog);
            ClientInstallGuardResult result = clientGuard.ValidateImmediatelyBeforeReplace(explicitClientRoot);
            // Both paths are made absolute and compared case-insensitively. A relative or
            // differently cased spelling of the same file therefore passes, while any other file
            // is refused.
            if (!string.Equals(Path.GetFullPath(result.FontTargetPath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("事务目标与客户端门固定 font-main 目标不一致");
        }
    }

    internal static class CatalogV3InstallAdapter
    {
        /// <summary>
        /// The catalog is validated before the client directory is inspected.
        /// </summary>
        internal static ClientInstallGuardResult ValidateClientForFontInstall(InstallCatalogV3 catalog, string explicitClientRoot) { ValidateProductionCatalog(catalog); return new ClientInstallGuard().ValidateForInstall(explicitClientRoot); }

        internal static DownloadSpec ToDownloadSpec(InstallCatalogV3 catalog, InstallComponentV3 component)
        {
            ValidateProductionCatalog(catalog);
            // Reference equality means a component with the right id but built outside this
            // catalog is refused.
            ValidateDownloadComponentMembership(catalog, component);
            if (component == null) throw new ArgumentNullException("component");
            // The voice component also passes this gate, because production validation requires it
            // to be download-enabled and published.
            if (!component.DownloadEnabled || !string.Equals(component.Availability, "published", StringComparison.Ordinal)) throw new InvalidDataException(component.Id + " 未通过下载发布门");
            return new DownloadSpec { ComponentId = component.Id, Label = component.Label, Url = component.DeliveryUrl.AbsoluteUri, FileName = component.DeliveryFileName, ExpectedBytes = component.DownloadBytes, ExpectedSha256 = component.DownloadSha256 };
        }

        /// <summary>
        /// Marked as an error, so any call fails to compile; at run time it throws regardless.
        /// </summary>
        [Obsolete("生产下载 spec 必须同时提供 ValidatePinnedEmbedded 签发的 catalog", true)]
        internal static DownloadSpec ToDownloadSpec(InstallComponentV3 component) { throw new InvalidOperationException("禁止在没有 pinned catalog capability 时构造下载 spec"); }

        internal static FontInstallSpec ToFontInstallSpec(InstallCatalogV3 catalog, InstallComponentV3 component, string explicitClientRoot)
        {
            ValidateProductionCatalog(catalog);
            ValidateFontInstallComponent(catalog, component);
            // Size and hash come from the download identity, which validation has made equal to
            // the content identity.
            return new FontInstallSpec { ClientRoot = explicitClientRoot, CacheRoot = CachePathPolicy.GetDefaultRoot(), CacheFileName = component.DeliveryFileName, ExpectedBytes = component.DownloadBytes, ExpectedSha256 = component.DownloadSha256 };
        }

        internal static FontInstallTransaction CreateProductionTransaction(InstallCatalogV3 catalog, FontKnownSet knownSet)
        {
            ValidateProductionCatalog(catalog);
            // The guard receives the same catalog, so each replace re-checks the catalog this
            // transaction was built from.
            return new FontInstallTransaction(new CatalogV3FontMutationGuard(catalog), knownSet);
        }

        /// <summary>
        /// The known set holds the download hashes of exactly the two font components.
        /// </summary>
        internal static FontKnownSet EmbeddedFontHistory(InstallCatalogV3 catalog) { ValidateProductionCatalog(catalog); return new FontKnownSet(new[] { catalog.Get("font-zh-cn").DownloadSha256, catalog.Get("font-zh-tw").DownloadSha256 }); }

        private static void ValidateFontInstallComponent(InstallCatalogV3 catalog, InstallComponentV3 component)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (component == null) throw new ArgumentNullException("component");
            // A catalog that does not allow game writes limited to the font target refuses every
            // font component.
            if (!catalog.GameWritesAllowed || !string.Equals(catalog.GameWriteScope, "font-target-only", StringComparison.Ordinal)) throw new InvalidDataException("catalog 未授权固定字体目标写入");
            if (!string.Equals(component.Id, "font-zh-cn", StringComparison.Ordinal) && !string.Equals(component.Id, "font-zh-tw", StringComparison.Ordinal)) throw new InvalidDataException("只允许两个固定字体组件 id");
            // An equal-looking copy is rejected; the component must be the very object the catalog
            // returns for its id.
            if (!object.ReferenceEquals(catalog.Get(component.Id), component)) throw new InvalidDataException("字体组件不是已验证 catalog 中的固定对象");
            if (!string.Equals(component.Type, "font", StringComparison.Ordinal) || !string.Equals(component.Availability, "published", StringComparison.Ordinal) || !component.DownloadEnabled || !component.InstallEnabled) throw new InvalidDataException("组件未通过字体安装门");
            // Binds the component to the catalog's current client gate profile.
            if (!string.Equals(component.InstallGateId, catalog.FontClientGate.ProfileId, StringComparison.Ordinal)) throw new InvalidDataException("字体组件未绑定当前客户端兼容门");
            if (!string.Equals(component.TargetKey, "font-main", StringComparison.Ordinal) || !string.Equals(component.Adapter, "font-single-file-v1", StringComparison.Ordinal)) throw new InvalidDataException("字体组件目标适配器不受支持");
            if (!string.Equals(component.ArchiveFormat, "raw", StringComparison.Ordinal) || !string.Equals(component.DeliveryFileName, "font.lpk", StringComparison.Ordinal)) throw new InvalidDataException("字体交付对象必须是固定 raw font.lpk");
            // Because the format is raw, the delivered file is installed as it is, so its size and
            // hash must equal the content size and hash.
            if (component.ContentBytes != component.DownloadBytes || !string.Equals(component.ContentSha256, component.DownloadSha256, StringComparison.Ordinal)) throw new InvalidDataException("字体内容身份与交付身份不一致");
        }

        private static void ValidateDownloadComponentMembership(InstallCatalogV3 catalog, InstallComponentV3 component)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (component == null) throw new ArgumentNullException("component");
            // Checks membership only; publish and enable flags are left to the caller.
            if (!object.ReferenceEquals(catalog.Get(component.Id), component)) throw new InvalidDataException("下载组件不是 pinned catalog 中的固定对象");
        }

        private static void ValidateProductionCatalog(InstallCatalogV3 catalog)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            // The pin is checked before any policy field is read.
            CatalogV3Loader.RequirePinnedForProduction(catalog);
            // Every policy value must match exactly. For example, a revision other than 2, or
            // allowing remote catalog updates, rejects every operation that depends on this check.
            if (!string.Equals(catalog.CatalogId, "bribetro-lostark-manager", StringComparison.Ordinal) || catalog.Revision != 2 || !string.Equals(catalog.ExecutionPolicy, "download-cache-and-font-install", StringComparison.Ordinal) || !catalog.NetworkAccessAllowed || !catalog.GameWritesAllowed || !string.Equals(catalog.GameWriteScope, "font-target-only", StringComparison.Ordinal) || catalog.RemoteCatalogUpdatesAllowed || catalog.AuthenticodeRequiredForInstall || !string.Equals(catalog.AuthenticodeStatus, "unsigned", StringComparison.Ordinal) || !string.Equals(catalog.CatalogTrustMode, "embedded-sha256-pin", StringComparison.Ordinal) || !string.Equals(catalog.UnsignedInstallNotice, "当前构建未使用 Authenticode 签名；安装字体前必须由用户确认。", StringComparison.Ordinal)) throw new InvalidDataException("Phase2c production catalog 策略不符合固定安全边界");
            // The client gate must be pinned to exactly three fingerprints and must not claim
            // voice runtime compatibility.
            if (catalog.FontClientGate == null || !string.Equals(catalog.FontClientGate.ProfileId, "ru291-2026-08-14", StringComparison.Ordinal) || !string.Equals(catalog.FontClientGate.Region, "RU", StringComparison.Ordinal) || !catalog.FontClientGate.RequiredForFontInstall || !string.Equals(catalog.FontClientGate.VerificationState, "fingerprints-pinned", StringComparison.Ordinal) || catalog.FontClientGate.VoiceRuntimeCompatibilityClaimed || catalog.FontClientGate.Fingerprints.Count != 3) throw new InvalidDataException("字体客户端兼容门不符合固定 RU291 策略");
            // Requires exactly three components: the two fonts validated next and the voice entry.
            if (catalog.Components.Count != 3) throw new InvalidDataException("生产 catalog 必须恰好包含三个固定组件");
            ValidateFontInstallComponent(catalog, catalog.Get("font-zh-cn")); ValidateFontInstallComponent(catalog, catalog.Get("font-zh-tw"));
            // The voice entry must stay download-only: download enabled, install disabled, and its
            // type, locale, gate, target, adapter, identity kind and zip format fixed.
            InstallComponentV3 voice = catalog.Get("voice-ko"); if (!voice.DownloadEnabled || voice.InstallEnabled || !string.Equals(voice.Availability, "published", StringComparison.Ordinal) || !string.Equals(voice.Type, "voice", StringComparison.Ordinal) || !string.Equals(voice.Locale, "ko", StringComparison.Ordinal) || !string.Equals(voice.InstallGateId, "none-unverified", StringComparison.Ordinal) || !string.Equals(voice.TargetKey, "voice-russian", StringComparison.Ordinal) || !string.Equals(voice.Adapter, "voice-v5-transaction", StringComparison.Ordinal) || !string.Equals(voice.ContentIdentityKind, "file-set-composite-sha256", StringComparison.Ordinal) || !string.Equals(voice.ArchiveFormat, "zip", StringComparison.Ordinal)) throw new InvalidDataException("语音组件必须保持仅下载、禁止安装");
        }
    }

    /// <summary>
    /// A plain copy of a process id and name, so no process handle outlives enumeration.
    /// </summary>
    internal sealed class ClientProcessSnapshot { internal int ProcessId; internal string ProcessName; }

    internal sealed class RuntimeClientProcessProvider : IClientProcessProvider
    {
        public IEnumerable<ClientProcessSnapshot> EnumerateProcesses()
        {
            List<ClientProcessSnapshot> snapshots = new List<ClientProcessSnapshot>();
            Process[] found = Process.GetProcesses();
            // A process that exits before its id or name is read throws InvalidOperationException
            // and is skipped. Each handle is disposed in the finally whether or not it was copied.
            // On any other exception, every handle is disposed before rethrowing.
            try { foreach (Process process in found) try { snapshots.Add(new ClientProcessSnapshot { ProcessId = process.Id, ProcessName = process.ProcessName }); } catch (InvalidOperationException) { } finally { process.Dispose(); } }
            catch { foreach (Process process in found) { try { process.Dispose(); } catch { } } throw; }
            return snapshots;
        }
    }

    /// <summary>
    /// Holds the results of a client check. FontTargetPath is the path the mutation guard compares
    /// against the transaction target.
    /// </summary>
    internal sealed class ClientInstallGuardResult { internal string ClientRoot, EfGameDirectory, FontTargetPath; internal ClientDirectoryWriteCapability EfGameWriteCapability; internal int EfGameWriteCapabilityError; }

    /// <summary>
    /// Holds optional per-check delegates; each field starts null.
    /// </summary>
    internal sealed class ClientInstallGuardHooks
    {
        internal Func<string, bool> TreatAsReparsePoint;
        internal Func<string, int?> HardLinkCountOverride;
        internal Func<string, ClientDirectoryWriteCapability?> DirectoryWriteCapabilityOverride;
    }
}
