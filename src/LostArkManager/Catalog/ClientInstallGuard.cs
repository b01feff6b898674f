/*
 * Decides whether a client folder may have its font file replaced now. The folder must be a local
 * absolute directory with no reparse point on it or above it and must hold EFGame; its
 * Binaries\Win64\LOSTARK.exe must hash to one of the client fingerprints the embedded catalog's
 * font gate pins; EFGame\font.lpk, when present, must be a plain file with exactly one link; no
 * game or launcher process may be running; and EFGame must be writable, shown by creating and
 * deleting a probe file. Each check that fails throws with a Chinese message; a pass returns the
 * client's paths and the write capability seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Catalog
{
    internal sealed class ClientInstallGuard
    {
        /// <summary>The process names the voice preflight also blocks on: the client and its launchers.</summary>
        private static readonly string[] BlockingProcessNames =
            new string[] { "LOSTARK", "LOSTARKLauncher", "GameCenter", "GameCenterMailRu", "VK", "VKPlay", "MYGAMES", "MRAC" };

        private readonly IClientProcessProvider processes;
        private readonly ClientInstallGuardHooks hooks;
        /// <summary>The gate's fingerprints, read from the embedded catalog by the first check.</summary>
        private IList<string> fingerprints;

        public ClientInstallGuard() : this(new RuntimeClientProcessProvider(), null) { }

        internal ClientInstallGuard(IClientProcessProvider processes, ClientInstallGuardHooks hooks)
        {
            if (processes == null) throw new ArgumentNullException("processes");
            this.processes = processes;
            this.hooks = hooks ?? new ClientInstallGuardHooks();
        }

        internal ClientInstallGuardResult ValidateForInstall(string explicitClientRoot)
        {
            fingerprints = LoadFingerprints();
            return Validate(explicitClientRoot);
        }

        /// <summary>Repeats every check; the catalog read by an earlier check is reused.</summary>
        internal ClientInstallGuardResult ValidateImmediatelyBeforeReplace(string explicitClientRoot)
        {
            if (fingerprints == null) fingerprints = LoadFingerprints();
            return Validate(explicitClientRoot);
        }

        private ClientInstallGuardResult Validate(string explicitClientRoot)
        {
            string root = SelfUpdatePathSafety.RequireLocalAbsoluteShape(explicitClientRoot, "游戏目录");
            if (!Directory.Exists(root)) throw new InvalidDataException("游戏目录不存在：" + root);
            string efGame = Path.Combine(root, "EFGame");
            if (!Directory.Exists(efGame)) throw new InvalidDataException("游戏目录缺少 EFGame：" + root);
            // The walk from EFGame covers the client root and every folder above it.
            RequireNoReparse(efGame, "游戏目录");
            RequireFingerprint(root);
            string target = Path.Combine(efGame, "font.lpk");
            RequirePlainTarget(target);
            RequireNoGameProcess();
            int error;
            ClientDirectoryWriteCapability capability = WriteCapability(efGame, out error);
            if (capability != ClientDirectoryWriteCapability.Granted)
                throw new InvalidOperationException("EFGame 目录不可写入（" + (capability == ClientDirectoryWriteCapability.Denied ? "拒绝访问" : "无法判定") + "，错误码 " + error + "）：" + efGame);
            return new ClientInstallGuardResult { ClientRoot = root, EfGameDirectory = efGame, FontTargetPath = target, EfGameWriteCapability = capability, EfGameWriteCapabilityError = error };
        }

        private static IList<string> LoadFingerprints()
        {
            byte[] bytes;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(CatalogV3Loader.ResourceName))
            {
                if (stream == null) throw new InvalidDataException("内置 catalog 缺失");
                using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); bytes = memory.ToArray(); }
            }
            return CatalogV3Loader.ValidatePinnedEmbedded(bytes).FontClientGate.Fingerprints;
        }

        private void RequireNoReparse(string path, string label)
        {
            for (DirectoryInfo directory = new DirectoryInfo(path); directory != null; directory = directory.Parent)
            {
                if ((directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) || Forced(directory.FullName))
                    throw new InvalidDataException(label + " 包含重解析点：" + directory.FullName);
            }
        }

        /// <summary>The client build must be one the font gate pins: the uppercase SHA-256 of its LOSTARK.exe.</summary>
        private void RequireFingerprint(string root)
        {
            string exe = Path.Combine(root, "Binaries", "Win64", "LOSTARK.exe");
            if (!File.Exists(exe)) throw new InvalidDataException("未找到游戏主程序：" + exe);
            if ((File.GetAttributes(exe) & FileAttributes.ReparsePoint) != 0 || Forced(exe)) throw new InvalidDataException("游戏主程序是重解析点：" + exe);
            string sha = SelfUpdateAtomicFile.Sha256OfFile(exe);
            if (!fingerprints.Contains(sha)) throw new InvalidDataException("游戏客户端版本不在字体兼容范围内，未写入（指纹 " + sha + "）");
        }

        private void RequirePlainTarget(string target)
        {
            if (!File.Exists(target))
            {
                if (Directory.Exists(target)) throw new InvalidDataException("字体目标不是普通文件：" + target);
                return;
            }
            if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0 || Forced(target)) throw new InvalidDataException("字体目标是重解析点：" + target);
            int? links = hooks.HardLinkCountOverride == null ? null : hooks.HardLinkCountOverride(target);
            if (links.HasValue)
            {
                if (links.Value != 1) throw new InvalidDataException("字体目标存在多个硬链接：" + target);
                return;
            }
            try
            {
                using (FileStream stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    NativeFileSafety.ValidateOpenFile(stream, target, "字体目标");
            }
            catch (IOException ex) { throw new InvalidDataException("字体目标不是普通单链接文件：" + ex.Message, ex); }
        }

        private void RequireNoGameProcess()
        {
            foreach (ClientProcessSnapshot process in processes.EnumerateProcesses())
                foreach (string name in BlockingProcessNames)
                    if (string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("游戏或启动器正在运行（" + process.ProcessName + "），请退出后再试；未写入。");
        }

        /// <summary>
        /// Creates a probe file that is deleted when closed. Access denied means Denied; any other
        /// IO error means Indeterminate. The error is the Win32 code in the low 16 bits of the HResult.
        /// </summary>
        private ClientDirectoryWriteCapability WriteCapability(string efGame, out int error)
        {
            error = 0;
            ClientDirectoryWriteCapability? forced = hooks.DirectoryWriteCapabilityOverride == null ? null : hooks.DirectoryWriteCapabilityOverride(efGame);
            if (forced.HasValue) return forced.Value;
            string probe = Path.Combine(efGame, ".bribetro-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                return ClientDirectoryWriteCapability.Granted;
            }
            catch (UnauthorizedAccessException ex) { error = ex.HResult & 0xFFFF; return ClientDirectoryWriteCapability.Denied; }
            catch (IOException ex) { error = ex.HResult & 0xFFFF; return ClientDirectoryWriteCapability.Indeterminate; }
        }

        private bool Forced(string path) { return hooks.TreatAsReparsePoint != null && hooks.TreatAsReparsePoint(Path.GetFullPath(path)); }
    }
}
