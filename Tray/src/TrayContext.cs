using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The tray icon and its menu. Polls the Agent's /health and brings up the approval window when
/// more requests are pending than it last saw, so "나중에" holds for the tasks already seen.
/// </summary>
internal sealed class TrayContext : ApplicationContext {
    internal const string Origin = "http://127.0.0.1:47831";
    internal readonly ApprovalForm Form = new ApprovalForm(Origin);
    readonly NotifyIcon icon = new NotifyIcon();
    readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 3000 };
    readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(2) };
    readonly EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.ManualReset, TrayProgram.ExitName);
    int seen;
    bool polling;

    internal TrayContext() {
        try {
            icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        } catch {
        }
        icon.Text = "SYNENIA Commander";
        icon.ContextMenuStrip = new ContextMenuStrip();
        icon.ContextMenuStrip.Items.Add("승인 대기 작업 보기", null, async delegate { await Form.ShowPending(); });
        icon.ContextMenuStrip.Items.Add("트레이 종료", null, delegate { ExitThread(); });
        icon.DoubleClick += async delegate { await Form.ShowPending(); };
        icon.Visible = true;
        poll.Tick += async delegate { await Poll(); };
        poll.Start();
    }

    async Task Poll() {
        // The exit event is checked on the UI thread, so the message loop ends where it runs.
        if (exit.WaitOne(0)) { ExitThread(); return; }
        if (polling) return;
        polling = true;
        // No session is needed for /health, and a failed check waits for the next tick.
        try {
            var health = new JavaScriptSerializer().DeserializeObject(await client.GetStringAsync(Origin + "/health")) as Dictionary<string, object>;
            int pending = Convert.ToInt32(health["pendingApprovals"]);
            bool rose = pending > seen;
            seen = pending;
            if (rose && !Form.Visible) await Form.ShowPending();
        } catch {
        } finally { polling = false; }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) { poll.Dispose(); icon.Visible = false; icon.Dispose(); Form.Dispose(); client.Dispose(); exit.Dispose(); }
        base.Dispose(disposing);
    }
}
