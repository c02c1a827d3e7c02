/*
 * Runs a Windows launcher that makes sure a local agent is running and verified, and then either
 * opens its local web page or starts a PC connection window. Main builds a DesktopManagement for
 * the install root. That object runs allow-listed PowerShell control scripts and checks health
 * through an HTTP probe, the agent.pid file, the TCP listener table and the process image path.
 * DesktopFiles holds the shared rules for path containment, link rejection, hashing and JSON
 * reading. DesktopLogger appends diagnostics to data\desktop-boot.log under the same root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Exit codes are 0 for success and 1 when a failure was shown to the user in a message box.
/// </summary>
internal static class DesktopLauncher {
  [STAThread]
  static int Main(string[] args) {
    try {
      // The trailing backslash is trimmed so that later Path.Combine and prefix checks see one
      // consistent form of the install directory.
      string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
      DesktopFiles.NoLinks(root);
      var management = new DesktopManagement(root, 47831);
      // Autostart runs Start.ps1 directly and skips the health check and browser that the other
      // modes use.
      if (args.Length == 1 && args[0] == "--autostart") {
        management.Run("Start.ps1", "-NoBrowser -AutoStart").GetAwaiter().GetResult();
        return 0;
      }
      bool page = args.Length == 1 && args[0] == "--page";
      bool connect = args.Length == 1 && args[0] == "--connect";
      // Exactly one argument, "--page" or "--connect", or none at all, is accepted; with no
      // argument the launcher only ensures the agent is healthy and exits.
      if (args.Length > 0 && !page && !connect) throw new ArgumentException("Unsupported launcher option.");
      // If the first check fails, Start.ps1 is run once and health is checked again; a second
      // failure ends the launch with the error dialog.
      if (!management.Healthy().GetAwaiter().GetResult()) {
        management.Run("Start.ps1", "-NoBrowser").GetAwaiter().GetResult();
        if (!management.Healthy().GetAwaiter().GetResult()) throw new IOException("SYNENIA Agent를 시작하지 못했습니다. 잠시 뒤 다시 실행하세요.");
      }
      if (page) { Browser.Open(management.InitialUrl()); return 0; }
      if (connect) {
        PcConnection connection = null;
        try { connection = PcConnection.Start(management); }
        catch (Exception failure) {
          MessageBox.Show(failure.Message, "SYNENIA Commander", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return 1;
        }
        // A null connection ends the run with exit code 0 and opens no window.
        if (connection == null) return 0;
        Application.EnableVisualStyles();
        Application.Run(new ConnectWindow(management, connection));
      }
      return 0;
    } catch (Exception failure) {
      MessageBox.Show(failure.Message, "SYNENIA Commander", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

}

internal static class DesktopLogger {
  /// <summary>
  /// Every exception is swallowed, so a missing or locked log never interrupts a launch or health
  /// check; each line is stamped in UTC with the round-trip "o" format.
  /// </summary>
  internal static void Log(string root, string message) {
    try {
      string data = Path.Combine(root, "data");
      Directory.CreateDirectory(data);
      File.AppendAllText(Path.Combine(data, "desktop-boot.log"), "[" + DateTime.UtcNow.ToString("o") + "] " + message + Environment.NewLine);
    } catch { }
  }
}

internal static class DesktopFiles {
  /// <summary>
  /// MaxJsonLength limits the input to 1048576 characters, and larger metadata or health replies
  /// fail to deserialize.
  /// </summary>
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

  /// <summary>
  /// The pattern accepts "1.2.3" and "1.2.3-rc.4" but rejects "1.2" and "v1.2.3"; null is tested as
  /// an empty string and fails.
  /// </summary>
  internal static bool Version(string value) {
    return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", @"^\d+\.\d+\.\d+(?:-rc\.\d+)?$");
  }

  /// <summary>
  /// The top level must be a JSON object: an array or scalar casts to null and raises
  /// InvalidDataException.
  /// </summary>
  internal static System.Collections.Generic.Dictionary<string, object> Read(string file) {
    var data = Json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as System.Collections.Generic.Dictionary<string, object>;
    if (data == null) throw new InvalidDataException("Invalid SYNENIA metadata.");
    return data;
  }

  internal static string Current(string root) {
    string value = Convert.ToString(Read(Path.Combine(root, "current.json"))["version"]);
    if (!Version(value)) throw new InvalidDataException("Invalid installed version.");
    return value;
  }

  /// <summary>
  /// Walks from the full path up through each parent and throws if any existing component is a
  /// reparse point; for C:\a\b it checks C:\a\b, then C:\a, then C:\, and stops when
  /// GetDirectoryName returns null at the drive root.
  /// </summary>
  internal static void NoLinks(string file) {
    for (string current = Path.GetFullPath(file); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
      if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
        throw new IOException("Linked SYNENIA paths are not allowed.");
  }

  /// <summary>
  /// Resolves the relative path against root, requires the result to stay under root (so "..\x"
  /// throws), and then rejects links on every component.
  /// </summary>
  internal static string Within(string root, string relative) {
    string full = Path.GetFullPath(Path.Combine(root, relative));
    // The platform's separator is appended so that a sibling such as "C:\app2" is not treated as
    // inside "C:\app".
    if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe SYNENIA path.");
    NoLinks(full);
    return full;
  }

  /// <summary>
  /// Returns the SHA-256 digest as 64 lowercase hex characters, the form compared against manifest
  /// "sha256" values.
  /// </summary>
  internal static string Hash(byte[] bytes) {
    using (var sha = System.Security.Cryptography.SHA256.Create()) {
      return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
  }

  internal static string HashFile(string file) {
    using (var sha = System.Security.Cryptography.SHA256.Create()) {
      using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
  }

  /// <summary>
  /// Reads the host version from desktop-host.json and opens that version's manifest. It finds the
  /// single entry whose "path" equals name, then returns the file only if its hash matches. Single
  /// throws when there is no matching entry or more than one.
  /// </summary>
  internal static string VerifiedHostFile(string root, string name) {
    string version = Convert.ToString(Read(Within(root, "desktop-host.json"))["version"]);
    if (!Version(version)) throw new InvalidDataException("Invalid desktop host.");
    string versionRoot = Within(root, "versions\\" + version);
    var manifest = Read(Within(versionRoot, "manifest.json"));
    var files = manifest["files"] as object[];
    if (files == null) throw new InvalidDataException("Invalid installed manifest.");
    var expected = files.Cast<System.Collections.Generic.Dictionary<string, object>>().Single(x => Convert.ToString(x["path"]) == name);
    string file = Within(versionRoot, name);
    if (HashFile(file) != Convert.ToString(expected["sha256"])) throw new InvalidDataException("Installed helper checksum mismatch.");
    return file;
  }

  /// <summary>
  /// Joins the current user's SID with a hash of the lowercased full root, so one user gets a
  /// different identity for each install directory.
  /// </summary>
  internal static string Identity(string root) {
    return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value + "." + Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant()));
  }

  /// <summary>
  /// Refuses quotes and line breaks instead of escaping them, so the wrapped text always stays one
  /// command-line argument.
  /// </summary>
  internal static string Quote(string text) {
    if (text.IndexOf('"') >= 0 || text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0) throw new ArgumentException("Invalid argument.");
    return "\"" + text + "\"";
  }

  internal static void WriteAtomic(string file, object value) {
    NoLinks(file);
    // The JSON is first written, without a BOM, to a sibling temp file with a GUID suffix, so the
    // target is swapped in only after the whole write has finished.
    string temp = file + "." + Guid.NewGuid().ToString("N");
    File.WriteAllText(temp, Json.Serialize(value), new UTF8Encoding(false));
    if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
  }
}

internal static class DesktopListener {
  [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
  static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
  struct Row { internal uint State, Address, Port, RemoteAddress, RemotePort, Pid; }

  internal static bool Matches(int port, int pid, string root = null) {
    // The first call passes no buffer only to learn the required size.
    int size = 0; GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 3, 0);
    if (size <= 0) {
      if (root != null) DesktopLogger.Log(root, "Matches: size <= 0");
      return false;
    }
    IntPtr pointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
    try {
      uint result = GetExtendedTcpTable(pointer, ref size, false, 2, 3, 0);
      if (result != 0) {
        if (root != null) DesktopLogger.Log(root, "Matches: GetExtendedTcpTable res=" + result);
        return false;
      }
      int count = System.Runtime.InteropServices.Marshal.ReadInt32(pointer); int offset = 4;
      for (int index = 0; index < count; index++) {
        Row row = (Row)System.Runtime.InteropServices.Marshal.PtrToStructure(IntPtr.Add(pointer, offset), typeof(Row));
        offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(Row));
        // The table stores the port in network byte order, so the two low bytes are swapped; 47831
        // (0xBAD7) is read as 0xD7BA and swapped back to 0xBAD7.
        int rowPort = ((int)row.Port & 0xff) << 8 | ((int)row.Port >> 8 & 0xff);
        if (rowPort != port) continue;
        string address = new System.Net.IPAddress(row.Address).ToString();
        if (root != null) DesktopLogger.Log(root, "Matches: found port=" + port + ", row.Pid=" + row.Pid + ", addr=" + address);
        if (row.Pid == pid && (address == "127.0.0.1" || address == "0.0.0.0")) return true;
      }
      return false;
    } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer); }
  }
}

internal sealed class DesktopManagement {
  internal readonly string Root;
  internal readonly string Origin;
  /// <summary>
  /// Origin is always the loopback address with the given port, so health probes and page URLs
  /// never leave the machine.
  /// </summary>
  internal DesktopManagement(string root, int port) {
    Root = Path.GetFullPath(root).TrimEnd('\\'); DesktopFiles.NoLinks(Root);
    Origin = "http://127.0.0.1:" + port;
  }

  internal async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> Health() {
    // The proxy and redirects are disabled, and the 2-second timeout keeps a hung agent from
    // blocking the launch; an error status makes GetStringAsync throw.
    using (var handler = new System.Net.Http.HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
    using (var client = new System.Net.Http.HttpClient(handler)) {
      client.Timeout = TimeSpan.FromSeconds(2);
      string text = await client.GetStringAsync(Origin + "/health").ConfigureAwait(false);
      return DesktopFiles.Json.DeserializeObject(text) as System.Collections.Generic.Dictionary<string, object>;
    }
  }

  /// <summary>
  /// The agent counts as healthy only if every check passes in this order. The health reply must
  /// report ok with the installed version, and agent.pid must exist and agree with any reported
  /// pid. That process must own the listener, still be running, and run
  /// versions\&lt;current&gt;\node.exe. Any exception means false.
  /// </summary>
  internal async System.Threading.Tasks.Task<bool> Healthy() {
    try {
      var health = await Health().ConfigureAwait(false);
      DesktopLogger.Log(Root, "Healthy: h=" + (health == null ? "null" : "ok=" + health.ContainsKey("ok") + ", ver=" + (health.ContainsKey("version") ? health["version"] : "null")));
      if (health == null || !health.ContainsKey("ok") || !Convert.ToBoolean(health["ok"]) || Convert.ToString(health["version"]) != DesktopFiles.Current(Root)) { DesktopLogger.Log(Root, "Healthy: check 1 failed: Current=" + DesktopFiles.Current(Root)); return false; }
      string pid = Path.Combine(Root, "data", "agent.pid");
      if (!File.Exists(pid)) { DesktopLogger.Log(Root, "Healthy: check 2 failed: pidFile missing"); return false; }
      int processId = int.Parse(File.ReadAllText(pid).Trim());
      DesktopLogger.Log(Root, "Healthy: agent PID = " + processId);
      if (health.ContainsKey("pid") && Convert.ToInt32(health["pid"]) != processId) { DesktopLogger.Log(Root, "Healthy: check 3 failed: h[pid]=" + health["pid"] + " != " + processId); return false; }
      bool portMatch = DesktopListener.Matches(new Uri(Origin).Port, processId, Root);
      DesktopLogger.Log(Root, "Healthy: DesktopListener.Matches(" + new Uri(Origin).Port + ", " + processId + ") = " + portMatch);
      if (!portMatch) return false;
      using (var pinned = Process.GetProcessById(processId)) {
        if (pinned.HasExited) { DesktopLogger.Log(Root, "Healthy: pinned.HasExited = true"); return false; }
        string version = Path.Combine(Root, "versions", DesktopFiles.Current(Root));
        string node = Path.Combine(version, "node.exe"), entry = Path.Combine(version, "commander.mjs");
        try {
          // WMI is tried first because it also gives the command line, which must contain the
          // commander.mjs path of the installed version.
          using (var search = new System.Management.ManagementObjectSearcher("SELECT ExecutablePath,CommandLine FROM Win32_Process WHERE ProcessId=" + processId))
          foreach (System.Management.ManagementObject item in search.Get()) {
            string executable = Convert.ToString(item["ExecutablePath"]), command = Convert.ToString(item["CommandLine"]);
            DesktopLogger.Log(Root, "Healthy: WMI exe=" + executable + ", cmd=" + command);
            if (string.Equals(executable, node, StringComparison.OrdinalIgnoreCase)
              && command.Contains(entry)) return true;
          }
        } catch (Exception e) { DesktopLogger.Log(Root, "Healthy: WMI search exception: " + e.Message); }
        // As a fallback, the main module path alone is accepted if it equals the installed
        // node.exe.
        try {
          string mainModule = pinned.MainModule.FileName;
          DesktopLogger.Log(Root, "Healthy: MainModule=" + mainModule);
          if (string.Equals(mainModule, node, StringComparison.OrdinalIgnoreCase)) return true;
        } catch (Exception e) { DesktopLogger.Log(Root, "Healthy: MainModule exception: " + e.Message); }
      }
      DesktopLogger.Log(Root, "Healthy: reached end -> false");
      return false;
    } catch (Exception e) { DesktopLogger.Log(Root, "Healthy: top-level exception: " + e.ToString()); return false; }
  }

  internal System.Threading.Tasks.Task Run(string script, string arguments) {
    // Only these fixed script names can run, and Within also keeps the resolved script under the
    // root and free of links.
    if (!new[] { "Start.ps1", "Stop.ps1", "Stop-Connect.ps1", "Stop-Tray.ps1", "Rollback.ps1", "Autostart.ps1", "Uninstall.ps1" }.Contains(script)) throw new ArgumentException("Unsupported SYNENIA control.");
    return System.Threading.Tasks.Task.Run(() => {
      string file = DesktopFiles.Within(Root, script);
      // PowerShell is taken from the system directory, and its arguments are appended unquoted
      // after the quoted script path.
      var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + DesktopFiles.Quote(file) + " " + arguments)
      { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
      // The script never inherits SYNENIA_INSTALL_ROOT from the launcher's environment.
      info.EnvironmentVariables.Remove("SYNENIA_INSTALL_ROOT");
      using (var process = Process.Start(info)) {
        var output = new StringBuilder();
        // Both streams are drained into one buffer capped near 16384 characters, and each line is
        // cut to the remaining room; at 16380 characters, only 4 of a 10-character line are kept.
        DataReceivedEventHandler receive = (s, e) => { if (e.Data != null) lock (output) if (output.Length < 16384) output.AppendLine(e.Data.Substring(0, Math.Min(e.Data.Length, 16384 - output.Length))); };
        process.OutputDataReceived += receive; process.ErrorDataReceived += receive;
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        // The wait is 90 seconds, and on a timeout the child process is left running while the
        // caller gets a TimeoutException.
        bool timeout = !process.WaitForExit(90000);
        try { process.CancelOutputRead(); process.CancelErrorRead(); } catch { }
        if (timeout) throw new TimeoutException("SYNENIA 관리 작업이 아직 진행 중입니다. 중복 실행하지 말고 진단 로그를 확인하세요.");
        if (process.ExitCode != 0) throw new IOException("SYNENIA 관리 작업이 완료되지 않았습니다. 진단 로그를 확인하고 다시 시도하세요. (" + process.ExitCode + ")");
      }
    });
  }

  internal string InitialUrl() {
    // The bootstrap secret takes precedence over the desktop login secret. The code travels in the
    // URL fragment, which browsers do not send in HTTP requests.
    foreach (var item in new[] { new[] { "bootstrap.dpapi", "setup" }, new[] { "desktop-login.dpapi", "desktop" } }) {
      string code = Secret(item[0]);
      if (code != null) return Origin + "/#" + item[1] + "=" + Uri.EscapeDataString(code);
    }
    return Origin;
  }

  /// <summary>
  /// Reads a base64 file from data and decrypts it with DPAPI for the current user. It returns its
  /// "code" field and then zeroes the decrypted bytes. It returns null only when the file is
  /// absent.
  /// </summary>
  internal string Secret(string name) {
    string file = Path.Combine(Root, "data", name); if (!File.Exists(file)) return null;
    DesktopFiles.NoLinks(file);
    byte[] protectedBytes = Convert.FromBase64String(File.ReadAllText(file));
    byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
    try {
      var value = DesktopFiles.Json.DeserializeObject(Encoding.UTF8.GetString(bytes)) as System.Collections.Generic.Dictionary<string, object>;
      return Convert.ToString(value["code"]);
    } finally { Array.Clear(bytes, 0, bytes.Length); }
  }
}

internal static class Browser {
  internal static void Open(string url) {
    // On Unix the URL goes to xdg-open as one quoted argument, since Mono cannot shell-open it.
    var info = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", DesktopFiles.Quote(url)) : new ProcessStartInfo(url);
    // On Windows the URL is opened through the shell, which hands it to the default browser.
    info.UseShellExecute = Environment.OSVersion.Platform != PlatformID.Unix;
    using (var process = Process.Start(info)) { }
  }
}

/// <summary>
/// Carries a code string alongside the exception message.
/// </summary>
internal sealed class LocalFault : Exception {
  internal readonly string Code;
  internal LocalFault(string code, string message) : base(message) { Code = code; }
}
