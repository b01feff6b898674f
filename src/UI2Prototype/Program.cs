/*
 * Starts only when the host domain supplies a data root and payload id and there are no arguments,
 * then logs startup diagnostics and runs the startup context as the Windows Forms message loop,
 * logging and showing any fatal error.
 */
using System;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Bribetro.UI2Prototype
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string runtimeRoot = AppDomain.CurrentDomain.GetData("UI2.DistributionDataRoot") as string;
            string payloadId = AppDomain.CurrentDomain.GetData("UI2.PayloadId") as string;
            // Any argument, or a missing root or payload id, throws before the log exists, so this
            // failure is never recorded.
            if (args.Length != 0 || string.IsNullOrEmpty(runtimeRoot) || string.IsNullOrEmpty(payloadId))
            {
                throw new InvalidOperationException("请从独立分发 EXE 启动，分发模式不接受开发或样本参数。");
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            EvidenceLog log = new EvidenceLog(runtimeRoot, payloadId);
            // A diagnostics failure is logged and skipped so it cannot block startup.
            try
            {
                StartupDiagnostics.Write(log);
            }
            catch (Exception diagnosticsError)
            {
                log.Write("startupDiagnosticsUnavailable", new { error = diagnosticsError.Message });
            }
            try {
                using (PrototypeStartupContext context = new PrototypeStartupContext(runtimeRoot, log, false, false, false, false)) {
                    Application.Run(context);
                }
            }
            catch (Exception error)
            {
                // The log gets the full exception text with its stack; the dialog shows only the
                // message.
                log.Write("fatal", new { error = error.ToString() });
                MessageBox.Show("程序无法继续运行。请保留诊断记录。\r\n\r\n" + error.Message, "BRIBETRO LOST ARK Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
