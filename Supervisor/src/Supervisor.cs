/*
 * Keeps one agent runtime process alive for each user and install root. It reads the active
 * version from current.json, then either starts node.exe running commander.mjs from that version's
 * folder or adopts an engine that is already running, and restarts it with backoff when it exits
 * unexpectedly. Main sets the shared static fields before the loop, and Stopped, ReadVersion,
 * Existing, StopChild and Log all read them. Other processes are coordinated only through files in
 * the data folder: pid files, agent-stopped.json as a stop flag, and stop-request.json for a
 * graceful stop. A separate --identify mode prints the image path and command line of a given pid
 * as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Supervisor {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// Main sets these once. Log writes version into every record, so it is null in entries logged
  /// before ReadVersion succeeds.
  /// </summary>
  static string root, data, version, node, agent;
  /// <summary>
  /// The engine that was started or adopted; StopChild disposes it and sets it back to null.
  /// </summary>
  static Process child;
  [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(int access,bool inherit,int pid);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr handle,int flags,StringBuilder name,ref int size);
  [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr handle,int informationClass,IntPtr buffer,int length,out int returned);
  [StructLayout(LayoutKind.Sequential)] struct UnicodeString{public ushort Length;public ushort MaximumLength;public IntPtr Buffer;}
  [STAThread] static int Main(string[] args){
    if(args.Length==2 && args[0]=="--identify") return Identify(args[1]);
    // Any argument count other than a single install root returns 2 before the file system is
    // touched.
    if(args.Length!=1) return 2;
    root=Path.GetFullPath(args[0]);
    data=Path.Combine(root,"data");
    // The root is lowercased before hashing, so paths that differ only in case share one mutex,
    // and the hex digest keeps path characters out of the mutex name.
    string sha;using(var hasher=SHA256.Create())sha=BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-","");
    // The mutex name combines the user's SID with the root hash, so a second supervisor for the
    // same user and root exits with 0 at once.
    bool owner;using(var mutex=new Mutex(true,"Local\\SYNENIA.Supervisor."+WindowsIdentity.GetCurrent().User.Value+"."+sha,out owner)){
      if(!owner) return 0;
      try{
        Directory.CreateDirectory(data);
        if(Stopped()) return 0;
        version=ReadVersion();
        string versionRoot=Path.GetFullPath(Path.Combine(root,"versions",version));
        // Running is refused if the root, the versions folder or the version folder is a reparse
        // point. The catch below logs this as supervisor_failed_InvalidOperationException and
        // returns 1.
        foreach(string current in new[]{root,Path.Combine(root,"versions"),versionRoot}) if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Linked runtime blocked");
        node=Path.Combine(versionRoot,"node.exe");
        agent=Path.Combine(versionRoot,"commander.mjs");
        if(!File.Exists(node)||!File.Exists(agent)) throw new FileNotFoundException("Runtime missing");
        File.WriteAllText(Path.Combine(data,"supervisor.pid"),Process.GetCurrentProcess().Id.ToString());
        Log("supervisor_started",0,0);
        // fast counts exits inside the current window, and window records when that count was last
        // reset.
        int fast=0;DateTime window=DateTime.UtcNow;
        while(!Stopped() && ReadVersion()==version){
          // Adopting an engine that is still listed in agent.pid avoids starting a second copy
          // after the supervisor itself restarts.
          child=Existing();
          if(child==null){
            if(Stopped()) break;
            var psi=new ProcessStartInfo(node,"\""+agent+"\"") {WorkingDirectory=versionRoot,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            psi.EnvironmentVariables["SYNENIA_DATA"]=data;psi.EnvironmentVariables.Remove("SYNENIA_INSTALL_ROOT");
            string connectPath=Path.Combine(data,"connect-runtime.json");
            // A missing key or any read or parse error leaves the connect variables unset and does
            // not stop the launch.
            if(File.Exists(connectPath)){try{var connect=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(connectPath));if(Convert.ToString(connect["mode"])=="internal"){psi.EnvironmentVariables["SYNENIA_CONNECT_MODE"]="internal";psi.EnvironmentVariables["SYNENIA_CONNECT_URL"]=Convert.ToString(connect["origin"]);}}catch{}}
            child=Process.Start(psi);
            child.OutputDataReceived+=delegate{};
            // Only stderr lines that name a JavaScript error type or an ERR_ code are logged, for
            // example as runtime_TypeError. Stdout is read and discarded.
            child.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){if(e.Data!=null){var m=Regex.Match(e.Data,@"\b(?:SyntaxError|TypeError|ReferenceError|ERR_[A-Z_]+)\b");if(m.Success)Log("runtime_"+m.Value,0,0);}};
            child.BeginOutputReadLine();child.BeginErrorReadLine();
            File.WriteAllText(Path.Combine(data,"agent.pid"),child.Id.ToString());
            Log("engine_started",child.Id,0);
          } else Log("engine_adopted",child.Id,0);
          DateTime started=DateTime.UtcNow;
          // The child is polled every 200 ms. A stop flag or a version change stops the child and
          // ends Main with 0.
          while(!child.WaitForExit(200)) if(Stopped()||ReadVersion()!=version){StopChild();return 0;}
          int pid=child.Id,code=child.ExitCode;child.Dispose();child=null;
          if(Stopped()||ReadVersion()!=version) break;
          Log("unexpected_exit",pid,code);
          // The count resets when the window is older than 10 minutes or the child ran longer than
          // 5 minutes, so only rapid repeated exits accumulate.
          if(DateTime.UtcNow-window>TimeSpan.FromMinutes(10)|| DateTime.UtcNow-started>TimeSpan.FromMinutes(5)){fast=0;window=DateTime.UtcNow;}
          fast++;
          // On the fifth counted exit the stop file is written, which also makes later supervisors
          // exit at the Stopped check, and 1 is returned.
          if(fast>=5){Log("crash_loop_stopped",pid,code);File.WriteAllText(Path.Combine(data,"agent-stopped.json"),Json.Serialize(new{reason="crash_loop",at=DateTime.UtcNow.ToString("o")}));return 1;}
          // The delay doubles with each exit: fast 1 gives 1 s, 2 gives 2 s, 3 gives 4 s and 4
          // gives 8 s. Because fast 5 returns earlier, the 30 s cap is never reached.
          int delay=Math.Min(30000,1000*(1<<(fast-1)));
          // Sleeping in 100 ms steps lets a stop file cut the backoff short.
          for(int i=0;i<delay&&!Stopped();i+=100)Thread.Sleep(100);
        }
        return 0;
      }catch(Exception e){Log("supervisor_failed_"+e.GetType().Name,0,0);try{StopChild();}catch{}return 1;}
      finally{try{string p=Path.Combine(data,"supervisor.pid");if(File.ReadAllText(p).Trim()==Process.GetCurrentProcess().Id.ToString())File.Delete(p);}catch{}mutex.ReleaseMutex();}
    }
  }
  /// <summary>
  /// Only the file's existence matters; its contents are never read.
  /// </summary>
  static bool Stopped(){return File.Exists(Path.Combine(data,"agent-stopped.json"));}
  /// <summary>
  /// Throws on a missing file, a missing key, or a version not shaped like 1.2.3 or 1.2.3-rc.4.
  /// Inside Main, that throw ends the supervisor with 1.
  /// </summary>
  static string ReadVersion(){var p=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"current.json")));string v=Convert.ToString(p["version"]);if(!Regex.IsMatch(v,@"^\d+\.\d+\.\d+(?:-rc\.\d+)?$"))throw new InvalidOperationException("Invalid version");return v;}
  /// <summary>
  /// Returns the pid from agent.pid only if that process is alive, runs this version's node.exe,
  /// and has the quoted agent path in its command line. Otherwise it returns null and logs
  /// stale_pid_preserved, and the pid file is left in place. A Win32Exception counts as a mismatch,
  /// and other errors are rethrown.
  /// </summary>
  static Process Existing(){
    string path=Path.Combine(data,"agent.pid");if(!File.Exists(path))return null;int pid;
    if(!Int32.TryParse(File.ReadAllText(path).Trim(),out pid)||pid<=0)return null;
    Process p;try{p=Process.GetProcessById(pid);}catch(ArgumentException){return null;}
    try{if(p.HasExited){p.Dispose();return null;}if(!String.Equals(p.MainModule.FileName,node,StringComparison.OrdinalIgnoreCase)){p.Dispose();Log("stale_pid_preserved",pid,0);return null;}
    using(var o=new ManagementObject("Win32_Process.Handle='"+pid+"'")){if(Convert.ToString(o["CommandLine"]).IndexOf("\""+agent+"\"",StringComparison.OrdinalIgnoreCase)<0){p.Dispose();Log("stale_pid_preserved",pid,0);return null;}}
    return p;}catch(System.ComponentModel.Win32Exception){p.Dispose();Log("stale_pid_preserved",pid,0);return null;}catch{p.Dispose();throw;}
  }
  /// <summary>
  /// First writes stop-request.json with the child's pid, plus its runId when agent-runtime.json
  /// names the same pid. After 10 s without an exit it kills the child and waits up to 5 s more.
  /// The child is disposed and cleared in every case.
  /// </summary>
  static void StopChild(){if(child==null)return;try{if(!child.HasExited){
    string runId=null;
    try{var state=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(data,"agent-runtime.json")));if(Convert.ToInt32(state["pid"])==child.Id)runId=Convert.ToString(state["runId"]);}catch{}
    File.WriteAllText(Path.Combine(data,"stop-request.json"),Json.Serialize(new{pid=child.Id,runId=runId}));
    if(!child.WaitForExit(10000)){Log("forced_stop",child.Id,0);child.Kill();child.WaitForExit(5000);}}}
    finally{child.Dispose();child=null;}}
  /// <summary>
  /// Appends one JSON line per call. Past 262144 bytes the log replaces supervisor.log.previous, so
  /// at most two files exist. Every failure is swallowed.
  /// </summary>
  static void Log(string state,int pid,int code){try{string p=Path.Combine(data,"supervisor.log");if(File.Exists(p)&&new FileInfo(p).Length>262144){string prev=p+".previous";if(File.Exists(prev))File.Delete(prev);File.Move(p,prev);}File.AppendAllText(p,Json.Serialize(new{at=DateTime.UtcNow.ToString("o"),state=state,pid=pid,exitCode=code,supervisorPid=Process.GetCurrentProcess().Id,version=version})+Environment.NewLine);}catch{}}
  /// <summary>
  /// Returns 2 for an unparsable or non-positive pid, 3 when the process can't be opened or either
  /// query fails, and 0 after printing the JSON.
  /// </summary>
  static int Identify(string pidText){int pid;if(!Int32.TryParse(pidText,out pid)||pid<=0)return 2;IntPtr h=OpenProcess(0x1000,false,pid);if(h==IntPtr.Zero)return 3;try{string image=QueryImage(h),command=QueryCommand(h);if(image==null||command==null)return 3;Console.WriteLine(Json.Serialize(new{executablePath=image,commandLine=command}));return 0;}finally{CloseHandle(h);}}
  static string QueryImage(IntPtr handle){StringBuilder b=new StringBuilder(1024);int size=b.Capacity;return QueryFullProcessImageName(handle,0,b,ref size)?b.ToString():null;}
  /// <summary>
  /// The first call, made with no buffer, only learns the required size, and sizes below 16 or
  /// above 65536 bytes are rejected. Length is counted in bytes, so halving it gives the number of
  /// UTF-16 characters.
  /// </summary>
  static string QueryCommand(IntPtr handle){int needed;NtQueryInformationProcess(handle,60,IntPtr.Zero,0,out needed);if(needed<16||needed>65536)return null;IntPtr b=Marshal.AllocHGlobal(needed);try{int status=NtQueryInformationProcess(handle,60,b,needed,out needed);if(status!=0)return null;UnicodeString s=(UnicodeString)Marshal.PtrToStructure(b,typeof(UnicodeString));if(s.Length==0||s.Buffer==IntPtr.Zero)return null;return Marshal.PtrToStringUni(s.Buffer,s.Length/2);}finally{Marshal.FreeHGlobal(b);}}
}
