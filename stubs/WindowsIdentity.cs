// Stand-in for System.Security.Principal.WindowsIdentity, which Mono 6.8 leaves unimplemented.
// Compiled in only on non-Windows builds. User.Value is a SID-like text made from the Unix user id,
// so each user keeps their own mutex and event names.
using System.IO;
using System.Text.RegularExpressions;

namespace System.Security.Principal {
  internal sealed class WindowsIdentity {
    internal sealed class Sid { internal string Value; }
    internal Sid User;
    internal static WindowsIdentity GetCurrent() {
      string uid = Regex.Match(File.ReadAllText("/proc/self/status"), @"\nUid:\s+(\d+)").Groups[1].Value;
      return new WindowsIdentity { User = new Sid { Value = "S-1-5-21-0-0-0-" + uid } };
    }
  }
}
