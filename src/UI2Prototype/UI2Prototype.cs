/*
 * Locates a game client on disk and checks its voice files, in two independent parts.
 * VoiceSampleScope confines voice-pack preparation to one sample folder under a fixed root. It
 * keeps an open handle on every directory it walks and re-checks the whole tree before each
 * operation, and it supplies a manifest read from disk and a download transport that always
 * refuses, so preparation runs offline. VoiceSummaryProjection folds a verified preparation result
 * into the read-only snapshot shown to the user, or rejects the result when it no longer fits that
 * snapshot. ClientRootDiscovery builds an ordered, de-duplicated list of candidate client folders
 * from several sources, recording each rejected source as a diagnostic code instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.UI2Prototype
{
    /// <summary>
    /// Owns one prepared voice sample folder and the directory handles opened while checking it.
    /// Construct it, use AcquireOperation and CreatePreparation while it is alive, then Dispose it
    /// to release every handle.
    /// </summary>
    internal sealed class VoiceSampleScope : IDisposable
    {
        /// <summary>
        /// Native file open used only by Pin to obtain a directory handle that stays open until
        /// Dispose.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFileW", SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint mode,uint flags,IntPtr template);
        /// <summary>
        /// Parent folder of ClientRoot; it must sit directly inside the boundary's samples\voice
        /// folder.
        /// </summary>
        internal readonly string LabRoot;
        internal readonly string ClientRoot;
        /// <summary>
        /// StateRoot and CacheRoot are fixed subfolders of LabRoot; both must exist before the
        /// constructor succeeds.
        /// </summary>
        internal readonly string StateRoot;
        internal readonly string CacheRoot;
        internal readonly VoiceRecoveryPaths Paths;
        /// <summary>
        /// Normalized root with trailing separators removed; Pin stops climbing parents when it
        /// reaches this folder.
        /// </summary>
        private readonly string boundary;
        /// <summary>
        /// Open handles keyed by full directory path, compared case-insensitively, so repeated Pin
        /// calls on the same folder reuse the first handle.
        /// </summary>
        private readonly Dictionary<string,Microsoft.Win32.SafeHandles.SafeFileHandle> pins = new Dictionary<string,Microsoft.Win32.SafeHandles.SafeFileHandle>(StringComparer.OrdinalIgnoreCase);
        internal VoiceSampleScope(string root,string client)
        {
            // Only a drive-letter path is accepted, for example "D:\x" or "D:/x"; a relative path
            // or UNC path fails before any normalization.
            if (string.IsNullOrEmpty(client) || !Regex.IsMatch(client, @"\A[A-Za-z]:[\\/]"))
                throw new InvalidOperationException("VOICE_SAMPLE_PATH_REQUIRED");
            // Both paths are made absolute and trailing separators are trimmed, so the string
            // comparisons below do not depend on how the caller wrote them.
            boundary = Path.GetFullPath(root).TrimEnd('\\','/');
            ClientRoot = Path.GetFullPath(client).TrimEnd('\\','/');
            LabRoot = Path.GetDirectoryName(ClientRoot);
            // Example: with root "C:\r" and client "C:\r\samples\voice\lab-1\client", LabRoot is
            // "C:\r\samples\voice\lab-1". That passes because its parent is the expected folder,
            // its name is 1 to 24 letters, digits or hyphens, and the last segment is exactly
            // "client", compared case-sensitively. The raw client string is also checked for "."
            // or ".." segments and for segments ending in a dot or space, before normalization
            // could hide them.
            if (!string.Equals(Path.GetDirectoryName(LabRoot), Path.Combine(boundary,"samples","voice"), StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(Path.GetFileName(LabRoot), @"\A[a-zA-Z0-9-]{1,24}\z") ||
                Path.GetFileName(ClientRoot) != "client" ||
                client.Replace('/', '\\').Split('\\').Any(x => x == "." || x == ".." || x.EndsWith(".") || x.EndsWith(" ")))
                throw new InvalidOperationException("OUTSIDE_VOICE_SAMPLE");
            StateRoot = Path.Combine(LabRoot,"state");
            CacheRoot = Path.Combine(LabRoot,"cache");
            // Derives the recovery paths from the exact state folder; the RussianRoot it reports
            // is one of the folders required below.
            Paths = VoiceRecoveryPaths.ForExactStateRoot(StateRoot, ClientRoot);
            // If any check fails, Dispose releases every handle opened so far before the exception
            // propagates, so a failed construction leaves nothing open.
            try
            {
                // LabRoot is pinned and the whole tree is validated before the required subfolders
                // are checked one by one.
                Pin(LabRoot); Validate();
                foreach (var d in new[]{ClientRoot,Paths.RussianRoot,StateRoot,CacheRoot})
                {
                    if (!Directory.Exists(d)) throw new DirectoryNotFoundException("Prepared voice sample missing: "+d);
                    Pin(d);
                }
                // The game executable must be present under the sample client, or construction
                // fails.
                ReadOnlyStateReader.RequireFile(Path.Combine(ClientRoot,"Binaries","Win64","LOSTARK.exe"));
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Returns null when the voice-sample flag is absent. Otherwise the flag must appear
        /// exactly once, be followed by a value, and not be combined with any of the other listed
        /// mode flags. For example, { "--voice-sample-client", "X" } yields "X", while adding
        /// "--demo" throws.
        /// </summary>
        internal static string Parse(string[] args)
        {
            int i=Array.IndexOf(args,"--voice-sample-client"); if(i<0)return null;
            if(i+1>=args.Length||Array.LastIndexOf(args,"--voice-sample-client")!=i||args.Any(x=>new[]{"--sample-client","--demo","--self-test","--download-ui-test"}.Contains(x)))throw new InvalidOperationException("INVALID_VOICE_SAMPLE_CONTEXT");
            return args[i+1];
        }
        /// <summary>
        /// Depth-first walk of LabRoot that rejects any reparse point, pins every directory it
        /// visits, and opens every file for a safety check. With includeCache false, the subtree
        /// whose path equals CacheRoot is neither entered nor checked.
        /// </summary>
        internal void Validate(bool includeCache=true)
        {
            // Ancestors of LabRoot are checked once up front; the loop below then checks each
            // directory inside the tree.
            SampleInstallScope.RejectReparseAncestors(LabRoot);
            var stack=new Stack<string>(); stack.Push(LabRoot);
            while(stack.Count>0)
            {
                var d=stack.Pop();
                if((File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0)throw new IOException("VOICE_SAMPLE_REPARSE_REJECTED");
                Pin(d);
                foreach(string f in Directory.GetFiles(d))
                    if(Path.GetFileName(f)!="operation.lock")
                        using(var stream=new FileStream(f,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                            Bribetro.LostArkManager.Install.NativeFileSafety.ValidateOpenFile(stream,f,"隔离语音样本文件");
                foreach(string c in Directory.GetDirectories(d)) if(includeCache||!string.Equals(c,CacheRoot,StringComparison.OrdinalIgnoreCase))stack.Push(c);
            }
        }
        /// <summary>
        /// Opens and stores a handle for the path and each parent up to and including the boundary,
        /// skipping folders that already have a handle.
        /// </summary>
        private void Pin(string path)
        {
            SampleInstallScope.RejectReparseAncestors(path);
            for(var cur=new DirectoryInfo(path);cur!=null;cur=cur.Parent)
            {
                if(!pins.ContainsKey(cur.FullName))
                {
                    var h=CreateFile(cur.FullName,0x80u,0x3u,IntPtr.Zero,0x3u,0x02200000u,IntPtr.Zero);
                    // A failed open is disposed and reported as an IOException; handles already
                    // stored stay in pins until Dispose.
                    if(h.IsInvalid){h.Dispose();throw new IOException("Cannot pin voice sample directory");}
                    pins.Add(cur.FullName,h);
                }
                if(string.Equals(cur.FullName,boundary,StringComparison.OrdinalIgnoreCase))break;
            }
        }
        /// <summary>
        /// Returns an exclusive lock stream owned by the caller. While it is open, a second call
        /// fails to open the file. Because of DeleteOnClose, disposing the stream removes the lock
        /// file.
        /// </summary>
        internal FileStream AcquireOperation()
        {
            Validate();
            string path=Path.Combine(LabRoot,"operation.lock");
            Bribetro.LostArkManager.Download.CacheFileSafety.EnsureExistingFileIsSafe(path);
            return Bribetro.LostArkManager.Download.CacheFileSafety.OpenOrCreateVerified(path,FileAccess.ReadWrite,FileShare.None,512,FileOptions.DeleteOnClose);
        }
        /// <summary>
        /// Builds a preparation service that can use only this sample: a client selection fixed to
        /// ClientRoot, the manifest read from disk, a transport that refuses downloads, a public
        /// key read from the sample, and StateRoot whatever argument the state-root function
        /// receives.
        /// </summary>
        internal VoicePreparationService CreatePreparation()
        {
            Validate();
            string keyPath=Path.Combine(LabRoot,"sample-public-key.json");
            // The key file is capped at 4096 bytes before it is read, so an oversized file is
            // rejected without being loaded.
            if(new FileInfo(keyPath).Length>4096L)throw new InvalidDataException("SAMPLE_KEY_SIZE");
            var key=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(keyPath));
            // The JSON must hold exactly two string entries, modulus and exponent. Both are
            // Base64, and a bad encoding throws FormatException from the conversion below.
            if(key.Count!=2||!key.ContainsKey("modulus")||!key.ContainsKey("exponent"))throw new InvalidDataException("SAMPLE_PUBLIC_KEY_FORMAT");
            var trust=new VoiceManifestRsaPublicKey("bribetro-voice-update-rsa3072-v1",
                Convert.FromBase64String(key["modulus"]),Convert.FromBase64String(key["exponent"]));
            var manifest=new LocalManifest(this);
            return new VoicePreparationService(LabRoot,Path.Combine(LabRoot,"isolated-trust"),
                ()=>new InstallClientSelection(ClientRoot,1),manifest,()=>new NoNetwork(),trust,
                _=>StateRoot,CacheRoot);
        }
        /// <summary>
        /// Manifest source that re-validates the sample tree on every fetch and returns the raw
        /// bytes of the local envelope file.
        /// </summary>
        sealed class LocalManifest:IVoiceManifestV2Transport
        {
            readonly VoiceSampleScope scope;
            internal LocalManifest(VoiceSampleScope s){scope=s;}
            public byte[] Fetch(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                scope.Validate();
                string path=Path.Combine(scope.LabRoot,"sample-envelope.json");
                // Files over 1 MiB (1048576 bytes) are rejected before being read into memory.
                if(new FileInfo(path).Length>1048576L)throw new InvalidDataException("SAMPLE_MANIFEST_SIZE");
                return File.ReadAllBytes(path);
            }
        }
        /// <summary>
        /// Every download request throws, so preparation can succeed only with what is already in
        /// CacheRoot.
        /// </summary>
        sealed class NoNetwork:IDownloadTransport
        {
            public DownloadResponse Open(DownloadSpec spec,long resumeOffset,string ifRange,DownloadControl control)
            {throw new InvalidOperationException("隔离语音样本只复用已准备缓存，禁止联网下载");}
        }
        /// <summary>
        /// Releases every stored handle and clears the map, so a second call does nothing.
        /// </summary>
        public void Dispose(){foreach(var h in pins.Values)h.Dispose();pins.Clear();}
    }
    /// <summary>
    /// Converts voice-check results into snapshot fields. Both methods return a copy and leave
    /// their inputs unchanged.
    /// </summary>
    internal static class VoiceSummaryProjection
    {
        /// <summary>
        /// Returns null when the result does not belong to the current state: the snapshot is still
        /// reading, the game is not found, or the directory generation or client path differs. It
        /// also returns null for a status other than Verified or Conflict, missing or negative
        /// counts, a total of zero or less, an empty hash or check time, an older manifest ordinal,
        /// or the same ordinal with a different recorded hash. The last two rules stop an older
        /// result from overwriting a newer one.
        /// </summary>
        internal static ReadOnlySnapshot Apply(ReadOnlySnapshot current,VoicePreparationSnapshot verified)
        {
            if(current.reading||current.gameStatus!="Found"||current.generation!=verified.directoryGeneration||
                !string.Equals(current.gamePath,verified.clientRoot,StringComparison.OrdinalIgnoreCase)||
                (verified.checkStatus!="Verified"&&verified.checkStatus!="Conflict")||
                verified.totalFiles==null||verified.totalFiles<=0||verified.matchedFiles==null||verified.missingFiles==null||
                verified.differentFiles==null||verified.conflictFiles==null||verified.matchedFiles<0||verified.missingFiles<0||
                verified.differentFiles<0||verified.conflictFiles<0||string.IsNullOrEmpty(verified.manifestSha256)||
                string.IsNullOrEmpty(verified.checkedAtUtc)||verified.manifestOrdinal<current.voiceOrdinal||
                (verified.manifestOrdinal==current.voiceOrdinal && !string.IsNullOrEmpty(current.voiceManifestSha256) && current.voiceManifestSha256!=verified.manifestSha256))return null;
            var s=current.Copy();
            s.voiceVersion=verified.version;s.voiceIssuedAtUtc=verified.issuedAtUtc;
            s.voiceOrdinal=verified.manifestOrdinal;s.voiceManifestSha256=verified.manifestSha256;
            s.voiceFiles=verified.totalFiles;s.voiceMatched=verified.matchedFiles;s.voiceMissing=verified.missingFiles;
            s.voiceDifferent=verified.differentFiles;s.voiceUnreadable=verified.conflictFiles;
            // Conflict files are not part of this sum. Example: total 10 with 8 matched, 1 missing
            // and 1 different is complete; 9 matched with nothing missing or different is not,
            // because one file is unaccounted for.
            bool complete=verified.matchedFiles+verified.missingFiles+verified.differentFiles==verified.totalFiles;
            bool matched=complete &&
                verified.checkStatus=="Verified" && verified.matchedFiles==verified.totalFiles && verified.missingFiles==0 &&
                verified.differentFiles==0 && verified.conflictFiles==0;
            // Unreadable files, an incomplete tally or a Conflict status always give ReadFailed.
            // Otherwise every file must match with nothing missing or different for Matched, and
            // anything else is Different. Example: Verified, total 10, matched 8, missing 1,
            // different 1, conflict 0 gives Different.
            s.voiceStatus=verified.conflictFiles>0 || !complete || verified.checkStatus=="Conflict" ? "ReadFailed" : matched ? "Matched" : "Different";
            // The language is set to a confirmed value only when everything matched, and to an
            // unconfirmed label otherwise.
            s.voiceLanguage=matched?"韩语":"尚未确认";
            s.voiceNote="已按刚取得的更新信息，核对了你电脑上的语音文件。";
            return s;
        }
        /// <summary>
        /// Copies only the voice fields from voice onto a copy of current; game path, status and
        /// every other field come from current.
        /// </summary>
        internal static ReadOnlySnapshot MergeVoice(ReadOnlySnapshot current,ReadOnlySnapshot voice)
        {
            var s=current.Copy();
            s.voiceStatus=voice.voiceStatus;s.voiceVersion=voice.voiceVersion;s.voiceLanguage=voice.voiceLanguage;
            s.voiceManifestSha256=voice.voiceManifestSha256;s.voiceIssuedAtUtc=voice.voiceIssuedAtUtc;s.voiceOrdinal=voice.voiceOrdinal;
            s.voiceFiles=voice.voiceFiles;s.voiceMatched=voice.voiceMatched;s.voiceMissing=voice.voiceMissing;
            s.voiceDifferent=voice.voiceDifferent;s.voiceUnreadable=voice.voiceUnreadable;s.voiceNote=voice.voiceNote;
            return s;
        }
    }
}

namespace Bribetro.LostArkManager.Startup
{
    /// <summary>
    /// One accepted client folder: its normalized path, the source it came from and a short
    /// evidence code naming that source.
    /// </summary>
    internal sealed class ClientRootCandidate
    {
        internal string ClientRoot;
        internal ClientRootCandidateSource Source;
        internal string Evidence;
    }

    /// <summary>
    /// Candidates are kept in discovery priority order, and FirstOrDefault returns the
    /// highest-priority one or null when none passed. Diagnostics collects failure codes, which may
    /// repeat.
    /// </summary>
    internal sealed class ClientRootDiscoveryResult
    {
        internal readonly List<ClientRootCandidate> Candidates = new List<ClientRootCandidate>();
        internal readonly List<string> Diagnostics = new List<string>();
        internal ClientRootCandidate FirstOrDefault
        {
            get { return Candidates.Count == 0 ? null : Candidates[0]; }
        }
    }

    /// <summary>
    /// Raw install locations read from the registry; both lists may be empty.
    /// </summary>
    internal sealed class ClientRootRegistrySnapshot
    {
        internal readonly List<string> LostArkInstallLocations = new List<string>();
        internal readonly List<string> LauncherInstallLocations = new List<string>();
    }

    internal sealed class ClientRootDiscoveryHooks
    {
        // Test-only seams. The production path never enables these hooks.
        internal Func<string, bool> DirectoryExists;
        internal Func<string, bool> FileExists;
        internal Func<string, FileAttributes> GetAttributes;
        internal Func<string, byte[]> ReadSmallFile;
        internal Func<string, bool> TreatAsReparsePoint;
    }

    /// <summary>
    /// Finds plausible game client folders without throwing for a bad source. Each source's failure
    /// becomes a diagnostic code, and the first source to produce a path wins when the same path
    /// appears again.
    /// </summary>
    internal sealed class ClientRootDiscovery
    {
        private const string InstalledGameName = "LOST ARK";
        /// <summary>
        /// 256 KiB cap on the launcher configuration file, used both for the size check and for the
        /// bounded read.
        /// </summary>
        private const int MaximumLauncherConfigurationBytes = 256 * 1024;
        /// <summary>
        /// Relative folders tried under every fixed drive root, in this order.
        /// </summary>
        private static readonly string[] CommonRelativePaths =
        {
            @"VK Play\LOST ARK",
            @"Games\LOST ARK",
            @"MY.GAMES\LOST ARK",
            @"Mail.Ru\LOST ARK"
        };

        private readonly string localApplicationData;
        private readonly string defaultClientRoot;
        private readonly ClientRootSettingsStore settings;
        private readonly IClientRootRegistryReader registry;
        private readonly IClientRootFixedDriveProvider fixedDrives;
        private readonly ClientRootDiscoveryHooks hooks;

        /// <summary>
        /// Uses the real registry, real drive list and real filesystem; with no hooks, every file
        /// check goes straight to System.IO.
        /// </summary>
        internal static ClientRootDiscovery CreateDefault()
        {
            string appData = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData);
            return new ClientRootDiscovery(appData,
                @"C:\VK Play\LOST ARK",
                new RuntimeClientRootRegistryReader(),
                new RuntimeClientRootFixedDriveProvider(),
                null);
        }

        internal ClientRootDiscovery(string localAppData, string defaultRoot, IClientRootRegistryReader registryReader,
            IClientRootFixedDriveProvider driveProvider, ClientRootDiscoveryHooks testHooks)
        {
            // The app-data path is normalized at once and can throw here. The default root is kept
            // as given and normalized later, when it is tried as a candidate.
            localApplicationData = ClientRootPathSafety.NormalizeLocalAbsolutePath(localAppData, false);
            defaultClientRoot = defaultRoot;
            if (registryReader == null) { throw new ArgumentNullException("registryReader"); }
            if (driveProvider == null) { throw new ArgumentNullException("driveProvider"); }

            registry = registryReader;
            fixedDrives = driveProvider;
            hooks = testHooks;
            string settingsPath = System.IO.Path.Combine(localApplicationData,
                "BRIBETRO", "LostArkManager", "Settings", "client-root.v1");
            settings = new ClientRootSettingsStore(settingsPath);
        }

        internal string SettingsPath
        {
            get { return settings.Path; }
        }

        /// <summary>
        /// Sources are tried in a fixed priority order: remembered setting, default path, registry
        /// install locations, launcher configuration files, then common paths on fixed drives. A
        /// path accepted earlier is not added again by a later source.
        /// </summary>
        internal ClientRootDiscoveryResult Discover()
        {
            var result = new ClientRootDiscoveryResult();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string remembered;
            if (settings.TryRead(out remembered))
            {
                TryAddCandidate(result, seen, remembered, ClientRootCandidateSource.Remembered,
                    "local-settings-v1", "remembered-candidate-rejected");
            }
            else { result.Diagnostics.Add("remembered-candidate-unavailable"); }

            TryAddCandidate(result, seen, defaultClientRoot, ClientRootCandidateSource.DefaultPath,
                "default-c-vk-play", "default-candidate-rejected");

            ClientRootRegistrySnapshot registrySnapshot = null;
            try { registrySnapshot = registry.Read(); }
            catch { result.Diagnostics.Add("registry-evidence-unavailable"); }
            if (registrySnapshot == null)
            {
                result.Diagnostics.Add("registry-evidence-empty");
                registrySnapshot = new ClientRootRegistrySnapshot();
            }

            foreach (string location in registrySnapshot.LostArkInstallLocations)
            {
                TryAddCandidate(result, seen, location, ClientRootCandidateSource.VkPlayRegistry,
                    "gcgame-0.2001086-install-location", "registry-candidate-rejected");
            }

            var launcherConfigurationCandidates = new List<string>();
            // The configuration file under local app data is tried first, then one in each
            // launcher install folder from the registry.
            launcherConfigurationCandidates.Add(System.IO.Path.Combine(localApplicationData, "GameCenter", "GameCenter.ini"));
            foreach (string location in registrySnapshot.LauncherInstallLocations)
            {
                try
                {
                    string launcherRoot = ClientRootPathSafety.NormalizeLocalAbsolutePath(location, false);
                    launcherConfigurationCandidates.Add(System.IO.Path.Combine(launcherRoot, "GameCenter.ini"));
                }
                catch { result.Diagnostics.Add("launcher-location-rejected"); }
            }
            var configurationPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string configurationCandidate in launcherConfigurationCandidates)
            {
                string configurationPath;
                try
                {
                    configurationPath = ClientRootPathSafety.NormalizeLocalAbsolutePath(configurationCandidate, false);
                }
                catch { result.Diagnostics.Add("launcher-configuration-path-rejected"); continue; }
                // Different sources that point at the same configuration file are read only once.
                if (!configurationPaths.Add(configurationPath)) { continue; }

                string installBase;
                if (!TryReadGameCenterInstallBase(configurationPath, out installBase))
                {
                    result.Diagnostics.Add("launcher-configuration-unavailable");
                    continue;
                }

                string configuredClientRoot;
                // The game folder name is appended to the configured base. For example, a base of
                // "D:\Games" gives the candidate "D:\Games\LOST ARK".
                try { configuredClientRoot = System.IO.Path.Combine(installBase, InstalledGameName); }
                catch { result.Diagnostics.Add("launcher-configuration-value-rejected"); continue; }
                TryAddCandidate(result, seen, configuredClientRoot, ClientRootCandidateSource.VkPlayConfiguration,
                    "gamecenter-main-games-install-path", "configuration-candidate-rejected");
            }

            IEnumerable<string> driveRoots = null;
            try { driveRoots = fixedDrives.EnumerateFixedDriveRoots(); }
            catch { result.Diagnostics.Add("fixed-drive-enumeration-unavailable"); }

            if (driveRoots == null) { result.Diagnostics.Add("fixed-drive-enumeration-empty"); }
            else
            {
                var roots = new List<string>();
                try { roots.AddRange(driveRoots); }
                catch { result.Diagnostics.Add("fixed-drive-enumeration-failed"); }
                // Sorting makes the drive order repeatable, so C:\ is tried before D:\ however the
                // provider lists them.
                roots.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string driveRoot in roots)
                {
                    string normalizedDriveRoot;
                    try { normalizedDriveRoot = ClientRootPathSafety.NormalizeFixedDriveRoot(driveRoot); }
                    catch { result.Diagnostics.Add("fixed-drive-root-rejected"); continue; }

                    // Each drive root yields four candidates, one per common relative path, tried
                    // in array order.
                    foreach (string relativePath in CommonRelativePaths)
                    {
                        string path;
                        try { path = System.IO.Path.Combine(normalizedDriveRoot, relativePath); }
                        catch { result.Diagnostics.Add("fixed-drive-path-rejected"); continue; }
                        TryAddCandidate(result, seen, path, ClientRootCandidateSource.CommonFixedDrivePath,
                            "fixed-drive-common-path", "fixed-drive-candidate-rejected");
                    }
                }
            }
            return result;
        }

        internal void RememberValidatedRoot(string validatedClientRoot)
        {
            settings.WriteValidatedRoot(validatedClientRoot);
        }

        /// <summary>
        /// Same write as RememberValidatedRoot, but a failure is reported through the return value
        /// and a diagnostic code instead of an exception.
        /// </summary>
        internal bool TryRememberValidatedRoot(string validatedClientRoot, out string diagnostic)
        {
            diagnostic = null;
            try { RememberValidatedRoot(validatedClientRoot); return true; }
            catch { diagnostic = "client-root-settings-write-failed"; return false; }
        }

        /// <summary>
        /// The plausibility check runs before de-duplication, so a rejected path records
        /// failureCode each time it appears, while an accepted duplicate is skipped silently.
        /// Exceptions from normalization or the reparse checks also become failureCode.
        /// </summary>
        private void TryAddCandidate(ClientRootDiscoveryResult result, HashSet<string> seen, string value,
            ClientRootCandidateSource source, string evidence, string failureCode)
        {
            try
            {
                string normalized = ClientRootPathSafety.NormalizeLocalAbsolutePath(value, false);
                if (!IsPlausiblePlainClient(normalized)) { result.Diagnostics.Add(failureCode); return; }
                if (!seen.Add(normalized)) { return; }
                result.Candidates.Add(new ClientRootCandidate { ClientRoot = normalized, Source = source, Evidence = evidence });
            }
            catch { result.Diagnostics.Add(failureCode); }
        }

        /// <summary>
        /// A missing or wrong-kind item returns false. A reparse point found above an item throws
        /// IOException, which TryAddCandidate turns into the same rejection code.
        /// </summary>
        private bool IsPlausiblePlainClient(string root)
        {
            string[] requiredDirectories =
            {
                root,
                System.IO.Path.Combine(root, "EFGame"),
                System.IO.Path.Combine(root, "Binaries"),
                System.IO.Path.Combine(root, "Binaries", "Win64"),
                System.IO.Path.Combine(root, "Binaries", "misc")
            };
            string[] requiredFiles =
            {
                System.IO.Path.Combine(root, "EFGame", "font.lpk"),
                System.IO.Path.Combine(root, "EFGame", "config.lpk"),
                System.IO.Path.Combine(root, "Binaries", "Win64", "LOSTARK.exe"),
                System.IO.Path.Combine(root, "Binaries", "misc", "LOSTARK.ver")
            };

            foreach (string directory in requiredDirectories)
            {
                if (!DirectoryExists(directory)) { return false; }
                FileAttributes attributes = GetAttributes(directory);
                if ((attributes & FileAttributes.Directory) == 0 || IsReparse(directory, attributes)) { return false; }
                EnsureNoReparseAncestors(directory);
            }
            foreach (string file in requiredFiles)
            {
                if (!FileExists(file)) { return false; }
                FileAttributes attributes = GetAttributes(file);
                if ((attributes & FileAttributes.Directory) != 0 || IsReparse(file, attributes)) { return false; }
                EnsureNoReparseAncestors(System.IO.Path.GetDirectoryName(file));
            }
            return true;
        }

        /// <summary>
        /// Returns false instead of throwing for every failure: missing file, directory, reparse
        /// point, empty or oversized content, invalid UTF-8, parse error or bad path. installBase
        /// is set only on success.
        /// </summary>
        private bool TryReadGameCenterInstallBase(string configurationPath, out string installBase)
        {
            installBase = null;
            try
            {
                if (!FileExists(configurationPath)) { return false; }
                FileAttributes attributes = GetAttributes(configurationPath);
                if ((attributes & FileAttributes.Directory) != 0 || IsReparse(configurationPath, attributes))
                { return false; }
                EnsureNoReparseAncestors(System.IO.Path.GetDirectoryName(configurationPath));

                byte[] bytes = ReadSmallFile(configurationPath);
                if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumLauncherConfigurationBytes)
                { return false; }

                // Attributes are checked again after the read, so a file that turned into a
                // directory or reparse point during the read is not trusted.
                FileAttributes afterRead = GetAttributes(configurationPath);
                if ((afterRead & FileAttributes.Directory) != 0 || IsReparse(configurationPath, afterRead))
                { return false; }

                // The second argument makes decoding throw on invalid byte sequences instead of
                // silently substituting characters.
                var utf8Strict = new UTF8Encoding(false, true);
                string text = utf8Strict.GetString(bytes);
                string rawInstallBase = ParseMainGamesInstallPath(text);
                installBase = ClientRootPathSafety.NormalizeLocalAbsolutePath(rawInstallBase, false);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Minimal INI reader that returns the single trimmed GamesInstallPath value from the
        /// [Main] section. Section and key names are matched case-insensitively; lines starting
        /// with ';' or '#' are comments. Example: "[Main]\nGamesInstallPath = D:\Games" returns
        /// "D:\Games".
        /// </summary>
        private static string ParseMainGamesInstallPath(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\0') >= 0)
            { throw new System.IO.InvalidDataException("GameCenter.ini 内容无效"); }
            // CRLF and lone CR are both turned into LF, so files with any line ending split the
            // same way.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split(new[] { '\n' }, StringSplitOptions.None);
            // The line count and the per-line length are bounded, so a hostile or corrupt file
            // fails fast.
            if (lines.Length > 8192) { throw new System.IO.InvalidDataException("GameCenter.ini 行数越界"); }

            bool mainSection = false;
            string installPath = null;
            foreach (string rawLine in lines)
            {
                if (rawLine.Length > 4096)
                { throw new System.IO.InvalidDataException("GameCenter.ini 单行过长"); }
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) ||
                    line.StartsWith("#", StringComparison.Ordinal))
                { continue; }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // Any other section header switches matching off until another [Main] header
                    // appears.
                    mainSection = string.Equals(line, "[Main]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!mainSection) { continue; }
                int separator = line.IndexOf('=');
                // Lines with no '=' or with '=' as their first character have no key and are
                // ignored.
                if (separator <= 0) { continue; }
                string name = line.Substring(0, separator).Trim();
                if (!string.Equals(name, "GamesInstallPath", StringComparison.OrdinalIgnoreCase)) { continue; }
                // A second GamesInstallPath, even in a later [Main] section, makes the file
                // invalid rather than picking one.
                if (installPath != null) { throw new System.IO.InvalidDataException("GameCenter.ini GamesInstallPath 重复"); }
                installPath = line.Substring(separator + 1).Trim();
            }

            if (string.IsNullOrWhiteSpace(installPath))
            { throw new System.IO.InvalidDataException("GameCenter.ini 缺少 GamesInstallPath"); }
            return installPath;
        }

        /// <summary>
        /// The next wrappers use System.IO unless the matching hook is set. Hooks always receive
        /// the full path, so test fakes can key on absolute paths.
        /// </summary>
        private bool DirectoryExists(string path)
        {
            if (hooks == null || hooks.DirectoryExists == null)
            { return System.IO.Directory.Exists(path); }
            return hooks.DirectoryExists(System.IO.Path.GetFullPath(path));
        }

        private bool FileExists(string path)
        {
            if (hooks == null || hooks.FileExists == null)
            { return System.IO.File.Exists(path); }
            return hooks.FileExists(System.IO.Path.GetFullPath(path));
        }

        private FileAttributes GetAttributes(string path)
        {
            if (hooks == null || hooks.GetAttributes == null)
            { return System.IO.File.GetAttributes(path); }
            return hooks.GetAttributes(System.IO.Path.GetFullPath(path));
        }

        private byte[] ReadSmallFile(string path)
        {
            if (hooks != null && hooks.ReadSmallFile != null)
            { return hooks.ReadSmallFile(System.IO.Path.GetFullPath(path)); }
            return ClientRootPathSafety.ReadBoundedPlainFile(path, MaximumLauncherConfigurationBytes);
        }

        /// <summary>
        /// A path counts as a reparse point when its attributes say so, or when a test hook marks
        /// it.
        /// </summary>
        private bool IsReparse(string path, FileAttributes attributes)
        {
            if ((attributes & FileAttributes.ReparsePoint) != 0) { return true; }
            return hooks != null && hooks.TreatAsReparsePoint != null &&
                hooks.TreatAsReparsePoint(System.IO.Path.GetFullPath(path));
        }

        /// <summary>
        /// Walks from the path itself up to the drive root. Levels that do not exist are skipped,
        /// but an existing level that is not a directory or is a reparse point throws.
        /// </summary>
        private void EnsureNoReparseAncestors(string path)
        {
            var current = new DirectoryInfo(System.IO.Path.GetFullPath(path));
            while (current != null)
            {
                string currentPath = current.FullName;
                if (DirectoryExists(currentPath))
                {
                    FileAttributes attrs = GetAttributes(currentPath);
                    if ((attrs & FileAttributes.Directory) == 0 || IsReparse(currentPath, attrs))
                    { throw new System.IO.IOException("候选路径包含重解析点"); }
                }
                current = current.Parent;
            }
        }
    }
    internal sealed class RuntimeClientRootFixedDriveProvider : IClientRootFixedDriveProvider
    {
        /// <summary>
        /// Returns the roots of fixed drives that are ready, for example "C:\". A drive whose
        /// properties throw an IO or access error is skipped rather than ending the enumeration.
        /// </summary>
        public IEnumerable<string> EnumerateFixedDriveRoots()
        {
            var roots = new List<string>();
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType == System.IO.DriveType.Fixed && drive.IsReady)
                    { roots.Add(drive.RootDirectory.FullName); }
                }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return roots;
        }
    }
}
