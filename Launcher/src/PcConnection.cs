using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/* Browser-first PC registration. SYNENIA Agent must already be installed.
   The launcher opens a session with the local Agent using a stored setup or
   desktop-login secret and asks it to start a Connect flow, which yields the
   browser URL and a 4-digit confirmation number. */
internal sealed class PcConnection {
    /// <summary>
    /// Browser address that Start has already checked: absolute, and https unless it is plain http
    /// on a loopback host.
    /// </summary>
    internal string Url;
    /// <summary>
    /// Confirmation number from the Agent, accepted only when it is exactly four digits.
    /// </summary>
    internal string Confirm;
    /// <summary>
    /// UTC instant converted from the Agent's expiresAt Unix milliseconds; for example, 90000
    /// becomes 90 seconds after the epoch.
    /// </summary>
    internal DateTime Expires;

    /// <summary>
    /// Blocks the caller until the whole exchange finishes. Returns null when the Agent is not in
    /// auth_required, Connect is unavailable, a needed secret or default is absent, password login
    /// is required, or connect-start answers CONFLICT. Any other failure is thrown.
    /// </summary>
    internal static PcConnection Start(DesktopManagement m) {
        // Running the async body through Task.Run starts it on a pool thread without the caller's
        // synchronization context, so the blocking GetResult below waits only on pool work.
        return Task.Run<PcConnection>(async delegate {
            HttpClientHandler handler = new HttpClientHandler();
            // The local Agent is reached directly. Redirects are not followed, and cookies are not
            // stored, because Set-Cookie is collected by hand below.
            handler.UseProxy = false;
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            using (HttpClient http = new HttpClient(handler)) {
                http.Timeout = TimeSpan.FromSeconds(30.0);
                // A reply without connectState throws KeyNotFoundException rather than returning
                // null.
                Dictionary<string, object> h = await m.Health().ConfigureAwait(false);
                string state = Convert.ToString(h["connectState"]);
                if (state != "auth_required") return null;
                // Parse yields null for invalid JSON or a non-object, and that is treated like
                // Connect being unavailable.
                Dictionary<string, object> info = Parse(await http.GetStringAsync(m.Origin + "/api/info").ConfigureAwait(false));
                if (info == null || !Convert.ToBoolean(info["connectAvailable"])) return null;

                // Each branch that reaches connect-start assigns csrf, and every other path
                // returns, so both values are set before the call.
                string cookie = "";
                string csrf;
                // First-run setup registers the Agent with the bootstrap secret, the default name
                // and the default root as the only root.
                if (Convert.ToBoolean(info["setupRequired"])) {
                    Dictionary<string, object> defaults = info.ContainsKey("defaults") ? info["defaults"] as Dictionary<string, object> : null;
                    string code = m.Secret("bootstrap.dpapi");
                    if (defaults == null || code == null) return null;
                    using (HttpResponseMessage r = await Post(http, m, "/api/setup",
                        new Dictionary<string, object> { { "code", code }, { "name", defaults["name"] }, { "roots", new object[] { defaults["root"] } } },
                        null, null).ConfigureAwait(false)) {
                        Dictionary<string, object> bodyInfo = await Read(r).ConfigureAwait(false);
                        // Only the name=value part of each Set-Cookie is kept. For example,
                        // "sid=abc; Path=/" becomes "sid=abc", while "old=; Max-Age=0" becomes
                        // "old=" and is dropped by the filter.
                        List<string> cookies = new List<string>();
                        if (r.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> set))
                            foreach (string c in set) cookies.Add(c.Split(';')[0]);
                        cookie = string.Join("; ", cookies.Where(c => !c.EndsWith("=")));
                        // The CSRF token from this body must accompany the session cookie on
                        // connect-start.
                        csrf = Convert.ToString(bodyInfo["csrf"]);
                    }
                } else if (!Convert.ToBoolean(info["passwordLogin"])) {
                    string code = m.Secret("desktop-login.dpapi");
                    if (code == null) return null;
                    using (HttpResponseMessage r = await Post(http, m, "/api/desktop-login", new Dictionary<string, object> { { "code", code } }, null, null).ConfigureAwait(false)) {
                        Dictionary<string, object> bodyInfo = await Read(r).ConfigureAwait(false);
                        List<string> cookies = new List<string>();
                        if (r.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> set))
                            foreach (string c in set) cookies.Add(c.Split(';')[0]);
                        cookie = string.Join("; ", cookies.Where(c => !c.EndsWith("=")));
                        csrf = Convert.ToString(bodyInfo["csrf"]);
                    }
                } else return null;

                Dictionary<string, object> b;
                try {
                    // An empty JSON object is posted, authenticated by the cookie and CSRF header
                    // from the login step.
                    using (HttpResponseMessage r = await Post(http, m, "/api/connect-start", new Dictionary<string, object>(), cookie, csrf).ConfigureAwait(false))
                        b = await Read(r).ConfigureAwait(false);
                } catch (LocalFault e) {
                    // CONFLICT ends quietly with null; any other Agent error code still
                    // propagates.
                    if (e.Code == "CONFLICT") return null;
                    throw;
                }
                string confirm = Convert.ToString(b["confirm"]);
                Uri url;
                // Rejects a non-absolute URL, any scheme other than https or loopback http, and a
                // confirmation that is not four digits.
                if (!Uri.TryCreate(Convert.ToString(b["url"]), UriKind.Absolute, out url) ||
                    (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)) ||
                    !Regex.IsMatch(confirm, @"^\d{4}$")) throw new InvalidDataException("SYNENIA Connect 연결 정보가 올바르지 않습니다.");
                // AbsoluteUri stores the parsed, normalized form rather than the raw string.
                return new PcConnection { Url = url.AbsoluteUri, Confirm = confirm,
                    Expires = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(b["expiresAt"])).UtcDateTime };
            }
        }).GetAwaiter().GetResult();
    }

    private static Dictionary<string, object> Parse(string text) {
        // Any deserializer exception becomes null, so callers check for null instead of catching.
        try { return DesktopFiles.Json.DeserializeObject(text) as Dictionary<string, object>; }
        catch { return null; }
    }

    /// <summary>
    /// The body is returned only for a success status with a JSON object. Otherwise it throws
    /// LocalFault with the Agent's error code and message, or INTERNAL with the status, e.g.
    /// "(502)".
    /// </summary>
    private static async Task<Dictionary<string, object>> Read(HttpResponseMessage r) {
        string text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
        Dictionary<string, object> body = Parse(text);
        if (r.IsSuccessStatusCode && body != null) return body;
        Dictionary<string, object> e = body != null && body.ContainsKey("error") ? body["error"] as Dictionary<string, object> : null;
        throw new LocalFault(e != null ? Convert.ToString(e["code"]) : "INTERNAL",
            e != null ? Convert.ToString(e["message"]) : "SYNENIA Agent 요청이 실패했습니다. (" + (int)r.StatusCode + ")");
    }

    /// <summary>
    /// Every request sends an Origin header equal to the Agent origin. Cookie and CSRF headers are
    /// added only when non-null, so an empty cookie string is still sent.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient http, DesktopManagement m, string route, object data, string cookie, string csrf) {
        HttpRequestMessage q = new HttpRequestMessage(HttpMethod.Post, m.Origin + route) {
            Content = new StringContent(DesktopFiles.Json.Serialize(data), Encoding.UTF8, "application/json")
        };
        q.Headers.TryAddWithoutValidation("Origin", m.Origin);
        if (cookie != null) q.Headers.TryAddWithoutValidation("Cookie", cookie);
        if (csrf != null) q.Headers.TryAddWithoutValidation("X-Synenia-CSRF", csrf);
        return http.SendAsync(q);
    }
}

