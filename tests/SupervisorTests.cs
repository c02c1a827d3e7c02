/*
 * Runs Supervisor.exe under mono against a temporary install root that holds a copied node binary
 * and a small engine script, then checks the files left in data. The engine writes
 * agent-runtime.json and exits once stop-request.json names its pid and runId, so adoption and
 * stopping can be seen from those files. The tests cover supervising and adopting across
 * supervisor restarts, the crash-loop limit, a malformed version, the --identify mode and
 * DesktopListener's check of which process owns a port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class SupervisorTests {
  // A small engine: exits 3 at once while data/crash exists, else records its pid, runId and
  // connect URL and runs until stop-request.json names it.
  const string Engine = @"import fs from 'node:fs'; const d = process.env.SYNENIA_DATA;
if (fs.existsSync(d + '/crash')) process.exit(3);
fs.writeFileSync(d + '/agent-runtime.json', JSON.stringify({ pid: process.pid, runId: 'r1', url: process.env.SYNENIA_CONNECT_URL || null }));
setInterval(() => { try { const s = JSON.parse(fs.readFileSync(d + '/stop-request.json', 'utf8')); if (s.pid === process.pid && s.runId === 'r1') process.exit(0); } catch { } }, 100);";

  static string Root(string version = "1.0.0") {
    // The folder is always versions/1.0.0 and only current.json takes the given version, so
    // Root("1.0") names a version string the supervisor must reject.
    string root = Lab.Temp(), folder = Path.Combine(root, "versions", "1.0.0");
    Directory.CreateDirectory(folder); Directory.CreateDirectory(Path.Combine(root, "data"));
    File.Copy(Lab.Node, Path.Combine(folder, "node.exe"));
    File.WriteAllText(Path.Combine(folder, "commander.mjs"), Engine);
    File.WriteAllText(Path.Combine(root, "current.json"), "{\"version\":\"" + version + "\"}");
    return root;
  }

  static Process Supervise(string arguments) { return Lab.Start("mono", "\"" + Path.Combine(Lab.Bin, "Supervisor.exe") + "\" " + arguments, Lab.Bin); }
  /// <summary>
  /// A missing file reads as "", so Contains checks can be polled before the supervisor has written
  /// anything.
  /// </summary>
  static string Data(string root, string name) { string file = Path.Combine(root, "data", name); return File.Exists(file) ? File.ReadAllText(file) : ""; }
  /// <summary>
  /// int.Parse("") throws when agent.pid is absent, so this is called only after the engine has
  /// been seen running.
  /// </summary>
  static int Pid(string root) { return int.Parse(Data(root, "agent.pid").Trim()); }

  [Fact]
  public void SupervisesEngineAdoptsItAndStopsOnNewVersion() {
    string root = Root();
    File.WriteAllText(Path.Combine(root, "data", "connect-runtime.json"), "{\"mode\":\"internal\",\"origin\":\"http://127.0.0.1:9\"}");
    var first = Supervise("\"" + root + "\"");
    Lab.Until(() => Data(root, "agent-runtime.json").Contains("127.0.0.1:9"), 20);
    int engine = Pid(root);
    Assert.Contains("\"state\":\"engine_started\"", Data(root, "supervisor.log"));
    Assert.Equal(first.Id.ToString(), Data(root, "supervisor.pid"));
    // Killing the supervisor leaves the engine running; the second supervisor must adopt that same
    // pid instead of starting another.
    first.Kill(); first.WaitForExit();
    var second = Supervise("\"" + root + "\"");
    Lab.Until(() => Data(root, "supervisor.log").Contains("\"state\":\"engine_adopted\",\"pid\":" + engine), 20);
    // Written aside and moved in, as an update does, so the supervisor never reads half a file.
    File.WriteAllText(Path.Combine(root, "next.json"), "{\"version\":\"1.0.1\"}");
    File.Replace(Path.Combine(root, "next.json"), Path.Combine(root, "current.json"), null);
    // A version change makes the supervisor exit 0 after asking the engine to stop by its exact
    // pid and runId.
    Assert.True(second.WaitForExit(15000));
    Assert.Equal(0, second.ExitCode);
    Assert.Contains("\"pid\":" + engine + ",\"runId\":\"r1\"", Data(root, "stop-request.json"));
  }

  [Fact]
  public void RestartsCrashesThenStopsAfterFiveQuickOnes() {
    string root = Root();
    // While this file exists the engine exits 3 at once, so every start counts as a crash.
    File.WriteAllText(Path.Combine(root, "data", "crash"), "");
    var supervisor = Supervise("\"" + root + "\"");
    Assert.True(supervisor.WaitForExit(40000));
    Assert.Equal(1, supervisor.ExitCode);
    // Exactly five unexpected exits are logged before the supervisor gives up with exit code 1 and
    // writes crash_loop into the stop marker.
    Assert.Equal(5, Data(root, "supervisor.log").Split('\n').Count(l => l.Contains("unexpected_exit")));
    Assert.Contains("crash_loop", Data(root, "agent-stopped.json"));
    // The marker now keeps the next run from starting anything.
    var next = Supervise("\"" + root + "\"");
    Assert.True(next.WaitForExit(10000)); Assert.Equal(0, next.ExitCode);
    // The count stays at five, showing the second run never started the engine.
    Assert.Equal(5, Data(root, "supervisor.log").Split('\n').Count(l => l.Contains("unexpected_exit")));
  }

  [Fact]
  public void InvalidVersionFails() {
    string root = Root("1.0");
    var supervisor = Supervise("\"" + root + "\"");
    Assert.True(supervisor.WaitForExit(10000));
    Assert.Equal(1, supervisor.ExitCode);
    // "1.0" lacks a third part, and the failure is logged with the exception type in the state
    // name.
    Assert.Contains("supervisor_failed_InvalidOperationException", Data(root, "supervisor.log"));
  }

  [Fact]
  public void IdentifiesProcess() {
    string node = Path.Combine(Root(), "versions", "1.0.0", "node.exe");
    // The "a b" argument contains a space, to check how the reconstructed command line quotes it.
    using (var target = Lab.Start(node, "-e \"setTimeout(() => {}, 30000)\" \"a b\"", Lab.Bin)) {
      try {
        var identify = Supervise("--identify " + target.Id);
        string output = identify.StandardOutput.ReadToEnd(); identify.WaitForExit();
        Assert.Equal(0, identify.ExitCode);
        var result = (System.Collections.Generic.Dictionary<string, object>)Lab.Json.DeserializeObject(output);
        Assert.Equal(node, result["executablePath"]);
        // Every part is quoted, the executable included, and the embedded script keeps its spaces
        // and braces inside one pair of quotes.
        Assert.Equal("\"" + node + "\" \"-e\" \"setTimeout(() => {}, 30000)\" \"a b\"", result["commandLine"]);
      } finally { target.Kill(); }
    }
    // A pid that does not parse ("12x") exits 2, while a well-formed pid at int.MaxValue exits 3.
    foreach (var bad in new[] { Tuple.Create("12x", 2), Tuple.Create("2147483647", 3) }) {
      var identify = Supervise("--identify " + bad.Item1); identify.WaitForExit();
      Assert.Equal(bad.Item2, identify.ExitCode);
    }
  }

  [Fact]
  public void ListenerMatchesOnlyItsOwner() {
    // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
    var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
    try {
      int port = ((IPEndPoint)listener.LocalEndpoint).Port, pid = Process.GetCurrentProcess().Id;
      Assert.True(DesktopListener.Matches(port, pid));
      // The same port with another pid does not match, so ownership is checked and not just
      // whether the port is open.
      Assert.False(DesktopListener.Matches(port, pid + 1));
    } finally { listener.Stop(); }
  }
}
