/*
 * Runs as the launcher for the UI2 host or, with the single argument --apply-update, as the update
 * helper. Both modes first resolve update paths under the per-user data root and check that they
 * have a safe shape. Helper mode runs the update applier inside a progress window, logs the result
 * and may show a warning. Normal mode handles the startup update state, prepares the payload,
 * takes the single-instance lock and runs UI2Host.exe in its own AppDomain, then releases the
 * domain, the lock and the payload in reverse order. Events are logged through Record as JSON
 * lines, and any exception that reaches the outer handler ends with exit code 10.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Bribetro.UI2Distribution
{
    internal static class Program
    {
        /// <summary>
        /// Appended to each full user-facing message built here, telling the user that Ctrl+C
        /// copies the whole window text to send to the author.
        /// </summary>
        private const string CopyFooter =
            "按 Ctrl+C 可以复制这个窗口的全部文字，发给作者。";

        /// <summary>
        /// Returns 0 when the arguments are accepted and 2 otherwise, and Main uses a nonzero
        /// result as its exit code. Only no arguments, or the exact case-sensitive single argument
        /// --apply-update, pass. So ["--apply-update", "x"] and ["--Apply-Update"] both give 2.
        /// </summary>
        internal static int ValidateArguments(string[] args)
        {
            if (args.Length == 0) return 0;
            if (args.Length == 1
                && args[0] == "--apply-update")
                return 0;
            return 2;
        }

        internal static string ProductDataRoot(string localApplicationData)
        {
            return Path.Combine(localApplicationData, "BRIBETRO",
                "LostArkManager", "ui2");
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Bad arguments exit before any path is touched or anything is logged, and the message
            // goes only to standard error.
            int arguments = ValidateArguments(args);
            if (arguments != 0)
            {
                Console.Error.WriteLine(
                    "Distribution candidate: unsupported arguments.");
                return arguments;
            }

            // The root is computed outside the try, so the failure handler can still log and
            // report against it.
            string root = ProductDataRoot(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData));
            try
            {
                var identity = new Bribetro.LostArkManager.Update
                    .SelfUpdateSystemHost();
                var paths = new Bribetro.LostArkManager.Update.SelfUpdatePaths(
                    Path.Combine(root, "shared-v1", "runtime-data",
                                 "program", "update"));
                var production = Bribetro.LostArkManager.Update
                    .SelfUpdatePaths.CreateProduction();
                // Select receives both the candidate-root paths and the production paths.
                // Whichever it returns is what every later check and step uses.
                paths = UpdateEntryRouting.Select(paths, production, identity);
                // The update root must pass both the absolute-local-shape check and the
                // no-reparse-ancestor check before anything reads from it. A throw here lands in
                // the outer handler and exits with 10.
                Bribetro.LostArkManager.Update.SelfUpdatePathSafety
                    .RequireLocalAbsoluteShape(paths.UpdateRoot,
                                               "candidate update root");
                Bribetro.LostArkManager.Update.SelfUpdatePathSafety
                    .RequireNoReparseAncestors(paths.UpdateRoot,
                                               "candidate update root", null);
                // The ticket is optional. It is checked only when present, so a missing ticket is
                // not an error here, nor is one that the helper removes during the check.
                if (File.Exists(paths.TicketPath))
                    try
                    {
                        Bribetro.LostArkManager.Update.SelfUpdatePathSafety
                            .RequireSafeRegularFile(paths.TicketPath,
                                                    "candidate update ticket", null);
                    }
                    catch (FileNotFoundException) when (!File.Exists(paths.TicketPath)) { }

                // After ValidateArguments, a single argument can only be --apply-update, so this
                // branch is helper mode.
                if (args.Length == 1)
                {
                    string selfVersion = identity.SelfVersion;
                    // The progress window runs the applier, passes its progress callback in
                    // through the options and hands back the applier's result.
                    var applied = UpdateProgressWindow.Run(selfVersion,
                        (Action<Bribetro.LostArkManager.Update.SelfUpdateStep> progress) =>
                            Bribetro.LostArkManager.Update.SelfUpdateApplier.Run(
                                paths, identity,
                                new Bribetro.LostArkManager.Update.SelfUpdateApplyOptions
                                {
                                    Progress = progress
                                }));
                    // The result is logged before any dialog, so the record is written even while
                    // the warning box is still open.
                    Record(root, "helper", applied);
                    string stopNote = HelperStopText(applied);
                    if (stopNote != null)
                        ShowOnTop(stopNote, MessageBoxIcon.Warning);
                    // Helper mode exits 0 on success and 12 on any unsuccessful result, whether or
                    // not a warning was shown.
                    return applied.Success ? 0 : 12;
                }

                string fileVersion;
                // When ReplacedWhileStarting reports true, both versions are logged and the
                // process exits 0 before startup handling, payload preparation or the instance
                // lock.
                if (Bribetro.LostArkManager.Update.SelfUpdateStartup
                    .ReplacedWhileStarting(identity.SelfExecutablePath,
                                           identity.SelfVersion,
                                           out fileVersion))
                {
                    Record(root, "replaced-while-starting",
                        "running " + identity.SelfVersion
                        + ", the file at this path is " + fileVersion);
                    return 0;
                }

                var startup = Bribetro.LostArkManager.Update
                    .SelfUpdateStartup.OnStartup(paths, identity);
                Record(root, "startup", startup);
                // A startup result that suppresses the main window ends the run here, before any
                // payload is prepared.
                if (startup.MainWindowSuppressed)
                    return 0;

                // Leftovers are only logged, as a count followed by the joined entries (for
                // example "2 | a; b"), and they do not stop the launch.
                string[] leftovers = Payload.StagingLeftovers(root);
                if (leftovers.Length > 0)
                    Record(root, "staging-leftovers",
                        leftovers.Length + " | "
                        + string.Join("; ", leftovers));
                // Prepare works from the executing assembly and the data root. The payload stays
                // alive until the outer finally below, which runs after the AppDomain is unloaded
                // and the instance lock released.
                Payload payload = Payload.Prepare(System.Reflection.Assembly
                    .GetExecutingAssembly(), root);
                try
                {
                    // Pin retries are logged here once Prepare succeeds and again in the failure
                    // handler, so they are recorded on both paths.
                    RecordPinRetries(root);
                    try
                    {
                        // A confirmed canonical launch ends this process with 0, and the finally
                        // blocks still run. An exception here is only logged, and the launch
                        // continues in this process.
                        if (Bribetro.LostArkManager.Update.ManagerCanonicalLaunch
                            .StartConfirmed(identity, startup))
                            return 0;
                    }
                    catch (Exception canonicalException)
                    {
                        Record(root, "canonical-name-deferred",
                            canonicalException.ToString());
                    }
                    // A null result means the lock was not taken, which is handled as a second
                    // instance below.
                    SingleInstance instance = SingleInstance.TryAcquire(
                        SingleInstance.Name,
                        SingleInstance.Wait,
                        SingleInstance.OtherWindowShown);
                    try
                    {
                        if (instance == null)
                        {
                            // The second instance only tries to bring the other window forward,
                            // logs whether it found one and exits 0.
                            Record(root, "second-instance", SingleInstance
                                .BringOtherWindowToFront() ? "brought the open window to the front"
                                : "no open window found");
                            return 0;
                        }
                        string packages = Payload.PackagesRoot(root);

                        try
                        {
                            // The package retention record is best effort: a failure is logged and
                            // the host still starts.
                            Bribetro.LostArkManager.Update.PackageRetention
                                .RecordRun(packages, payload.Id,
                                           identity.SelfVersion,
                                           DateTime.UtcNow);
                        }
                        catch (Exception packageRecordException)
                        {
                            Record(root, "package-record-failed",
                                packageRecordException.ToString());
                        }

                        // The host domain resolves assemblies and its config file from the payload
                        // directory, and code download is disallowed.
                        var setup = new AppDomainSetup
                        {
                            ApplicationBase = payload.DirectoryPath,
                            ConfigurationFile = Path.Combine(payload.DirectoryPath,
                                                             "UI2Host.exe.config"),
                            DisallowCodeDownload = true
                        };
                        AppDomain domain = AppDomain.CreateDomain(
                            "BRIBETRO.UI2." + payload.Id, null, setup);
                        try
                        {
                            // These values are stored in the new domain before ExecuteAssembly, so
                            // they are present from the first line of host code. The lock name is
                            // derived from the packages root by Payload.LockName.
                            domain.SetData("UI2.DistributionDataRoot", payload.DataRoot);
                            domain.SetData("UI2.PayloadId", payload.Id);
                            domain.SetData("UI2.OuterExecutable",
                                           identity.SelfExecutablePath);
                            domain.SetData("UI2.OuterVersion",
                                           identity.SelfVersion);
                            domain.SetData("UI2.PackagesRoot", packages);
                            domain.SetData("UI2.PackagesLock",
                                           Payload.LockName(packages));
                            // The host's exit code becomes this process's exit code. This finally
                            // unloads the domain first, and the outer finally blocks then release
                            // the instance lock and the payload.
                            return domain.ExecuteAssembly(
                                Path.Combine(payload.DirectoryPath, "UI2Host.exe"),
                                new string[0]);
                        }
                        finally
                        {
                            AppDomain.Unload(domain);
                        }
                    }
                    finally
                    {
                        if (instance != null) instance.Dispose();
                    }
                }
                finally
                {
                    if (payload != null) payload.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above, from either mode, is logged in full
                // first. The pin retries come next, then the pin fields when the exception is a
                // PayloadPinException.
                Record(root, "failure", ex.ToString());
                RecordPinRetries(root);
                var pinFailure = ex as PayloadPinException;
                // A null resolved path is written as "-".
                if (pinFailure != null)
                    Record(root, "pin-failure", "kind=" + pinFailure.Kind
                        + " attempts=" + pinFailure.Attempts
                        + " win32=" + pinFailure.Win32Error
                        + " isDirectory=" + pinFailure.IsDirectory
                        + " path=" + pinFailure.PinPath
                        + " resolved=" + (pinFailure.ResolvedPath ?? "-"));
                // The error dialog appears only in normal mode. Helper mode reports a failure
                // through its exit code and log alone.
                if (args.Length == 0)
                    MessageBox.Show(FailureText(ex, root),
                                    "BRIBETRO LOST ARK Manager",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 10;
            }
        }

        /// <summary>
        /// Logs the retries Payload reports as "count | a; b", and writes nothing when the list is
        /// empty.
        /// </summary>
        private static void RecordPinRetries(string candidateRoot)
        {
            string[] retries = Payload.PinRetries();
            if (retries.Length > 0)
                Record(candidateRoot, "pin-retries",
                    retries.Length + " | " + string.Join("; ", retries));
        }

        /// <summary>
        /// Picks the warning shown after helper mode, or null for no dialog. It returns null for a
        /// missing or successful result, and for any non-rollback outcome whose ticket was not
        /// released. Both rollback outcomes are checked first and always produce text. Example: a
        /// released ticket, reason target-missing and a restarted old version give the refusal line
        /// naming the missing program file, the note that the old version reopened, then the footer
        /// and the reason code.
        /// </summary>
        internal static string HelperStopText(
            Bribetro.LostArkManager.Update.SelfUpdateApplyResult applied)
        {
            if (applied == null || applied.Success) return null;
            if (applied.Outcome == Bribetro
                .LostArkManager.Update.SelfUpdateApplyOutcome.RollbackFailed)
            {
                return "更新没完成，也没能退回原来的版本。请先别删程序文件夹里的文件，把这段文字发给作者。\r\n\r\n"
                    + CopyFooter + Code(applied);
            }
            if (applied.Outcome == Bribetro
                .LostArkManager.Update.SelfUpdateApplyOutcome.RolledBack)
            {
                return "更新没完成：新版没能按时打开，已经退回原来的版本，你的文件都没变。可以再试一次。\r\n\r\n"
                    + CopyFooter + Code(applied);
            }
            if (!applied.TicketReleased) return null;
            return "更新没完成：" + RefusalWords(applied)
                + "。这次没改动任何文件"
                + (applied.OldVersionRestarted ? "，旧版已经重新打开" : "")
                + "。可以再试一次。\r\n\r\n" + CopyFooter + Code(applied);
        }

        // What the id means to a user, as a fragment that fits after a
        // "更新没完成：" lead-in. Unknown ids still get a general line; the
        // exact id only appears under the author's note.
        private static string RefusalWords(
            Bribetro.LostArkManager.Update.SelfUpdateApplyResult applied)
        {
            string reason = applied.Reason ?? "";
            // The initiator timeout outcome wins over any reason. Reasons are then matched by
            // ordinal prefix or exact value, and a null reason falls through to the general line.
            if (applied.Outcome == Bribetro.LostArkManager.Update
                .SelfUpdateApplyOutcome.GaveUpInitiatorTimeout)
                return "旧窗口没有按时关闭";
            if (reason.StartsWith("self-digest-", StringComparison.Ordinal))
                return "下载的新版不完整";
            if (reason.StartsWith("target-digest-", StringComparison.Ordinal))
                return "Manager 的程序文件在更新途中被换掉了";
            if (reason == "target-missing")
                return "找不到 Manager 的程序文件";
            if (reason == "target-directory-not-writable")
                return "Manager 所在的文件夹不能写入（可以把它放到「文档」或「桌面」里）";
            if (reason.StartsWith("target-unsafe", StringComparison.Ordinal))
                return "Manager 放在了不能安全更新的位置（比如网络位置）";
            return "更新前的检查没有通过";
        }

        /// <summary>
        /// Adds the raw reason as an author-only note. A null or empty reason adds nothing.
        /// </summary>
        private static string Code(
            Bribetro.LostArkManager.Update.SelfUpdateApplyResult applied)
        {
            if (string.IsNullOrEmpty(applied.Reason)) return "";
            return "\r\n\r\n（给作者看的：" + applied.Reason + "）";
        }

        /// <summary>
        /// The message box is owned by an invisible, borderless, topmost form that is shown and
        /// activated first, so the box comes up in front. The form is disposed once the box closes.
        /// </summary>
        private static void ShowOnTop(string text, MessageBoxIcon icon)
        {
            using (var owner = new Form())
            {
                owner.TopMost = true;
                owner.ShowInTaskbar = false;
                owner.FormBorderStyle = FormBorderStyle.None;
                owner.StartPosition = FormStartPosition.CenterScreen;
                owner.Opacity = 0;
                owner.Show();
                owner.Activate();
                MessageBox.Show(owner, text, "BRIBETRO LOST ARK Manager",
                                MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// Chooses among three pin-specific messages and a general one. A sharing conflict reports
        /// the attempt count and error code. A reparse failure gets its own message only for a
        /// directory, and a redirect only when a resolved path is known. Everything else, including
        /// other pin failures, falls to the general text with KnownCause and the exception message,
        /// and each path shown goes through Masked.
        /// </summary>
        internal static string FailureText(Exception ex, string candidateRoot)
        {
            var pin = ex as PayloadPinException;
            if (pin != null && pin.Kind == PayloadPinFailure.SharingConflict)
                return "Manager 打不开自己的数据文件夹（试了 " + pin.Attempts
                    + " 次都被拒绝）。\r\n\r\n"
                    + "多半是杀毒软件正在扫描这些文件。等一两分钟再打开，通常就好了；"
                    + "一直这样，请把 Manager 加进杀毒软件的信任列表。\r\n\r\nManager 没有改动或删除任何文件。\r\n\r\n"
                    + "（以下给作者看）\r\n被拒绝的位置：" + Masked(pin.PinPath)
                    + "\r\n错误码：" + pin.Win32Error
                    + "\r\n数据位置：" + Masked(candidateRoot) + "\r\n\r\n"
                    + CopyFooter;
            if (pin != null && pin.Kind == PayloadPinFailure.Reparse
                && pin.IsDirectory)
                return "Manager 的数据文件夹被“链接”到了别处，为了安全已经停下，重试也没用。\r\n\r\n"
                    + Masked(pin.PinPath)
                    + "\r\n\r\n常见原因：用户文件夹被搬到了别的磁盘、改到了网络位置，或被同步软件（比如 OneDrive）接管。\r\n\r\n"
                    + "这种情况下 Manager 不会写入任何文件，以免写到你不知道的地方。\r\n\r\n"
                    + "数据位置：" + Masked(candidateRoot) + "\r\n\r\n" + CopyFooter;
            if (pin != null && pin.Kind == PayloadPinFailure.Redirected
                && pin.ResolvedPath != null)
                return "Manager 的数据文件夹实际指向了另一个位置，为了安全已经停下，重试也没用。\r\n\r\n"
                    + "（以下给作者看）\r\n请求的位置：" + Masked(pin.PinPath)
                    + "\r\n系统实际解析到：" + Masked(pin.ResolvedPath)
                    + "\r\n\r\n两者不一样，说明路径中间被改道了。这种情况下 Manager 不会写入任何文件。\r\n\r\n"
                    + "数据位置：" + Masked(candidateRoot) + "\r\n\r\n" + CopyFooter;
            return "Manager 没能打开。请再打开一次；还是这样，请把这段文字发给作者。"
                + KnownCause(ex) + "\r\n\r\n（给作者看的："
                + ex.Message
                + "）\r\n数据位置：" + Masked(candidateRoot) + "\r\n\r\n" + CopyFooter;
        }

        /// <summary>
        /// Adds a hint for two known exception messages, matched by ordinal prefix. A null message
        /// or any other text adds nothing.
        /// </summary>
        private static string KnownCause(Exception ex)
        {
            string message = ex.Message ?? "";
            if (message.StartsWith(
                "Another process is preparing application resources",
                StringComparison.Ordinal))
                return "\r\n\r\n另一个 Manager 正在准备文件，请等几秒再打开。";
            if (message.StartsWith("Payload identity mismatch",
                                   StringComparison.Ordinal))
                return "\r\n\r\nManager 解压出来的文件被改动过（常见是杀毒软件隔离了其中的文件）。";
            return "";
        }

        internal static string Masked(string path)
        {
            if (string.IsNullOrEmpty(path)) return path ?? "";
            string profile = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData)
                .TrimEnd('\\');
            if (profile.Length > 0
                && path.StartsWith(profile, StringComparison.OrdinalIgnoreCase)
                && (path.Length == profile.Length || path[profile.Length] == '\\'))
                return "%LOCALAPPDATA%"
                    + path.Substring(profile.Length);
            return path;
        }

        /// <summary>
        /// Appends one JSON line per call to bootstrap-&lt;process id&gt;.jsonl under the root's
        /// log folder, so each process writes its own file. Any exception, including a reparse
        /// point above the log folder, is swallowed, so logging never changes the caller's outcome.
        /// </summary>
        private static void Record(string root, string kind, object value)
        {
            try
            {
                string logs = Path.Combine(root, "shared-v1", "runtime-data",
                                           "program", "logs");
                Bribetro.LostArkManager.Update.SelfUpdatePathSafety
                    .RequireNoReparseAncestors(logs, "candidate log directory", null);
                Directory.CreateDirectory(logs);
                var fields = new Dictionary<string, object>();
                // Non-string values are recorded as all their instance fields, public and
                // non-public, by reflection, while a string goes under message. A null value
                // throws here, and nothing is written.
                if (!(value is string))
                {
                    foreach (var field in value.GetType().GetFields(
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic))
                        fields[field.Name] = field.GetValue(value);
                }
                if (value is string) fields["message"] = value;
                // Each line holds a round-trip ISO 8601 UTC time, the kind and the field map.
                string line = new System.Web.Script.Serialization
                    .JavaScriptSerializer().Serialize(new {
                        time = DateTimeOffset.UtcNow.ToString("o"),
                        kind = kind,
                        data = fields
                    }) + Environment.NewLine;
                File.AppendAllText(Path.Combine(logs, "bootstrap-"
                    + Process.GetCurrentProcess().Id + ".jsonl"), line);
            }
            catch { }
        }
    }
}
