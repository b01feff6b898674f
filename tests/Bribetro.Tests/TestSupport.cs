/*
 * Shared test helpers: temp folders, the built launcher, a scripted self-update host, a test
 * RSA-3072 key that signs manifests the way the publisher does, and running an exe under Mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Bribetro.LostArkManager.Update;

namespace Bribetro.Tests
{
    /// <summary>
    /// Holds the helpers the test classes share. TempDir gives each test its own folder and deletes
    /// it afterwards. ScriptedHost stands in for the self-update host, and TestKeys signs envelopes
    /// with a single RSA-3072 key that the font, manager and voice keys all reuse. Served writes
    /// what the test server answers, GameFolder lays out a game folder, and Wait polls until a
    /// condition holds. Launcher finds the built exe from the repository root and runs it under
    /// Mono with its data folder moved.
    /// </summary>
    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// This field is named Path, so this file has to write System.IO.Path out in full.
        /// </summary>
        internal readonly string Path;
        internal TempDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so each instance gets a fresh
            // folder under the system temp folder.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bribetro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }
        /// <summary>
        /// Joins the parts one after another onto the root; Write passes a whole relative path with
        /// '/' separators as a single part.
        /// </summary>
        internal string Combine(params string[] parts)
        {
            string result = Path;
            foreach (string part in parts) result = System.IO.Path.Combine(result, part);
            return result;
        }
        /// <summary>
        /// Creates the parent folders first, so a nested relative path such as LOST
        /// ARK/EFGame/font.lpk can be written into an empty TempDir.
        /// </summary>
        internal string Write(string relative, byte[] bytes)
        {
            string file = Combine(relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
            return file;
        }
        /// <summary>
        /// IO and access errors during deletion are swallowed, so cleanup never fails a test; any
        /// other exception still propagates.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>An ISelfUpdateHost whose identity, clock and processes a test sets.</summary>
    internal sealed class ScriptedHost : ISelfUpdateHost
    {
        internal string Path;
        internal string Version = "6.6.0";
        internal int ProcessId = 4242;
        /// <summary>
        /// The clock is fixed when the host is created and only moves when Sleep is called.
        /// </summary>
        internal DateTimeOffset Now = DateTimeOffset.UtcNow;
        /// <summary>
        /// IsProcessAlive is true only for the process ids a test adds to this set.
        /// </summary>
        internal readonly HashSet<int> Alive = new HashSet<int>();
        internal readonly List<string> Started = new List<string>();
        /// <summary>
        /// By default every started process reports the id 777; a test can replace this delegate.
        /// </summary>
        internal Func<string, int> Start = path => 777;
        public string SelfExecutablePath { get { return Path; } }
        public string SelfVersion { get { return Version; } }
        public int CurrentProcessId { get { return ProcessId; } }
        public DateTimeOffset UtcNow { get { return Now; } }
        public bool IsProcessAlive(int processId) { return Alive.Contains(processId); }
        /// <summary>
        /// Records each start as "path|arguments" so a test can assert which process was launched
        /// and with which arguments.
        /// </summary>
        public int StartProcess(string executablePath, string arguments) { Started.Add(executablePath + "|" + arguments); return Start(executablePath); }
        /// <summary>
        /// Advances the scripted clock instead of blocking, so waits in the code under test finish
        /// at once.
        /// </summary>
        public void Sleep(TimeSpan duration) { Now = Now.Add(duration); }
    }

    internal static class TestKeys
    {
        /// <summary>
        /// Lazy creates the key once and shares it across all tests, so every envelope any test
        /// signs verifies against the same public values.
        /// </summary>
        private static readonly Lazy<RSACryptoServiceProvider> rsa = new Lazy<RSACryptoServiceProvider>(() => new RSACryptoServiceProvider(3072));
        /// <summary>
        /// Passing false exports only the modulus and exponent, without the private parts.
        /// </summary>
        internal static RSAParameters Public { get { return rsa.Value.ExportParameters(false); } }
        internal static Bribetro.LostArkManager.FontUpdate.FontUpdateRsaPublicKey Font()
        {
            return new Bribetro.LostArkManager.FontUpdate.FontUpdateRsaPublicKey(Bribetro.LostArkManager.FontUpdate.FontUpdateTrustAnchorV1.KeyId, Public.Modulus, Public.Exponent);
        }
        internal static ManagerUpdateRsaPublicKey Manager()
        {
            return new ManagerUpdateRsaPublicKey(ManagerUpdateTrustAnchorV1.KeyId, Public.Modulus, Public.Exponent);
        }
        /// <summary>A signed envelope in the publisher's form: canonical base64 payload and signature.</summary>
        internal static byte[] Envelope(int schemaVersion, string keyId, string payloadJson)
        {
            // UTF8Encoding(false) writes no byte order mark, so the payload is signed and embedded
            // byte for byte as given.
            byte[] payload = new UTF8Encoding(false).GetBytes(payloadJson);
            byte[] signature;
            // Signing is serialised on the shared key because test classes can run in parallel;
            // SignData with the SHA256 OID gives a PKCS#1 v1.5 signature, which matches the
            // envelope's algorithm field.
            lock (rsa) signature = rsa.Value.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            // The payload and the signature both go into the envelope as base64.
            return new UTF8Encoding(false).GetBytes("{\"schemaVersion\":" + schemaVersion + ",\"keyId\":\"" + keyId
                + "\",\"algorithm\":\"RSASSA-PKCS1-v1_5-SHA256\",\"payload\":\"" + Convert.ToBase64String(payload)
                + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
        }
    }

    /// <summary>The content folder of the stand-in server that test.sh starts (stubs/server).</summary>
    internal static class Served
    {
        internal static string Put(string url, byte[] bytes)
        {
            var uri = new Uri(url);
            // STUB_SERVER_CONTENT names the server's content root, and without it the helper
            // throws at once.
            string root = Environment.GetEnvironmentVariable("STUB_SERVER_CONTENT");
            if (string.IsNullOrEmpty(root)) throw new InvalidOperationException("stand-in server not started (run ./test.sh)");
            string file = System.IO.Path.Combine(root, uri.Host, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
            return file;
        }
        internal static void Remove(string url)
        {
            var uri = new Uri(url);
            // Deleting the file makes the server answer 404 for that address, as the manager
            // manifest test expects.
            File.Delete(System.IO.Path.Combine(Environment.GetEnvironmentVariable("STUB_SERVER_CONTENT"), uri.Host, uri.AbsolutePath.TrimStart('/')));
        }
    }

    /// <summary>Tests that share the stand-in server's fixed URLs run one after another.</summary>
    [Xunit.CollectionDefinition("stand-in server")]
    public class StandInServerCollection { }

    /// <summary>A stand-in game folder: the files discovery needs, with a client build the catalog's font gate pins.</summary>
    internal static class GameFolder
    {
        /// <summary>
        /// The client bytes are written as LOSTARK.exe by Make.
        /// </summary>
        internal static readonly byte[] Client = Encoding.ASCII.GetBytes("stand-in LOSTARK.exe ru291 build 1\n");
        internal static readonly byte[] SimplifiedFont = Encoding.ASCII.GetBytes("stand-in font.lpk zh-CN 2026.08.14-r1\n");
        internal static readonly byte[] TraditionalFont = Encoding.ASCII.GetBytes("stand-in font.lpk zh-TW 2026.08.14-r1\n");
        /// <summary>
        /// Writes the font, config, client exe and version file, and creates an empty Russian voice
        /// folder. It returns the LOST ARK folder as the game root.
        /// </summary>
        internal static string Make(TempDir dir, byte[] font)
        {
            dir.Write("LOST ARK/EFGame/font.lpk", font);
            dir.Write("LOST ARK/EFGame/config.lpk", new byte[] { 1 });
            dir.Write("LOST ARK/Binaries/Win64/LOSTARK.exe", Client);
            dir.Write("LOST ARK/Binaries/misc/LOSTARK.ver", Encoding.ASCII.GetBytes("2.9.1"));
            Directory.CreateDirectory(dir.Combine("LOST ARK", "EFGame", "ReleasePC", "WwiseAudioPackage", "Russian"));
            return dir.Combine("LOST ARK");
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Checks done first, then every 50 ms; once more than the given seconds have passed, it
        /// throws TimeoutException carrying the description.
        /// </summary>
        internal static void Until(Func<bool> done, string what, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what);
                System.Threading.Thread.Sleep(50);
            }
        }
    }

    internal static class Files
    {
        internal static string Sha256(byte[] bytes)
        {
            // Gives 64 upper-case hex digits without dashes, the form that the voice addresses and
            // manifests in these tests use.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }

    internal static class Launcher
    {
        internal static string RepoRoot
        {
            get
            {
                // Walks up from the test assembly's folder to the first folder that holds
                // Directory.Build.props, and gives null when none is found.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !File.Exists(System.IO.Path.Combine(dir, "Directory.Build.props"))) dir = System.IO.Path.GetDirectoryName(dir);
                return dir;
            }
        }
        internal static string Exe
        {
            // Points at the Debug build of the UI2Distribution project under the repository root.
            get { return System.IO.Path.Combine(RepoRoot, "src", "UI2Distribution", "bin", "Debug", "BRIBETRO LOST ARK Manager.exe"); }
        }
        /// <summary>Runs an exe under Mono with LocalApplicationData moved to dataHome; returns the exit code.</summary>
        internal static int Run(string exe, string arguments, string dataHome, TimeSpan limit, out string stderr)
        {
            // The exe path is quoted because the exe name contains spaces.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exe)
            };
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process process = Process.Start(info))
            {
                // A process the exe starts inherits the pipe, so reading stops at the exe's own exit.
                var error = new StringBuilder();
                // Stderr is drained on a background thread so a full pipe cannot stall the exe,
                // and the thread cannot keep the test process alive.
                var reader = new System.Threading.Thread(() => { string line; while ((line = process.StandardError.ReadLine()) != null) lock (error) error.AppendLine(line); }) { IsBackground = true };
                reader.Start();
                // On timeout the exe is killed and the run fails with the command line in the
                // exception.
                if (!process.WaitForExit((int)limit.TotalMilliseconds)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
                // Waits at most two seconds for the reader before taking whatever it has
                // collected.
                reader.Join(2000);
                // The lock makes sure the buffer is read only after any append in progress has
                // finished.
                lock (error) stderr = error.ToString();
                return process.ExitCode;
            }
        }
        internal static string LogsOf(string dataHome)
        {
            // The program's log folder under the moved data home.
            return System.IO.Path.Combine(dataHome, "BRIBETRO", "LostArkManager", "ui2", "shared-v1", "runtime-data", "program", "logs");
        }
        internal static string UpdateRootOf(string dataHome)
        {
            // The program's update folder under the moved data home.
            return System.IO.Path.Combine(dataHome, "BRIBETRO", "LostArkManager", "ui2", "shared-v1", "runtime-data", "program", "update");
        }
    }
}
