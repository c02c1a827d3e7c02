/*
 * A window tied to a local agent at the given origin that logs in with the PC password and shows
 * the user pending tasks one at a time to approve or reject. Login posts the password and keeps
 * the returned CSRF token and account key. LoadNext reads /api/state, picks a task in REQUESTED or
 * REVIEWING state, posts /api/review for it, and Render fills the task panel from that reply.
 * Decide approves (review then approve, with optional acknowledgement and mode choice) or cancels
 * with reject, then calls LoadNext again. Every request goes through Send, and a shared busy flag
 * makes overlapping clicks return early.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Diagnostics;

internal sealed class ApprovalForm : Form {
  readonly string origin;
  /// <summary>
  /// One client for the form's lifetime, so the cookie container keeps the session cookie set at
  /// login for every later request; proxies and redirects are turned off.
  /// </summary>
  readonly HttpClient client = new HttpClient(new HttpClientHandler {
    UseProxy = false,
    AllowAutoRedirect = false,
    UseCookies = true,
    CookieContainer = new CookieContainer()
  });
  /// <summary>
  /// Raises the serializer's JSON size limit to 64 MiB (67108864 bytes) so large task lists and
  /// diffs deserialize.
  /// </summary>
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 67108864 };
  readonly Panel loginPanel = new Panel();
  readonly Panel taskPanel = new Panel();
  readonly Label loginText = new Label();
  readonly Label loginError = new Label();
  readonly Label heading = new Label();
  readonly Label note = new Label();
  readonly Label counter = new Label();
  readonly TextBox password = new TextBox();
  readonly TextBox detail = new TextBox();
  readonly CheckBox acknowledge = new CheckBox();
  readonly CheckBox modeConsent = new CheckBox();
  readonly RadioButton reviewMode = new RadioButton();
  readonly RadioButton directMode = new RadioButton();
  readonly RadioButton fullMode = new RadioButton();
  readonly Button login = new Button();
  readonly Button approve = new Button();
  readonly Button reject = new Button();
  readonly Button web = new Button();
  readonly Button later = new Button();
  /// <summary>
  /// An empty csrf means "not logged in": LoadNext then shows the login panel, and Send neither
  /// sends the CSRF header nor tries a refresh.
  /// </summary>
  string csrf = "";
  /// <summary>
  /// An empty taskId means no task is shown; Decide and the web button do nothing in that state.
  /// </summary>
  string taskId = "";
  /// <summary>
  /// Scope from the task's approvalChoice; when empty, direct and full modes are disabled and the
  /// approve body carries no choice.
  /// </summary>
  string modeScope = "";
  /// <summary>
  /// Compared after a session refresh so a new token is adopted only if it belongs to the same
  /// account.
  /// </summary>
  string accountKey = "";
  bool needsAck;
  /// <summary>
  /// Set while a request is in flight; Login, LoadNext and Decide return at once if it is set.
  /// </summary>
  bool busy;
  internal ApprovalForm(string origin) {
    this.origin = origin;
    // Applies to each SendAsync; a timeout throws and is reported by the callers' catch blocks as
    // a connection failure.
    client.Timeout = TimeSpan.FromSeconds(20);
    Text = "NOLDA 작업 승인"; Font = new Font("Malgun Gothic", 9f); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; TopMost = true; StartPosition = FormStartPosition.Manual; ClientSize = new Size(540, 600); ShowInTaskbar = true;
    loginPanel.SetBounds(0,0,540,440);
    loginText.Text="AI 도구가 승인이 필요한 작업을 요청했습니다.\r\nPC 비밀번호로 로그인하면 이 창에서 확인할 수 있습니다. 로그인은 최대 24시간 유지됩니다."; loginText.SetBounds(18,18,504,48);
    password.UseSystemPasswordChar=true; password.SetBounds(18,70,504,26); login.Text="로그인"; login.SetBounds(18,106,120,34); loginError.ForeColor=Color.FromArgb(169,54,54); loginError.SetBounds(18,150,504,44);
    loginPanel.Controls.AddRange(new Control[]{loginText,password,login,loginError});
    taskPanel.Dock=DockStyle.Fill;
    taskPanel.AutoScroll=true; taskPanel.AutoScrollMinSize=new Size(520,590);
    heading.Font=new Font("Malgun Gothic",11f,FontStyle.Bold); heading.SetBounds(18,12,380,26); counter.SetBounds(400,16,122,20); counter.TextAlign=ContentAlignment.TopRight; counter.ForeColor=Color.FromArgb(115,129,150);
    detail.Multiline=true; detail.ReadOnly=true; detail.ScrollBars=ScrollBars.Vertical; detail.WordWrap=true; detail.Font=new Font("Consolas",9f); detail.SetBounds(18,44,504,180);
    note.ForeColor=Color.FromArgb(115,129,150); note.SetBounds(18,232,504,44); acknowledge.Text="현재 Windows 사용자 권한으로 실행되는 것을 확인했습니다."; acknowledge.SetBounds(18,280,504,32);
    reviewMode.Text="승인 요청"; reviewMode.SetBounds(18,316,504,44); directMode.Text="나 대신 승인"; directMode.SetBounds(18,360,504,44); fullMode.Text="전체 승인"; fullMode.SetBounds(18,404,504,44);
    modeConsent.Text="이 PC 로컬 계정과 위 허용 폴더에 선택한 승인 방식을 적용하고 AI 에이전트 자동 시작을 허용합니다. 위험 작업의 별도 승인과 보안 차단은 유지됩니다."; modeConsent.SetBounds(18,456,504,64);
    approve.Text="승인"; approve.SetBounds(18,532,110,44); reject.Text="거절"; reject.SetBounds(136,532,90,44); web.Text="웹에서 자세히"; web.SetBounds(234,532,150,44); later.Text="나중에"; later.SetBounds(412,532,110,44);
    taskPanel.Controls.AddRange(new Control[]{heading,counter,detail,note,acknowledge,reviewMode,directMode,fullMode,modeConsent,approve,reject,web,later});
    // The task panel fills the form and the login panel sits on top; the two are switched by
    // toggling Visible.
    Controls.Add(taskPanel); Controls.Add(loginPanel);
    taskPanel.Visible=false;
    login.Click += async (s,e) => await Login();
    approve.Click += async (s,e) => await Decide(true);
    reject.Click += async (s,e) => await Decide(false);
    // Opens the web view for the current task, with xdg-open on Unix and the shell handler
    // elsewhere; any launch error is ignored.
    web.Click += delegate { if(taskId!="") try{string url=origin+"/?taskId="+Uri.EscapeDataString(taskId);if(Environment.OSVersion.Platform==PlatformID.Unix)Process.Start(new ProcessStartInfo("xdg-open","\""+url+"\""){UseShellExecute=false});else Process.Start(url);}catch{} };
    later.Click += delegate { Hide(); };
    acknowledge.CheckedChanged += delegate { UpdateApprove(); };
    modeConsent.CheckedChanged += delegate { UpdateApprove(); };
    // Any mode change clears consent, so switching to direct or full always needs a fresh tick;
    // consent is hidden in review mode.
    foreach(RadioButton mode in new[]{reviewMode,directMode,fullMode})mode.CheckedChanged+=delegate{modeConsent.Checked=false;modeConsent.Visible=!reviewMode.Checked;UpdateApprove();};
    // Only a user close is turned into Hide; closes for other reasons still close the form.
    FormClosing += delegate(object s, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
  }
  internal string CurrentTaskId { get { return taskId; } }
  internal string Password { set { password.Text=value; } }
  internal bool Acknowledge { set { acknowledge.Checked=value; } }
  /// <summary>
  /// Unknown values uncheck all three buttons; the getter then reports "review" although reviewMode
  /// is unchecked, so Approve needs consent.
  /// </summary>
  internal string SelectedApprovalMode { get { return fullMode.Checked?"full":directMode.Checked?"direct":"review"; } set { reviewMode.Checked=value=="review"; directMode.Checked=value=="direct"; fullMode.Checked=value=="full"; } }
  internal bool ModeConsent { set { modeConsent.Checked=value; } }
  /// <summary>
  /// Approve is enabled only when idle, acknowledged if required, and either in review mode or with
  /// consent; e.g. an agent task in direct mode needs both boxes ticked.
  /// </summary>
  void UpdateApprove(){approve.Enabled=!busy&&(!needsAck||acknowledge.Checked)&&(reviewMode.Checked||modeConsent.Checked);note.Text=(needsAck?"현재 Windows 사용자 권한으로 실행되며 파일 시스템 격리가 아닙니다. ":"")+(reviewMode.Checked?"승인은 표시된 작업에 한 번만 적용됩니다.":"선택한 승인 방식은 이 PC 로컬 계정과 위 허용 폴더에 저장됩니다. 나 대신 승인을 권장합니다.");}
  internal async Task ShowPending(){
    Rectangle area = Screen.PrimaryScreen.WorkingArea;
    // Places the form at the bottom-right of the primary screen's working area with a 16-pixel
    // margin.
    Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
    if (!Visible) Show();
    Activate();
    await LoadNext();
  }
  /// <summary>
  /// Clearing csrf and taskId means the next LoadNext or Decide stops until a new login succeeds.
  /// </summary>
  void ShowLogin(string error){csrf="";taskId="";taskPanel.Visible=false;loginPanel.Visible=true;loginError.Text=error;AcceptButton=login;password.Focus();}
  internal async Task Login(){
    if(busy)return; busy=true;bool ok=false;
    // The password box is cleared once a response arrives; 429 gets a retry-later message and any
    // other failure a check-your-password message.
    try{var r=await Send(HttpMethod.Post,"/api/login",new Dictionary<string,object>{{"password",password.Text}});password.Text="";if(r.Item1==200&&r.Item2.ContainsKey("csrf")){csrf=Convert.ToString(r.Item2["csrf"]);accountKey=Str(r.Item2,"accountKey");ok=true;}else ShowLogin(r.Item1==429?"잠시 후 다시 시도해 주세요.":"비밀번호를 확인해 주세요.");}catch{ShowLogin("NOLDA Agent에 연결하지 못했습니다.");}finally{busy=false;}
    // Runs after busy is released in finally, since LoadNext returns early while busy.
    if(ok)await LoadNext();
  }
  internal async Task LoadNext(){
    if(busy)return;
    if(csrf==""){ShowLogin("");return;}
    busy=true;
    try{
      var r=await Send(HttpMethod.Get,"/api/state",null);
      if(r.Item1==401){ShowLogin("로그인 시간이 지났습니다. 비밀번호를 다시 입력해 주세요.");return;}
      if(r.Item1!=200)throw new InvalidOperationException();
      // pending counts every open task and task ends as the last one in list order; e.g. [A
      // REQUESTED, B DONE, C REVIEWING] gives pending 2 and shows C.
      object[] rows=r.Item2.ContainsKey("tasks")?r.Item2["tasks"] as object[]:null;Dictionary<string,object> task=null;int pending=0;
      if(rows!=null)foreach(object row in rows){Dictionary<string,object> item=row as Dictionary<string,object>;string state=Str(item,"state");if(state=="REQUESTED"||state=="REVIEWING"){pending++;task=item;}}
      // Nothing to approve: the form hides until ShowPending is called again.
      if(task==null){taskId="";Hide();return;}
      // Marking the task as reviewed also returns the full task with preview and approval choice
      // that Render displays.
      var reviewed=await Send(HttpMethod.Post,"/api/review",new Dictionary<string,object>{{"id",Str(task,"id")}});
      if(reviewed.Item1!=200)throw new InvalidOperationException();
      Render(reviewed.Item2,pending);
    }catch{note.Text="PC 연결을 확인하고 다시 시도해 주세요. 기존 로그인 정보는 유지됩니다.";if(csrf=="")ShowLogin("NOLDA Agent에 연결하지 못했습니다.");}
    finally{busy=false;UpdateApprove();}
  }
  /// <summary>
  /// Builds the title and detail text from the action kind; any kind not listed is shown as a file
  /// operation.
  /// </summary>
  void Render(Dictionary<string,object> t,int pending){
    loginPanel.Visible=false;taskPanel.Visible=true;AcceptButton=null;taskId=Str(t,"id");
    var a=t["action"] as Dictionary<string,object>;string kind=Str(a,"kind");StringBuilder b=new StringBuilder();string title;
    if(kind=="command"){title="명령 실행";b.AppendLine(Str(a,"command"));b.AppendLine("작업 위치: "+Str(a,"cwd"));}
    else if(kind=="git"){title="Git "+OperationName(Str(a,"operation"));b.AppendLine("저장소: "+Str(a,"path"));if(Str(a,"message")!="")b.AppendLine("메시지: "+Str(a,"message"));if(Str(a,"branch")!="")b.AppendLine("브랜치: "+Str(a,"branch"));}
    else if(kind=="session"){title=Str(a,"operation")=="input"?"프로세스 입력":"프로세스 종료";if(Str(a,"input")!="")b.AppendLine("정확한 입력:\n"+Str(a,"input"));}
    else if(kind=="setting"){title="NOLDA 실행 설정 변경";b.AppendLine(Str(a,"key")+" = "+Str(a,"value"));}
    else if(kind=="agent"){title="AI 에이전트 작업 시작";string agent=Str(a,"agent");b.AppendLine("에이전트: "+(agent=="cursor"?"Cursor Agent":agent=="codex"?"Codex":"Claude Code"));b.AppendLine("작업 폴더: "+Str(a,"cwd"));b.AppendLine("작업 내용:");b.AppendLine(Str(a,"task"));b.AppendLine();if(agent=="cursor"){b.AppendLine("허용: 작업 폴더 안 파일 수정, Cursor 설정에서 허용한 명령");b.AppendLine("차단: 파일 삭제, 작업 폴더 밖 쓰기, 그 밖의 명령(강제 실행 없음)");}else if(agent=="codex"){b.AppendLine("허용: 작업 폴더 안 파일 수정과 명령 실행(Codex 샌드박스)");b.AppendLine("차단: 작업 폴더 밖 파일 쓰기, 커밋(.git), 네트워크(git push, npm install, 다운로드)");}else{b.AppendLine("허용: 폴더 안 파일 수정, 빌드·테스트, git add·commit");b.AppendLine("차단: git push, 삭제, 배포, 네트워크 도구, 그 밖의 명령");}}
    else{title="파일 "+OperationName(Str(a,"operation"));b.AppendLine("대상: "+Str(a,"path"));if(Str(a,"destination")!="")b.AppendLine("이동 위치: "+Str(a,"destination"));}
    var preview=t.ContainsKey("preview")?t["preview"] as Dictionary<string,object>:null;if(preview!=null&&preview.ContainsKey("session") && preview["session"] is Dictionary<string,object>){var s=(Dictionary<string,object>)preview["session"];b.AppendLine("대상 프로세스: "+Str(s,"pid"));b.AppendLine("원래 명령: "+Str(s,"command"));b.AppendLine("시작 위치: "+Str(s,"cwd"));}
    // Long diffs are cut to their first 4000 characters followed by an ellipsis line.
    if(preview!=null&&Str(preview,"diff")!=""){string d=Str(preview,"diff");if(d.Length>4000)d=d.Substring(0,4000)+"\n…";b.AppendLine();b.AppendLine(d);}
    var choice=t.ContainsKey("approvalChoice")?t["approvalChoice"] as Dictionary<string,object>:null;modeScope=Str(choice,"scope");if(choice!=null){b.AppendLine();b.AppendLine("이 PC 로컬 계정 · 허용 폴더:");var roots=choice.ContainsKey("roots")?choice["roots"] as object[]:null;if(roots!=null)foreach(object o in roots)b.AppendLine(Convert.ToString(o));}
    // Presets the mode the server suggested; without a scope only review can be chosen.
    SelectedApprovalMode=Str(choice,"mode")=="full"?"full":Str(choice,"mode")=="direct"?"direct":"review";directMode.Enabled=fullMode.Enabled=modeScope!="";modeConsent.Checked=false;modeConsent.Visible=!reviewMode.Checked;
    // Normalises line endings to CRLF for the multiline TextBox; converting CRLF to LF first keeps
    // existing CRLF from becoming CR CR LF.
    heading.Text=title;counter.Text=pending>1?"승인 대기 "+pending+"건":"";detail.Text=b.ToString().Replace("\r\n","\n").Replace("\n","\r\n");detail.SelectionStart=0;
    // Development commands, process input and agent starts run with the user's own rights, so they
    // need the extra acknowledgement.
    needsAck = (kind=="command"&&Str(a,"policy")=="development")||(kind=="session"&&Str(a,"operation")=="input")||kind=="agent";
    acknowledge.Visible=needsAck;acknowledge.Checked=false;approve.Enabled = !needsAck;note.Text=needsAck?"현재 Windows 사용자 권한으로 실행되며 파일 시스템 격리가 아닙니다. 승인은 표시된 작업에 한 번만 적용됩니다.":"승인은 표시된 정확한 작업에 한 번만 적용됩니다.";
  }
  internal async Task Decide(bool ok){
    if(busy||taskId=="")return;
    // Repeats the Approve-button conditions so a disabled approve cannot be forced through; reject
    // has no such check.
    if(ok&&((needsAck&&!acknowledge.Checked)||(!reviewMode.Checked&&!modeConsent.Checked)))return;
    busy=true;string error="";approve.Enabled=false;reject.Enabled=false;(ok?approve:reject).Text="처리 중…";UseWaitCursor=true;
    try{
      Tuple<int,Dictionary<string,object>> r;
      // Review is posted again and approve is sent only if it returns 200; otherwise r keeps the
      // review status and is handled below.
      if(ok){r=await Send(HttpMethod.Post,"/api/review",new Dictionary<string,object>{{"id",taskId}});if(r.Item1==200){
        var body=new Dictionary<string,object>{{"id",taskId}};if(needsAck)body["acknowledgedUserScope"]=acknowledge.Checked;
        if(modeScope!=""){body["choice"]=new Dictionary<string,object>{{"mode",SelectedApprovalMode},{"scope",modeScope},{"acknowledged",modeConsent.Checked}};}
        r=await Send(HttpMethod.Post,"/api/approve",body);}
      }else r=await Send(HttpMethod.Post,"/api/cancel",new Dictionary<string,object>{{"id",taskId},{"reject",true}});
      // An expired session after refresh drops back to the login panel without reloading.
      if(r.Item1==401){busy=false;ShowLogin("로그인 시간이 지났습니다. 비밀번호를 다시 입력해 주세요.");return;}
      // Uses the server's error.message when the body has an error object, otherwise a generic
      // message.
      if(r.Item1!=200)error=r.Item2.ContainsKey("error")&&r.Item2["error"] is Dictionary<string,object>?Str((Dictionary<string,object>)r.Item2["error"],"message"):"작업을 처리하지 못했습니다.";
    }catch{error="NOLDA Agent에 연결하지 못했습니다.";}
    finally{busy=false;approve.Text="승인";reject.Text="거절";reject.Enabled=true;UpdateApprove();UseWaitCursor=false;}
    if(error!=""&&Visible)MessageBox.Show(this,error,"NOLDA",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    // Always reloads so the next pending task is shown or the form hides.
    await LoadNext();
  }
  /// <summary>
  /// Returns the status code and the JSON object body; retry is false on nested calls so a refresh
  /// happens at most once per request.
  /// </summary>
  async Task<Tuple<int,Dictionary<string,object>>> Send(HttpMethod method,string route,Dictionary<string,object> payload,bool retry=true){
    using(var request=new HttpRequestMessage(method,origin+route)){
      request.Headers.TryAddWithoutValidation("Origin",origin);
      if(csrf!="")request.Headers.TryAddWithoutValidation("X-Nolda-CSRF",csrf);
      if(route=="/api/session/refresh")request.Headers.TryAddWithoutValidation("X-Nolda-Refresh","1");
      if(payload!=null)request.Content=new StringContent(json.Serialize(payload),Encoding.UTF8,"application/json");
      using(var response=await client.SendAsync(request)){
        // A JSON body that is not an object yields null here and is returned as an empty
        // dictionary.
        string body=await response.Content.ReadAsStringAsync();var data=json.DeserializeObject(body) as Dictionary<string,object>;
        // On 401 with a session, tries one refresh, except for login and refresh themselves.
        if(response.StatusCode==HttpStatusCode.Unauthorized&&retry&&csrf!=""&&route!="/api/login"&&route!="/api/session/refresh"){
          var refreshed=await Send(HttpMethod.Post,"/api/session/refresh",new Dictionary<string,object>(),false);
          // The new token is used and the request repeated only when the refreshed account key
          // matches; otherwise the original 401 is returned.
          if(refreshed.Item1==200&&Str(refreshed.Item2,"accountKey")==accountKey){csrf=Str(refreshed.Item2,"csrf");return await Send(method,route,payload,false);}
        }
        return Tuple.Create((int)response.StatusCode,data??new Dictionary<string,object>());
      }
    }
  }
  /// <summary>
  /// Maps operation codes to display labels; unknown codes are shown as they are.
  /// </summary>
  static string OperationName(string operation){switch(operation){case "create":return "생성";case "write":return "수정";case "append":return "추가 쓰기";case "edit":return "텍스트 교체";case "mkdir":return "폴더 생성";case "move":return "이동";case "delete":return "삭제";case "restore":return "복구";case "document":return "문서 편집";case "commit":return "커밋";case "fetch":return "원격 조회";case "pull":return "가져오기";case "push":return "원격에 반영(push)";case "branch":return "브랜치 생성";case "switch":return "브랜치 전환";default:return operation;}}
  /// <summary>
  /// Returns "" for a null dictionary, a missing key or a null value, so callers can compare with
  /// "" without null checks.
  /// </summary>
  static string Str(Dictionary<string,object> d,string key){return d!=null&&d.ContainsKey(key)&&d[key]!=null?Convert.ToString(d[key]):"";}
  /// <summary>
  /// The form owns the HttpClient and disposes it with itself.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing)client.Dispose();base.Dispose(disposing);}
}
