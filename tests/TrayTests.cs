/*
 * Drives TrayContext and ApprovalForm on the UI thread against an agent whose settings hold three
 * pending tasks, one of each action kind. WithAgent writes those tasks, lets each test change the
 * settings further, starts the agent, and always stops it afterwards. Tests cover when the tray
 * brings up its window, the login error messages, the order and rules of approving and rejecting,
 * and token refresh when the account changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class TrayTests {
  /// <summary>
  /// Tasks listed oldest first: a setting change, input to a running process, and an agent task
  /// whose approvalChoice starts in review mode.
  /// </summary>
  const string Tasks = @"[
    { ""id"": ""t1"", ""state"": ""REQUESTED"", ""action"": { ""kind"": ""setting"", ""key"": ""autostart"", ""value"": ""on"" }, ""preview"": { ""diff"": ""-autostart=off\n+autostart=on"" } },
    { ""id"": ""t2"", ""state"": ""REQUESTED"", ""action"": { ""kind"": ""session"", ""operation"": ""input"", ""input"": ""y"" }, ""preview"": { ""session"": { ""pid"": 42, ""command"": ""npm init"", ""cwd"": ""/srv"" } } },
    { ""id"": ""t3"", ""state"": ""REQUESTED"", ""action"": { ""kind"": ""agent"", ""agent"": ""codex"", ""cwd"": ""/srv"", ""task"": ""Add tests"" }, ""approvalChoice"": { ""scope"": ""local-pc"", ""mode"": ""review"", ""roots"": [""/srv""] } }
  ]";

  /// <summary>Runs the body against a stand-in agent holding the tasks above, with the settings changed.</summary>
  static void WithAgent(Action<Dictionary<string, object>> change, Func<string, Task> body) {
    string root = Lab.Root();
    // The change runs after the tasks are written, so it can replace them, as the first test does
    // with an empty list.
    Lab.Settings(root, s => { s["tasks"] = Lab.Json.DeserializeObject(Tasks); change(s); });
    var agent = Lab.Agent(root);
    try { Lab.OnUi(() => body(root)); } finally { Lab.Stop(agent); }
  }

  /// <summary>
  /// Reads the Text of the control held in the owner's field of that name.
  /// </summary>
  static string Text(Control owner, string name) { return Lab.Field<Control>(owner, name).Text; }

  [Fact]
  public void TrayBringsUpApprovalWindowForNewRequestOnly() {
    // Starting with no tasks lets the tray see an empty list first, so the tasks added later count
    // as new requests.
    WithAgent(s => s["tasks"] = new object[0], async root => {
      using (var tray = new TrayContext()) {
        await Task.Delay(3500);
        Lab.Settings(root, s => s["tasks"] = Lab.Json.DeserializeObject(Tasks));
        await Lab.Wait(() => tray.Form.Visible, 10);
        // A user who has not logged in is shown the login panel first.
        Assert.True(Lab.Field<Panel>(tray.Form, "loginPanel").Visible);
        // The user's close hides the window, and the tasks already seen do not bring it back.
        tray.Form.Close();
        await Task.Delay(3500);
        Assert.False(tray.Form.Visible);
      }
    });
  }

  [Fact]
  public void LoginErrors() {
    WithAgent(s => { }, async root => {
      using (var form = new ApprovalForm(Lab.Origin)) {
        form.Password = "wrong"; await form.Login();
        Assert.Equal("비밀번호를 확인해 주세요.", Text(form, "loginError"));
        // With the first failure, this makes five wrong passwords in a row; after them even the
        // right password gets the try-again-later message.
        for (int i = 0; i < 4; i++) { form.Password = "wrong"; await form.Login(); }
        form.Password = Lab.Password; await form.Login();
        Assert.Equal("잠시 후 다시 시도해 주세요.", Text(form, "loginError"));
      }
      // Nothing listens on port 1, so login reports that the agent could not be reached.
      using (var form = new ApprovalForm("http://127.0.0.1:1")) {
        form.Password = Lab.Password; await form.Login();
        Assert.Equal("NOLDA Agent에 연결하지 못했습니다.", Text(form, "loginError"));
      }
    });
  }

  [Fact]
  public void RendersApprovesAndRejectsNewestTaskFirst() {
    string log = Path.Combine(Lab.Temp(), "browser.log");
    Environment.SetEnvironmentVariable("SYNENIA_BROWSER_LOG", log);
    Environment.SetEnvironmentVariable("PATH", Path.Combine(Lab.Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    WithAgent(s => { }, async root => {
      using (var form = new ApprovalForm(Lab.Origin)) {
        form.Show();
        form.Password = Lab.Password; await form.Login();
        // The last-listed task, t3, is shown first, and the counter covers all three.
        Assert.Equal("t3", form.CurrentTaskId);
        Assert.Equal("AI 에이전트 작업 시작", Text(form, "heading"));
        Assert.Equal("승인 대기 3건", Text(form, "counter"));
        // The agent task needs the acknowledgement, and a broader mode needs its consent.
        await form.Decide(true);
        form.Acknowledge = true; form.SelectedApprovalMode = "direct"; await form.Decide(true);
        Assert.Equal("REVIEWING", Lab.Task(root, "t3")["state"]);
        form.ModeConsent = true; await form.Decide(true);
        // The approval records the acknowledged user scope and the chosen direct mode; the form
        // then moves on to t2.
        Assert.Equal("{\"acknowledgedUserScope\":true,\"choice\":{\"mode\":\"direct\",\"scope\":\"local-pc\",\"acknowledged\":true}}", Lab.Json.Serialize(Lab.Task(root, "t3")["approved"]));
        Assert.Equal("t2", form.CurrentTaskId);
        Assert.Equal("프로세스 입력", Text(form, "heading"));
        // Detail lines are joined with \r\n, giving the process pid and its original command.
        Assert.Contains("대상 프로세스: 42\r\n원래 명령: npm init", Text(form, "detail"));
        await form.Decide(false);
        // Rejecting sets REJECTED and moves on to the oldest task, t1.
        Assert.Equal("REJECTED", Lab.Task(root, "t2")["state"]);
        Assert.Equal("t1", form.CurrentTaskId);
        // A setting task shows "key = value" and then the diff from its preview.
        Assert.Contains("autostart = on\r\n\r\n-autostart=off\r\n+autostart=on", Text(form, "detail"));
        Lab.Field<Button>(form, "web").PerformClick();
        await Lab.Wait(() => File.Exists(log), 10);
        // The web button opens the agent page for the current task, caught by the browser log.
        Assert.Equal(Lab.Origin + "/?taskId=t1", File.ReadAllText(log).Trim());
        await form.Decide(true);
        // A setting task is approved with no scope acknowledgement and no choice.
        Assert.Equal("{\"acknowledgedUserScope\":null,\"choice\":null}", Lab.Json.Serialize(Lab.Task(root, "t1")["approved"]));
        Assert.Equal("", form.CurrentTaskId);
        // Once no task is left, the current id is empty and the form hides itself.
        Assert.False(form.Visible);
      }
    });
  }

  [Fact]
  public void ExpiredTokenRefreshesForSameAccountOnly() {
    // A 1 s token lifetime means each 1.2 s pause lets the token expire before the next load.
    WithAgent(s => s["csrfTtlMs"] = 1000, async root => {
      using (var form = new ApprovalForm(Lab.Origin)) {
        form.Password = Lab.Password; await form.Login();
        await Task.Delay(1200); await form.LoadNext();
        // After expiry the same account gets a fresh token silently, so t3 loads again.
        Assert.Equal("t3", form.CurrentTaskId);
        Lab.Settings(root, s => s["account"] = "other-account");
        await Task.Delay(1200); await form.LoadNext();
        // After the account changes, the refresh is refused: the task is cleared and the user is
        // asked to enter the password again.
        Assert.Equal("", form.CurrentTaskId);
        Assert.Equal("로그인 시간이 지났습니다. 비밀번호를 다시 입력해 주세요.", Text(form, "loginError"));
      }
    });
  }
}