/* Shows the confirmation number, opens the browser, and updates when the
   Agent reports the PC as connected or the confirmation time runs out. */
internal sealed class ConnectWindow : System.Windows.Forms.Form {
    private readonly System.Windows.Forms.Label status;
    private readonly System.Windows.Forms.Button reopen;
    /// <summary>
    /// Volatile because FormClosed writes it on the UI thread while Watch reads it on the polling
    /// thread.
    /// </summary>
    private volatile bool closed;

    internal ConnectWindow(DesktopManagement m, PcConnection c) {
        Text = "SYNENIA Commander - PC 연결";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        TopMost = true;
        ClientSize = new System.Drawing.Size(440, 226);
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        try {
            // A missing or unreadable icon is ignored and the default form icon stays.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        } catch {
        }

        System.Windows.Forms.Label guide = new System.Windows.Forms.Label {
            Text = "브라우저에서 SYNENIA 계정으로 로그인하세요. 브라우저에 보이는 확인 번호가 아래 번호와 같으면 [이 PC 연결]을 누르세요.",
            AutoSize = false
        };
        guide.SetBounds(20, 16, 400, 40);
        System.Windows.Forms.Label code = new System.Windows.Forms.Label {
            Text = c.Confirm,
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font(Font.FontFamily, 28.0f, System.Drawing.FontStyle.Bold)
        };
        code.SetBounds(20, 58, 400, 56);
        status = new System.Windows.Forms.Label { Text = "연결을 기다리는 중입니다.", AutoSize = false };
        status.SetBounds(20, 122, 400, 48);
        reopen = new System.Windows.Forms.Button { Text = "브라우저 다시 열기", AutoSize = true, Location = new System.Drawing.Point(20, 180) };
        reopen.Click += delegate { Browser.Open(c.Url); };
        System.Windows.Forms.Button close = new System.Windows.Forms.Button { Text = "닫기" };
        close.SetBounds(340, 180, 80, 28);
        close.Click += delegate { Close(); };
        // Lets Esc close the dialog through the same button.
        CancelButton = close;
        Controls.AddRange(new System.Windows.Forms.Control[] { guide, code, status, reopen, close });
        // Watch sees this at its next loop check, so polling stops within one sleep interval after
        // closing.
        FormClosed += delegate { closed = true; };
        // The browser opens and polling starts only once the form is visible. The thread is
        // background so it cannot keep the process alive.
        Shown += delegate {
            Browser.Open(c.Url);
            new System.Threading.Thread(delegate () { Watch(m, c); }) { IsBackground = true }.Start();
        };
    }

