// Stand-in for the installed program, which is not in this source: build/BlogStudio.exe is built from
// this file and embedded in the installer as its payload (BlogStudio.Payload). It only shows a window.
using System.Windows.Forms;

static class BlogStudio {
  [System.STAThread] static void Main() { Application.Run(new Form{Text="BlogStudio stand-in: the installed program is not in this source"}); }
}
