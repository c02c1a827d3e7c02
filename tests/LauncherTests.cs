/*
 * Exercises the launcher executable end to end, along with the DesktopManagement, DesktopFiles and
 * PcConnection types, against temporary roots. The end-to-end tests start Launcher.exe under mono
 * with SYNENIA_BROWSER_LOG set, so a page the launcher opens is checked by reading that log file.
 * Tests that start real processes end in Shut, so a failed assertion still stops the supervisor,
 * engine and tray. The connect tests start an agent with Lab.Agent and always stop it in a finally
 * block; each settings change there builds on the ones before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class LauncherTests {
  /// <summary>
  /// The browser log defaults to root/browser.log when the caller gives none, which is where the
  /// page assertions read it.
  /// </summary>
  static Process Launch(string root, string option, string browserLog = null) {
    return Lab.Start("mono", "Launcher.exe " + option, root, new Dictionary<string, string> { { "SYNENIA_BROWSER_LOG", browserLog ?? Path.Combine(root, "browser.log") } });
  }

  static int Run(string root, string option) {
    // The 90 s bound makes a hung launcher fail the assertion instead of blocking the test, and
    // ExitCode is read only after the process has exited.
    using (var launcher = Launch(root, option)) { Assert.True(launcher.WaitForExit(90000)); return launcher.ExitCode; }
  }

  /// <summary>Stops what the launcher started in a root: the supervisor, its engine and a tray.</summary>
  static void Shut(string root) {
    // The marker is written first because the supervisor tests show it keeps a supervisor from
    // starting anything; the test then waits up to 20 s for health to stop answering.
    File.WriteAllText(Path.Combine(root, "data", "agent-stopped.json"), "{}");
    Lab.Until(() => Lab.Health() == null, 20);
    // The tray is matched by its full command line under this root, so trays started by other
    // tests' roots are left running.
    Process.Start("pkill", "-f \"" + root + "/Tray.exe\"").WaitForExit();
  }

  [Fact]
  public void StartsAgentWhenUnhealthyThenOpensPage() {
    string root = Lab.Root(programs: true);
    try {
      // No agent answers before the launch, so the health read afterwards must come from this run.
      Assert.Null(Lab.Health());
      Assert.Equal(0, Run(root, ""));
      var health = Lab.Health();
      Assert.Equal("1.0.0", health["version"]);
      // The engine answering health must be the process recorded in data/agent.pid.
      Assert.Equal(File.ReadAllText(Path.Combine(root, "data", "agent.pid")).Trim(), Convert.ToString(health["pid"]));
      // The supervisor is still alive after the launcher has exited with 0, so the launcher hands
      // it off rather than waiting on it.
      Assert.False(Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(root, "data", "supervisor.pid")))).HasExited);
      Assert.Equal(0, Run(root, "--page"));
      // The bootstrap code is escaped into the fragment: a code "a b" gives Origin +
      // "/#setup=a%20b".
      Assert.Equal(Lab.Origin + "/#setup=" + Uri.EscapeDataString((string)Lab.Settings(root)["bootstrapCode"]), File.ReadAllText(Path.Combine(root, "browser.log")).Trim());
    } finally { Shut(root); }
  }

  [Fact]
  public void AutostartRunsStartScriptWithTray() {
    string root = Lab.Root(programs: true);
    try {
      // --autostart exits before the agent is up, so health and the tray process are polled
      // afterwards, for 30 s and 10 s.
      Assert.Equal(0, Run(root, "--autostart"));
      Lab.Until(() => Lab.Health() != null, 30);
      // pgrep exits 0 only when some process matches the pattern.
      Lab.Until(() => { using (var find = Process.Start("pgrep", "-f \"" + root + "/Tray.exe\"")) { find.WaitForExit(); return find.ExitCode == 0; } }, 10);
    } finally { Shut(root); }
  }

  [Fact]
  public void UnknownOptionShowsErrorAndFails() {
    string root = Lab.Root(programs: true);
    using (var launcher = Launch(root, "--bogus")) {
      // The error box waits for its OK, as a user would press it.
      Process.Start("xdotool", "search --sync --name \"SYNENIA Commander\"").WaitForExit(30000);
      Process.Start("xdotool", "key Return").WaitForExit();
      Assert.True(launcher.WaitForExit(30000));
      // An unknown option ends with exit code 1 only after the box is dismissed.
      Assert.Equal(1, launcher.ExitCode);
    }
  }

  [Fact]
  public void WithinRefusesPathsOutsideRoot() {
    string root = Lab.Temp();
    Assert.Equal(Path.Combine(root, "Start.ps1"), DesktopFiles.Within(root, "Start.ps1"));
    // A sibling such as root "/tmp/x" and "/tmp/x2/Start.ps1" shares the root's text prefix, yet
    // it must still be refused.
    Assert.Throws<IOException>(() => DesktopFiles.Within(root, "../" + Path.GetFileName(root) + "2/Start.ps1"));
    Assert.Throws<IOException>(() => DesktopFiles.Within(root, "../Start.ps1"));
  }

  [Fact]
  public void InitialUrlPrefersSetupCodeThenDesktopCode() {
    string root = Lab.Root();
    var m = new DesktopManagement(root, 47831);
    var settings = Lab.Settings(root);
    // Precedence: while data/bootstrap.dpapi exists, the setup code wins.
    Assert.Equal(Lab.Origin + "/#setup=" + Uri.EscapeDataString((string)settings["bootstrapCode"]), m.InitialUrl());
    File.Delete(Path.Combine(root, "data", "bootstrap.dpapi"));
    // Once the bootstrap file is gone, the desktop-login code is used; the expected codes come
    // from the settings read before either delete.
    Assert.Equal(Lab.Origin + "/#desktop=" + Uri.EscapeDataString((string)settings["desktopCode"]), m.InitialUrl());
    File.Delete(Path.Combine(root, "data", "desktop-login.dpapi"));
    // With neither file present, the bare origin is returned.
    Assert.Equal(Lab.Origin, m.InitialUrl());
  }

  [Fact]
  public void ConnectsThroughSetupAndBrowserConfirmation() {
    string root = Lab.Root(), log = Path.Combine(root, "browser.log");
    // These are set in the test process itself because PcConnection and ConnectWindow run here,
    // not in a child; stubs/bin is searched first on PATH.
    Environment.SetEnvironmentVariable("SYNENIA_BROWSER_LOG", log);
    Environment.SetEnvironmentVariable("PATH", Path.Combine(Lab.Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    var agent = Lab.Agent(root);
    try {
      var m = new DesktopManagement(root, 47831);
      var connection = PcConnection.Start(m);
      // A started flow carries a four-digit confirmation code.
      Assert.Matches(@"^\d{4}$", connection.Confirm);
      // Starting the flow uses up the setup code file.
      Assert.False(File.Exists(Path.Combine(root, "data", "bootstrap.dpapi")));
      Lab.OnUi(async () => {
        using (var window = new ConnectWindow(m, connection)) {
          window.Show();
          // Showing the window is what opens connection.Url, which is checked through the log.
          await Lab.Wait(() => File.Exists(log), 10);
          Assert.Equal(connection.Url, File.ReadAllText(log).Trim());
          // The user presses the page's button, which posts its form.
          string flow = Regex.Match(connection.Url, "flow=(.+)$").Groups[1].Value;
          using (var http = new HttpClient())
          using (var request = new HttpRequestMessage(HttpMethod.Post, Lab.Origin + "/connect/confirm") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "flow", flow } }) }) {
            // The post carries the agent's own origin, as the page's form would.
            request.Headers.Add("Origin", Lab.Origin);
            Assert.True((await http.SendAsync(request)).IsSuccessStatusCode);
          }
          var status = Lab.Field<Label>(window, "status");
          // The window reports success only after the confirmation has been posted, polled for up
          // to 10 s.
          await Lab.Wait(() => status.Text.Contains("연결되었습니다"), 10);
        }
      });
      // The agent itself records the connected state, checked after the window has been disposed.
      Assert.Equal("connected", Lab.Health()["connectState"]);
    } finally { Lab.Stop(agent); }
  }

  [Fact]
  public void ConnectRules() {
    string root = Lab.Root();
    var m = new DesktopManagement(root, 47831);
    var agent = Lab.Agent(root);
    try {
      // Setup done: the desktop-login code signs in; a second flow while one is open is a CONFLICT.
      Lab.Settings(root, s => s["setupDone"] = true);
      Assert.NotNull(PcConnection.Start(m));
      Assert.Null(PcConnection.Start(m));
      // With password login turned on, no flow starts even though setupDone is still true.
      Lab.Settings(root, s => s["passwordLogin"] = true);
      Assert.Null(PcConnection.Start(m));
      Lab.Settings(root, s => { s["passwordLogin"] = false; s["desktopCode"] = "other"; });
      // A desktop code that differs from the agent's is refused with a LocalFault whose Code is
      // UNAUTHORIZED, not with null.
      Assert.Equal("UNAUTHORIZED", Assert.Throws<LocalFault>(() => PcConnection.Start(m)).Code);
      Lab.Settings(root, s => s["connectState"] = "connected");
      // An agent that is already connected starts no new flow.
      Assert.Null(PcConnection.Start(m));
    } finally { Lab.Stop(agent); }
    // Plain http is accepted only on loopback.
    string other = Lab.Root();
    // A second root with a non-loopback plain-http origin is refused with InvalidDataException
    // before any flow starts.
    agent = Lab.Agent(other, "http://example.com");
    try {
      Assert.Throws<InvalidDataException>(() => PcConnection.Start(new DesktopManagement(other, 47831)));
    } finally { Lab.Stop(agent); }
  }
}