    /// <summary>
    /// Polls Health every 1.5 seconds and ends on connected, on expiry, or when the form closes.
    /// Both endings leave the final message in the status label.
    /// </summary>
    private void Watch(DesktopManagement m, PcConnection c) {
        while (!closed) {
            string state = null;
            // Health failures leave state null and are retried on the next pass instead of ending
            // the watch.
            try { state = Convert.ToString(m.Health().GetAwaiter().GetResult()["connectState"]); } catch { }
            if (state == "connected") {
                Report("이 PC가 NOLDA에 연결되었습니다. 이제 브라우저의 안내대로 사용하는 AI 앱에 NOLDA를 연결하세요. 이 창은 닫아도 됩니다.");
                return;
            }
            // Compared in UTC, matching how Expires was built.
            if (DateTime.UtcNow > c.Expires) {
                Report("확인 시간이 지났습니다. 시작 메뉴에서 SYNENIA Commander를 열고 [SYNENIA 계정에 내 PC 연결]을 다시 누르세요.");
                return;
            }
            System.Threading.Thread.Sleep(1500);
        }
    }

    private void Report(string text) {
        try {
            // UI controls may only change on their own thread, so the update is queued there.
            // Exceptions such as a destroyed handle after closing are swallowed.
            BeginInvoke((System.Windows.Forms.MethodInvoker)delegate {
                status.Text = text;
                // Reopening the browser has no further use once the outcome is final.
                reopen.Visible = false;
            });
        } catch {
        }
    }
}
