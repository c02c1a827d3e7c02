/*
 * Runs one tray instance per user session: a later launch finds the SID-keyed mutex held and exits
 * with 0, otherwise the TrayContext message loop runs and a startup failure shows an error and
 * returns 1.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class TrayProgram {
    /// <summary>
    /// The current user's SID, appended to the names below so each user gets separate ones.
    /// </summary>
    internal static readonly string Sid = WindowsIdentity.GetCurrent().User.Value;
    internal static string MutexName { get { return @"Local\SYNENIA.Commander.Tray." + Sid; } }
    internal static string ExitName { get { return @"Local\SYNENIA.Commander.Tray.Exit." + Sid; } }

    [STAThread]
    private static int Main() {
        bool created;
        using (Mutex mutex = new Mutex(true, MutexName, out created)) {
            // This return sits outside the try, so the finally never releases a mutex this process
            // does not own.
            if (!created) return 0;
            try {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (TrayContext context = new TrayContext()) Application.Run(context);
                return 0;
            } catch {
                MessageBox.Show("트레이를 시작하지 못했습니다. SYNENIA 로그와 설치 상태를 확인해 주세요.", "SYNENIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }
}
