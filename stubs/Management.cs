// Stand-in for System.Management (WMI), which Mono 6.8 leaves unimplemented. Compiled in only on
// non-Windows builds. Answers Win32_Process ExecutablePath and CommandLine for one process id from
// /proc; the command line is rendered as Windows shows it, each argument in double quotes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management {
  internal sealed class ManagementObject : IDisposable {
    readonly int pid;
    internal ManagementObject(string path) : this(int.Parse(Regex.Match(path, @"Handle='(\d+)'").Groups[1].Value)) { }
    internal ManagementObject(int pid) { this.pid = pid; }
    [DllImport("libc", SetLastError = true)] static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);
    internal object this[string name] {
      get {
        if (name == "ExecutablePath") {
          var buffer = new byte[4096]; long length = (long)readlink("/proc/" + pid + "/exe", buffer, (IntPtr)buffer.Length);
          if (length < 0) throw new IOException("No such process.");
          return Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
        if (name == "CommandLine") {
          string text = File.ReadAllText("/proc/" + pid + "/cmdline", Encoding.UTF8).TrimEnd('\0');
          return string.Join(" ", text.Split('\0').Select(a => "\"" + a + "\""));
        }
        throw new ArgumentException("Unsupported property " + name);
      }
    }
    public void Dispose() { }
  }

  internal sealed class ManagementObjectSearcher : IDisposable {
    readonly int pid;
    internal ManagementObjectSearcher(string query) { pid = int.Parse(Regex.Match(query, @"ProcessId=(\d+)").Groups[1].Value); }
    internal IEnumerable<ManagementObject> Get() { if (Directory.Exists("/proc/" + pid)) yield return new ManagementObject(pid); }
    public void Dispose() { }
  }
}
