/*
 * Decides whether an install or restore of the Russian voice folder may go ahead, returning a
 * result that is Blocked, NeedsConfirmation or left with the status it was constructed with. All
 * three entry points first run Common, which checks these in order: the paths object, the client
 * root, the parent of RussianRoot, a reparse-point guard, optional write probes and finally a scan
 * for game or launcher processes. The install paths then compare the client's version file text
 * with the manifest version, and a mismatch becomes a warning that needs confirmation. Filesystem
 * and process failures are caught and turned into a block reason or an empty version string rather
 * than thrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// Client and environment validation. Every blocking check runs BEFORE
    /// any write. A version mismatch is a warning requiring confirmation, not a
    /// silent success.
    /// </summary>
    internal static class VoiceClientPreflight
    {
        /// <summary>
        /// ReadClientVersionText only reads a version file whose measured size is between 1 and
        /// this many bytes; any other size yields an empty string.
        /// </summary>
        private const int MaximumVersionBytes = 4096;

        // Process names Lost Ark and its launchers can run under. GameCenter and
        // VK/MY.GAMES launchers wrap or spawn the Lost Ark client, so their presence
        // blocks exactly like LOSTARK.exe itself.
        private static readonly string[] BlockingProcessNames =
            new string[] { "LOSTARK", "LOSTARKLauncher", "GameCenter", "GameCenterMailRu", "VK", "VKPlay", "MYGAMES", "MRAC" };

        internal static VoiceClientCheckResult ValidateForInstall(VoiceRecoveryPaths paths, string manifestVersion, Func<bool> gameRunningOverride)
        {
            return ValidateInstall(paths, manifestVersion, gameRunningOverride, true);
        }

        // Classification only: creates and modifies nothing.
        internal static VoiceClientCheckResult ValidateForInstallReadOnly(VoiceRecoveryPaths paths, string manifestVersion, Func<bool> gameRunningOverride)
        {
            return ValidateInstall(paths, manifestVersion, gameRunningOverride, false);
        }

        private static VoiceClientCheckResult ValidateInstall(VoiceRecoveryPaths paths, string manifestVersion, Func<bool> gameRunningOverride, bool probeWrites)
        {
            // A Blocked result stops here, so the version file is only read once the folder and
            // process checks have passed.
            VoiceClientCheckResult result = Common(paths, probeWrites, gameRunningOverride);
            if (result.Status == VoiceClientCheckStatus.Blocked)
            {
                return result;
            }
            result.TargetVersionText = manifestVersion ?? string.Empty;
            result.ClientVersionText = ReadClientVersionText(paths.ClientRoot);
            result.VersionMatches = result.ClientVersionText.Length == 0
                || result.TargetVersionText.Length == 0
                || result.ClientVersionText.IndexOf(result.TargetVersionText, StringComparison.OrdinalIgnoreCase) >= 0;
            if (!result.VersionMatches)
            {
                // Blocked results were already returned above, so a mismatch can only move the
                // result to NeedsConfirmation.
                result.Status = VoiceClientCheckStatus.NeedsConfirmation;
                result.Warnings.Add("client-version-mismatch:client=" + result.ClientVersionText + ":target=" + result.TargetVersionText);
            }
            return result;
        }

        // Restore does not depend on the manifest, so the client version here is
        // informational only and never blocks a restore.
        internal static VoiceClientCheckResult ValidateForRestore(VoiceRecoveryPaths paths, Func<bool> gameRunningOverride)
        {
            // Writes are never probed on restore, so a read-only folder does not block here, but
            // the process scan still does.
            VoiceClientCheckResult result = Common(paths, false, gameRunningOverride);
            result.TargetVersionText = string.Empty;
            result.VersionMatches = true;
            return result;
        }

        private static VoiceClientCheckResult Common(VoiceRecoveryPaths paths, bool requireWritable, Func<bool> gameRunningOverride)
        {
            VoiceClientCheckResult result = new VoiceClientCheckResult();
            if (paths == null)
            {
                result.Status = VoiceClientCheckStatus.Blocked;
                result.BlockReason = "no-client";
                return result;
            }
            result.RussianRoot = paths.RussianRoot;
            string wwiseRoot;
            try
            {
                if (!Directory.Exists(paths.ClientRoot))
                {
                    return Block(result, "client-root-missing");
                }
                // The parent of RussianRoot must exist even when RussianRoot itself does not,
                // because the parent is where the folder would be created and probed.
                wwiseRoot = Path.GetDirectoryName(paths.RussianRoot);
                if (!Directory.Exists(wwiseRoot))
                {
                    return Block(result, "wwise-root-missing");
                }
                // Placed before the write probes, so they only run after this check passes; an
                // InvalidDataException from this block becomes an unsafe-path reason carrying its
                // message.
                VoiceRelativePathRules.EnsureNoReparse(paths.ClientRoot, paths.RussianRoot, "$russian");
                if (!Directory.Exists(paths.RussianRoot))
                {
                    // A missing RussianRoot is probed at its parent, where it would have to be
                    // created; an existing one is probed directly.
                    if (requireWritable && !IsDirectoryWritable(wwiseRoot))
                    {
                        return Block(result, "wwise-root-not-writable");
                    }
                }
                else if (requireWritable && !IsDirectoryWritable(paths.RussianRoot))
                {
                    return Block(result, "russian-root-not-writable");
                }
            }
            catch (InvalidDataException ex)
            {
                return Block(result, "unsafe-path:" + ex.Message);
            }
            catch (IOException ex)
            {
                return Block(result, "io-error:" + ex.Message);
            }
            catch (UnauthorizedAccessException)
            {
                return Block(result, "access-denied");
            }

            // The process scan comes after every filesystem check, and a supplied override
            // replaces it entirely.
            bool gameRunning = gameRunningOverride != null ? gameRunningOverride() : IsGameRunning();
            if (gameRunning)
            {
                return Block(result, "game-process-running");
            }
            return result;
        }

        private static VoiceClientCheckResult Block(VoiceClientCheckResult result, string reason)
        {
            result.Status = VoiceClientCheckStatus.Blocked;
            result.BlockReason = reason;
            return result;
        }

        internal static string ReadClientVersionText(string clientRoot)
        {
            try
            {
                // A null or invalid clientRoot makes Path.Combine throw an ArgumentException,
                // which is caught below and yields an empty string.
                string versionFile = Path.Combine(Path.Combine(Path.Combine(clientRoot, "Binaries"), "misc"), "LOSTARK.ver");
                if (!File.Exists(versionFile))
                {
                    return string.Empty;
                }
                FileInfo info = new FileInfo(versionFile);
                if (info.Length <= 0 || info.Length > MaximumVersionBytes)
                {
                    return string.Empty;
                }
                byte[] bytes = File.ReadAllBytes(versionFile);
                // With throwOnInvalidBytes set to false, malformed UTF-8 decodes to U+FFFD instead
                // of throwing, and the printable-ASCII filter below then drops that character.
                UTF8Encoding utf8 = new UTF8Encoding(false, false);
                string text = utf8.GetString(bytes).Trim();
                StringBuilder sanitised = new StringBuilder(text.Length);
                // Keeps only characters from 0x20 to 0x7E and stops after 64 are kept, so
                // newlines, control characters and non-ASCII never reach the warning text.
                for (int i = 0; i < text.Length && sanitised.Length < 64; i++)
                {
                    char ch = text[i];
                    if (ch >= 0x20 && ch < 0x7F)
                    {
                        sanitised.Append(ch);
                    }
                }
                return sanitised.ToString();
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        // Write probe: create and immediately delete a uniquely named file. No
        // pre-existing user file is ever overwritten or deleted.
        private static bool IsDirectoryWritable(string directory)
        {
            // The random GUID suffix makes a clash with an existing file unlikely, and CreateNew
            // fails rather than open such a file if one exists.
            string probe = Path.Combine(directory, ".hz-voice-write-probe." + Guid.NewGuid().ToString("N"));
            try
            {
                // DeleteOnClose removes the probe when the stream is disposed, so a successful
                // probe leaves no file behind; any IOException, including a name clash, counts as
                // not writable.
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 512, FileOptions.DeleteOnClose))
                {
                    stream.WriteByte(0);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        internal static bool IsGameRunning()
        {
            try
            {
                for (int i = 0; i < BlockingProcessNames.Length; i++)
                {
                    Process[] matches = Process.GetProcessesByName(BlockingProcessNames[i]);
                    try
                    {
                        if (matches.Length > 0)
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        // This runs on the early return as well, so every Process object returned
                        // for every name is disposed.
                        for (int j = 0; j < matches.Length; j++)
                        {
                            matches[j].Dispose();
                        }
                    }
                }
                return false;
            }
            catch (InvalidOperationException)
            {
                // A process query that cannot be completed is treated as "running".
                return true;
            }
            catch (Win32Exception)
            {
                return true;
            }
        }
    }
}
