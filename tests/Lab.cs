using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The agent's port is fixed, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test helpers: temporary install roots laid by stubs/install.sh, the stand-in agent, and a
/// Windows Forms thread.
/// </summary>
internal static class Lab {
  internal const string Origin = "http://127.0.0.1:47831";
  internal const string Password = "pc-password";
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  internal static readonly string Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
  internal static readonly string Bin = Path.Combine(Repo, "bin");
  internal static readonly string Node = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists);

  static string Up(string dir) { while (!File.Exists(Path.Combine(dir, "Synenia.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/')); return dir; }

  internal static string Temp() { string dir = Path.Combine(Path.GetTempPath(), "synenia-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

  /// <summary>A root with the stand-in agent laid by the install step; with programs, also the built .exe files.</summary>
  internal static string Root(bool programs = false) {
    string root = Temp();
    if (programs) {
      foreach (string file in Directory.GetFiles(Bin)) File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
      Directory.CreateDirectory(Path.Combine(root, "WindowsPowerShell", "v1.0"));
      File.Copy(Path.Combine(Bin, "WindowsPowerShell", "v1.0", "powershell.exe"), Path.Combine(root, "WindowsPowerShell", "v1.0", "powershell.exe"));
    }
    using (var install = Start("/bin/bash", "\"" + Path.Combine(Repo, "stubs", "install.sh") + "\" \"" + root + "\"", root, new Dictionary<string, string> { { "SYNENIA_PC_PASSWORD", Password } })) {
      Assert.True(install.WaitForExit(60000)); Assert.Equal(0, install.ExitCode);
    }
    return root;
  }

  internal static Process Start(string file, string arguments, string cwd, Dictionary<string, string> env = null) {
    var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = cwd, RedirectStandardOutput = true };
    info.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
    if (env != null) foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
    return Process.Start(info);
  }

  /// <summary>Starts the stand-in agent of a root as the supervisor does, and waits for /health.</summary>
  internal static Process Agent(string root, string connectUrl = null) {
    string version = Path.Combine(root, "versions", "1.0.0");
    var env = new Dictionary<string, string> { { "SYNENIA_DATA", Path.Combine(root, "data") } };
    if (connectUrl != null) env["SYNENIA_CONNECT_URL"] = connectUrl;
    var agent = Start(Path.Combine(version, "node.exe"), "\"" + Path.Combine(version, "commander.mjs") + "\"", version, env);
    Until(() => Health() != null, 10);
    return agent;
  }

  internal static void Stop(Process process) { try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch { } process.Dispose(); }

  internal static Dictionary<string, object> Health() {
    try { using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) }) return Json.DeserializeObject(client.GetStringAsync(Origin + "/health").Result) as Dictionary<string, object>; } catch { return null; }
  }

  /// <summary>Reads, changes and writes the stand-in agent's settings file of a root.</summary>
  internal static Dictionary<string, object> Settings(string root, Action<Dictionary<string, object>> change = null) {
    string file = Path.Combine(root, "data", "agent-stub.json");
    var settings = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
    if (change != null) { change(settings); File.WriteAllText(file, Json.Serialize(settings)); }
    return settings;
  }

  internal static Dictionary<string, object> Task(string root, string id) { return ((object[])Settings(root)["tasks"]).Cast<Dictionary<string, object>>().Single(t => (string)t["id"] == id); }

  internal static void Until(Func<bool> done, int seconds) {
    for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100)) if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in " + seconds + " s.");
  }

  static SynchronizationContext ui;

  /// <summary>
  /// Runs the body on the one Windows Forms thread of the test run (Mono's Windows Forms keeps a
  /// single message loop) and waits for it.
  /// </summary>
  internal static void OnUi(Func<Task> body) {
    if (ui == null) {
      var ready = new ManualResetEvent(false);
      var thread = new Thread(() => { ui = new WindowsFormsSynchronizationContext(); SynchronizationContext.SetSynchronizationContext(ui); ready.Set(); Application.Run(); }) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.WaitOne();
    }
    var done = new TaskCompletionSource<bool>();
    ui.Post(_ => { try { body().ContinueWith(t => { if (t.Exception != null) done.SetException(t.Exception.InnerExceptions); else done.SetResult(true); }); } catch (Exception e) { done.SetException(e); } }, null);
    Assert.True(done.Task.Wait(120000));
  }

  /// <summary>Waits without blocking the message loop of the calling UI thread.</summary>
  internal static async Task Wait(Func<bool> done, int seconds) {
    for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await System.Threading.Tasks.Task.Delay(100)) if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in " + seconds + " s.");
  }

  internal static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner); }
}
