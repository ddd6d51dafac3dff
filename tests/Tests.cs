// The installer's tests, run from the project's root by `make test` under Xvfb: the extract command as a user
// runs it, then the Installer form as its Main creates it, with the data folder (XDG_DATA_HOME) in a fresh
// temporary folder each time. Closes with the line "N passed, N failed".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs each test through Check, which counts a pass or a failure depending on whether the delegate
/// throws, and Main returns 1 if any test failed. The tests share static state: root holds every
/// temporary folder and is deleted at the end, Show resets folder to the install directory under
/// the newest data folder, and boxes collects captions from the closer timer. Field reads private
/// fields of the form by reflection. Wait pumps messages with DoEvents so that the form's work and
/// the timer both progress on this one thread.
/// </summary>
static class Tests {
  static int passed, failed;
  /// <summary>
  /// The process id in root keeps two runs at once from sharing temporary folders; folder stays
  /// null until Show sets it.
  /// </summary>
  static string root=Path.Combine(Path.GetTempPath(),"installer-tests-"+Process.GetCurrentProcess().Id), folder;
  /// <summary>
  /// Installed compares the installed exe with these bytes, and the extract test sizes its
  /// oversized file from them.
  /// </summary>
  static byte[] payload=File.ReadAllBytes("build/BlogStudio.exe");
  static Type installer=Assembly.LoadFrom("build/Installer.exe").GetType("Installer");
  static List<string> boxes=new List<string>(); // captions of the message boxes that the timer in Main closed
  static void Check(string name, Action test) {
    try { test(); passed++; Console.WriteLine("ok   "+name); } catch(Exception e) { failed++; Console.WriteLine("FAIL "+name+": "+e.Message); }
  }
  static void Assert(bool ok, string what) { if(!ok)throw new Exception(what); }
  static string Temp() { return Directory.CreateDirectory(Path.Combine(root,Path.GetRandomFileName())).FullName; }
  /// <summary>
  /// If no such non-public instance field exists, GetField returns null and the call throws, which
  /// Check records as a failure.
  /// </summary>
  static T Field<T>(Form form, string name) { return (T)installer.GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form); }
  // A new Installer in a fresh data folder, shown, with the shortcut box (COM, absent under Mono) unchecked.
  static Form Show(bool launch) {
    string data=Temp(); Environment.SetEnvironmentVariable("XDG_DATA_HOME",data); folder=Path.Combine(data,"Programs","BlogStudio");
    var form=(Form)Activator.CreateInstance(installer); form.Show(); Field<CheckBox>(form,"shortcut").Checked=false; Field<CheckBox>(form,"launch").Checked=launch;
    return form;
  }
  // Runs the form's messages until done() holds, for at most the given seconds.
  static void Wait(Func<bool> done, int seconds) {
    // The deadline is checked before each DoEvents, so a condition that never holds throws "timed
    // out" and fails only the current test.
    for(var end=DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(10)) { Assert(DateTime.Now<end,"timed out"); Application.DoEvents(); }
  }
  static void Press(Form form, Func<bool> done) { Field<Button>(form,"install").PerformClick(); Wait(done,20); }
  /// <summary>
  /// This throws if the exe is missing, which also counts as a failure.
  /// </summary>
  static bool Installed() { return File.ReadAllBytes(Path.Combine(folder,"BlogStudio.exe")).SequenceEqual(payload); }
  static string Log() { return File.ReadAllText(Path.Combine(folder,"install.log")); }
  /// <summary>
  /// Returns the id of the first process whose NUL-split cmdline contains exe as one whole
  /// argument, or 0; for example "mono", the full exe path and "" match on the path; an IOException
  /// from a process that exits mid-scan is skipped.
  /// </summary>
  static int Running(string exe) {
    foreach(string proc in Directory.GetDirectories("/proc")) {
      int id; try { if(int.TryParse(Path.GetFileName(proc),out id)&&File.ReadAllText(proc+"/cmdline").Split('\0').Contains(exe))return id; } catch(IOException) { }
    }
    return 0;
  }
  [STAThread] static int Main() {
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    var closer=new System.Windows.Forms.Timer{Interval=100};
    // Closes at most one non-installer form per tick; the break stops the enumeration once Close
    // has changed OpenForms.
    closer.Tick+=delegate { foreach(Form box in Application.OpenForms) if(!installer.IsInstanceOfType(box)) { boxes.Add(box.Text); box.Close(); break; } };
    closer.Start();
    Check("extract: writes the payload, then replaces another exe whole", delegate {
      string dir=Temp(), exe=Path.Combine(dir,"BlogStudio.exe");
      for(int run=0; run<2; run++) {
        // A zero-filled file 100 bytes longer than the payload only passes if the extract replaces
        // it whole rather than overwriting it in place.
        if(run==1)File.WriteAllBytes(exe,new byte[payload.Length+100]);
        var p=Process.Start(new ProcessStartInfo("mono","build/Installer.exe --extract-test \""+dir+"\""){UseShellExecute=false}); p.WaitForExit();
        Assert(p.ExitCode==0&&File.ReadAllBytes(exe).SequenceEqual(payload)&&!File.Exists(exe+".new"),"run "+run);
      }
    });
    Check("install: payload, log, status, then 닫기 closes", delegate {
      var form=Show(false); Press(form,()=>Field<Button>(form,"install").Text=="닫기");
      // IndexOf gives -1 for a missing marker, so the assert needs all three markers present and
      // in this order.
      string log=Log(); int start=log.IndexOf("파일 복사 시작"), copied=log.IndexOf("파일 복사 완료"), done=log.IndexOf("설치 완료");
      Assert(Installed()&&0<=start&&start<copied&&copied<done,"install.log: "+log);
      Assert(Field<Label>(form,"status").Text=="설치 완료 · 바탕화면 바로가기로 실행하세요.","status");
      // Pressing the same button a second time now closes the form.
      Press(form,()=>form.IsDisposed);
    });
    Check("launch: the installed stand-in runs", delegate {
      var form=Show(true); Press(form,()=>Field<Label>(form,"status").Text.Contains("실행 요청을 전달했습니다"));
      // Kills the launched process so that it does not outlive the test.
      int id=0; Wait(()=>(id=Running(Path.Combine(folder,"BlogStudio.exe")))!=0,10); Process.GetProcessById(id).Kill();
      Assert(Log().Contains("프로그램 실행 요청 전달 완료"),"install.log: "+Log()); form.Dispose();
    });
    Check("failure: error shown, controls back, the same button retries", delegate {
      var form=Show(false); var button=Field<Button>(form,"install"); boxes.Clear();
      // A plain file at the install folder's path makes the install fail; deleting it before the
      // retry lets the retry succeed.
      Directory.CreateDirectory(Path.GetDirectoryName(folder)); File.WriteAllText(folder,"");
      Press(form,()=>boxes.Count>0&&button.Enabled);
      Assert(boxes[0]=="설치 오류"&&Field<Label>(form,"status").Text=="설치 실패 · 아래 오류 안내를 확인해 주세요.","status");
      Assert(button.Text=="설치"&&Field<CheckBox>(form,"shortcut").Enabled&&Field<CheckBox>(form,"launch").Enabled,"controls");
      File.Delete(folder); Press(form,()=>button.Text=="닫기"); Assert(Installed(),"not installed on retry"); form.Dispose();
    });
    // Recursively removes every temporary folder that the tests created.
    Directory.Delete(root,true);
    Console.WriteLine(passed+" passed, "+failed+" failed"); return failed==0?0:1;
  }
}
