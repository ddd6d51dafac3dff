/*
 * Installs a program for the current Windows user by copying an executable embedded as a manifest
 * resource into the per-user Programs folder under local application data. It can also create a
 * desktop shortcut and launch the program. The form reads the user's choices on the UI thread.
 * Install then runs the copy, the shortcut and the launch on a worker thread, and sends every
 * control update back through Display. Progress and errors are appended to install.log in the
 * target folder. Main also has a windowless mode that only extracts the payload into a given
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal class Installer : Form {
  private CheckBox shortcut, launch;
  private Button install;
  private Label status;
  /// <summary>
  /// installing stays true while the worker runs and blocks closing the window; completed turns the
  /// button into a close button.
  /// </summary>
  private bool installing, completed;
  public Installer() {
    Text="블로그 스튜디오 설치"; ClientSize=new System.Drawing.Size(510,320); Font=new System.Drawing.Font("맑은 고딕",10);
    FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
    var title=new Label{Text="블로그 스튜디오", Font=new System.Drawing.Font("맑은 고딕",20,System.Drawing.FontStyle.Bold), Location=new System.Drawing.Point(25,22), AutoSize=true};
    var body=new Label{Text="홍보글 · AI 이미지 · 게시 자료 만들기\n\n"+"현재 Windows 사용자 전용으로 설치합니다.\nPython 설치와 관리자 권한이 필요하지 않습니다.", Location=new System.Drawing.Point(28,75), Size=new System.Drawing.Size(455,95)};
    shortcut=new CheckBox{Text="바탕화면 바로가기 만들기", Checked=true, Location=new System.Drawing.Point(28,179), AutoSize=true};
    launch=new CheckBox{Text="설치 후 프로그램 실행", Checked=true, Location=new System.Drawing.Point(28,211), AutoSize=true};
    status=new Label{Text="API 사용료는 본인의 OpenAI 계정에 별도로 청구됩니다.", Location=new System.Drawing.Point(28,260), Size=new System.Drawing.Size(335,48)};
    install=new Button{Text="설치", Location=new System.Drawing.Point(380,258), Size=new System.Drawing.Size(100,36)};
    install.Click+=Install;
    // The window cannot close while the worker is running; both the success path and the failure
    // path clear installing.
    FormClosing+=delegate(object sender, FormClosingEventArgs e){ if(installing)e.Cancel=true; };
    Controls.AddRange(new Control[]{title,body,shortcut,launch,status,install});
  }
  static void Extract(string folder) {
    // The payload is first written to a side file, so the existing executable is not touched until
    // the copy has finished.
    Directory.CreateDirectory(folder); string exe=Path.Combine(folder,"BlogStudio.exe"), temp=exe+".new";
    try {
      using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("BlogStudio.Payload"))
        using(FileStream target=new FileStream(temp,FileMode.Create,FileAccess.Write)) { if(source==null)throw new Exception("설치 파일에 프로그램이 없습니다."); source.CopyTo(target); }
      // An existing executable is swapped in place; a first install uses a plain move. The finally
      // removes the side file if either step threw, including when the resource is missing after
      // the empty target has been created.
      if(File.Exists(exe)) File.Replace(temp,exe,null); else File.Move(temp,exe);
    } finally { if(File.Exists(temp)) File.Delete(temp); }
  }
  void Install(object sender, EventArgs args) {
    // After a successful install the same button reads close, so a second click only closes the
    // form.
    if(completed){Close();return;}
    // The checkbox values are captured here because the worker thread must not read controls.
    install.Enabled=false; installing=true; bool makeShortcut=shortcut.Checked, startProgram=launch.Checked; shortcut.Enabled=launch.Enabled=false;
    string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","BlogStudio");
    status.Text="설치하는 중… 잠시 기다려 주세요.";
    Thread worker=new Thread(delegate(){
      try {
        Directory.CreateDirectory(folder);
        Log(folder,"파일 복사 시작"); Extract(folder); Log(folder,"파일 복사 완료");
        string exe=Path.Combine(folder,"BlogStudio.exe");
        if(makeShortcut) {
          object shell=null, link=null;
          try {
            shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            Type shellType=shell.GetType();
            link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"블로그 스튜디오.lnk")});
            Type linkType=link.GetType(); linkType.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{exe}); linkType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{folder});
            linkType.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
          } finally { if(link!=null)Marshal.FinalReleaseComObject(link); if(shell!=null)Marshal.FinalReleaseComObject(shell); }
        }
        Log(folder,"설치 완료");
        // Success is shown before the launch, so the user can close the window even if the launch
        // is slow or fails.
        Display(delegate(){ installing=false;completed=true;status.Text=startProgram?"설치 완료 · 프로그램 실행 요청 중…\n이 창은 닫아도 됩니다.":"설치 완료 · 바탕화면 바로가기로 실행하세요.";install.Text="닫기";install.Enabled=true; });
        // A launch failure only reports and logs; the install still counts as completed.
        if(startProgram){try{
          Log(folder,"프로그램 실행 요청"); Process.Start(new ProcessStartInfo(exe){UseShellExecute=true});Log(folder,"프로그램 실행 요청 전달 완료");
          Display(delegate(){status.Text="설치 완료 · 실행 요청을 전달했습니다.\n첫 실행은 잠시 걸릴 수 있습니다.";});
        }catch(Exception ex){Log(folder,"실행 오류: "+ex.ToString());Display(delegate(){status.Text="설치는 완료됐지만 프로그램을 실행하지 못했습니다.";MessageBox.Show(this,"설치는 완료됐지만 자동 실행에 실패했습니다.\n바탕화면 바로가기로 실행해 주세요.\n\n진단 기록: "+Path.Combine(folder,"install.log")+"\n\n"+ex.Message,"프로그램 실행 안내");});}}
      } catch(Exception ex) {
        // completed stays false and the controls are re-enabled, so the user can retry after
        // closing the running program.
        Log(folder,"설치 오류: "+ex.ToString());Display(delegate(){installing=false;status.Text="설치 실패 · 아래 오류 안내를 확인해 주세요.";MessageBox.Show(this,"설치를 완료하지 못했습니다.\n실행 중인 블로그 스튜디오를 닫고 다시 시도하세요.\n\n"+ex.Message,"설치 오류");install.Enabled=launch.Enabled=shortcut.Enabled=true;});
      }
    });
    // As a background thread, the worker does not keep the process alive once the form exits.
    worker.IsBackground=true; worker.SetApartmentState(ApartmentState.STA); worker.Start();
  }
  /// <summary>
  /// BeginInvoke queues the update without waiting. The update is skipped if the form is disposed
  /// or has no handle, and the exception from a handle destroyed between the check and the call is
  /// ignored.
  /// </summary>
  void Display(MethodInvoker action) { try { if(!IsDisposed&&IsHandleCreated)BeginInvoke(action); } catch(InvalidOperationException) { } }
  static void Log(string folder, string message) {
    // The "s" format gives a sortable local timestamp. Write failures are swallowed so logging
    // never aborts an install.
    try { File.AppendAllText(Path.Combine(folder,"install.log"),DateTime.Now.ToString("s")+" "+message+Environment.NewLine); }
    catch(IOException) { } catch(UnauthorizedAccessException) { }
  }
  [STAThread] static int Main(string[] args) {
    // Extract mode needs exactly two arguments. It returns 0 without showing a window, and its
    // exceptions are not caught here.
    if(args.Length==2&&args[0]=="--extract-test") {Extract(Path.GetFullPath(args[1]));return 0;}
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Installer()); return 0;
  }
}
