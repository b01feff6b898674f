/*
 * Makes a copy of the manager's executable whose file name carries its three-part version.
 * Prepare creates that copy by hashing the running file, copying it to a unique staging file,
 * verifying the copy and moving it into place; an identical existing copy is reused.
 */
using System;
using System.IO;
using Bribetro.LostArkManager.Install;

namespace Bribetro.LostArkManager.Update {
    static partial class ManagerCanonicalLaunch {
        internal static string FileName(string version) {
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Build < 0) {
                throw new InvalidDataException("Invalid Manager version");
            }
            return "BRIBETRO LOST ARK Manager " + parsed.ToString(3) + ".exe";
        }

        internal static string Prepare(ISelfUpdateHost host) {
            string current = SelfUpdatePathSafety.RequireSafeTarget(host.SelfExecutablePath);
            string directory = Path.GetDirectoryName(current);
            string target = Path.Combine(directory, FileName(host.SelfVersion));
            // Already running from the version-named path, so there is nothing to copy.
            if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase)) {
                return current;
            }
            SelfUpdatePathSafety.RequireNoReparseAncestors(target, "canonical executable");
            string expected = SelfUpdateAtomicFile.Sha256OfFile(current);
            // An existing file is reused only when its hash equals the running executable's;
            // otherwise this throws instead of overwriting it.
            if (File.Exists(target)) {
                SelfUpdatePathSafety.RequireSafeRegularFile(target, "canonical executable");
                if (SelfUpdateAtomicFile.Sha256OfFile(target) != expected) {
                    throw new IOException("Canonical executable already exists with different contents");
                }
                return target;
            }
            // The GUID-named staging file is opened with CreateNew, which fails if that name
            // already exists.
            string staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream source = new FileStream(
                current, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream output = new FileStream(
                staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    NativeFileSafety.ValidateOpenFile(source, current, "confirmed executable");
                    NativeFileSafety.ValidateOpenFile(output, staging, "canonical staging");
                    source.CopyTo(output);
                    // Flush(true) forces the copy to disk before its hash is checked.
                    output.Flush(true);
            }
            if (SelfUpdateAtomicFile.Sha256OfFile(staging) != expected) {
                throw new InvalidDataException("Canonical copy digest mismatch");
            }
            // The ancestor check is repeated just before the move, and the moved file is
            // re-checked and re-hashed afterwards.
            SelfUpdatePathSafety.RequireNoReparseAncestors(target, "canonical destination");
            File.Move(staging, target);
            SelfUpdatePathSafety.RequireSafeRegularFile(target, "canonical executable");
            if (SelfUpdateAtomicFile.Sha256OfFile(target) != expected) {
                throw new InvalidDataException("Canonical executable digest mismatch");
            }
            return target;
        }
    }
}
