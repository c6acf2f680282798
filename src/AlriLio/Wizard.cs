/*
 * The setup window hosts setup.html in WebView2 and answers the page's calls. Each web message is
 * handled on a thread-pool thread: Answer parses { id, name, args }, Call runs the named action
 * with the first argument, and the reply goes back through Send, which posts on the UI thread. The
 * window stays transparent until the page reports ready, and a close is held until the page
 * confirms it through quit or finish. If WebView2 fails to start, a label with the error is shown
 * instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace AlriLio {
  // The setup window: setup.html in WebView2, its window.setup calls answered here.
  class Wizard : Form {
    const string MakerPage = "https://www.melrilor.com";
    readonly Cfg c;
    readonly JavaScriptSerializer json = new JavaScriptSerializer ();
    WebView2 web;
    Installer inst;
    /// <summary>
    /// quitting lets the next close through. page is set once navigation starts, so a close before
    /// then is not held.
    /// </summary>
    bool quitting, page;
    // Where replies and progress go: the page, or a test.
    public Action<string> Send;

    [DllImport ("user32.dll")]
    static extern bool ReleaseCapture ();

    [DllImport ("user32.dll")]
    static extern IntPtr SendMessage (IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public Wizard (Cfg cfg) {
      c = cfg;
      Text = "BrisaZo Setup";
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new System.Drawing.Size (720, 480);
      // The page shows the window once it is drawn (ready).
      Opacity = 0;
      // Send is called from worker threads, so it marshals to the UI thread. It relies on web
      // having a CoreWebView2, which the Load handler sets up.
      Send = m => Ui (() => web.CoreWebView2.PostWebMessageAsJson (m));
      Load += async (s, e) => {
        try {
          web = new WebView2 { Dock = DockStyle.Fill };
          Controls.Add (web);
          await web.EnsureCoreWebView2Async (null);
          // The bridge script is registered before Navigate, so it runs in setup.html when its
          // document is created.
          await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync (Bridge.Script);
          web.CoreWebView2.WebMessageReceived += (o, m) => {
            var text = m.WebMessageAsJson;
            // Off the UI thread: install and uninstall take their time.
            ThreadPool.QueueUserWorkItem (_ => Send (Answer (text)));
          };
          page = true;
          // setup.html is loaded as a file URI from the program's own folder.
          web.CoreWebView2.Navigate (new Uri (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "setup.html")).AbsoluteUri);
        } catch (Exception ex) {
          Log.Write ("WebView2 could not start: " + ex);
          Controls.Clear ();
          Controls.Add (new Label { Dock = DockStyle.Fill, Padding = new Padding (24),
            Text = "The setup page could not be shown: WebView2 could not start.\n\n" + ex.GetType ().Name + ": " + ex.Message });
          // Opacity is raised here because no page will ever send ready.
          Opacity = 1;
        }
      };
    }

    // Closing while the page runs is held: the page asks, then calls quit or cancelQuit.
    protected override void OnFormClosing (FormClosingEventArgs e) {
      if (page && !quitting) {
        // The close is cancelled and the page is asked to confirm; base still runs, with Cancel
        // already set.
        e.Cancel = true;
        Send (json.Serialize (new { t = "close" }));
      }
      base.OnFormClosing (e);
    }

    void Ui (Action f) {
      // Invoke blocks the worker until the action ends, so chooseFolder can read chosen right
      // after the call.
      if (InvokeRequired) Invoke (f); else f ();
    }

    void Progress (int pc, string label, string item) {
      Send (json.Serialize (new { t = "progress", v = new { pc, label, item } }));
    }

    static bool Shell (string target) {
      try {
        Process.Start (new ProcessStartInfo (target) { UseShellExecute = true });
        return true;
      } catch (Exception ex) {
        Log.Write ("could not open " + target + ": " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Either a recorded install location or a readable manifest counts as installed.
    /// </summary>
    bool Installed () { return Kit.RegInstallLocation (c) != null || Kit.Load (c) != null; }

    // One message of the page, { id, name, args }, and its reply, { t: 'r', id, v }.
    public string Answer (string message) {
      var m = json.Deserialize<Dictionary<string, object>> (message);
      // args is a JSON array, and only its first element reaches Call.
      var args = m.ContainsKey ("args") ? m["args"] as IList : null;
      var name = m["name"] as string;
      object v = null;
      try {
        v = Call (name, args != null && args.Count > 0 ? args[0] : null);
      } catch (Exception ex) {
        // A failing call still gets a reply, with v null, so the page's pending request is
        // answered.
        Log.Write (name + " failed: " + ex.Message);
      }
      return json.Serialize (new { t = "r", id = m["id"], v });
    }

    object Call (string name, object a) {
      switch (name) {
        case "info":
          return new { mode = c.Uninstall ? "uninstall" : "install", installDir = c.InstallDir,
            installed = Installed (), theme = c.Theme, screen = c.Screen };
        case "check":
          if ("running".Equals (a)) return new Uninstaller (c, null).AppRunning ();
          // Any argument other than running or installed gives false.
          return "installed".Equals (a) && Installed ();
        case "chooseFolder":
          string chosen = null;
          Ui (() => {
            using (var d = new FolderBrowserDialog { SelectedPath = c.InstallDir }) {
              // The chosen folder also replaces InstallDir for a later install. Cancelling the
              // dialog returns null and leaves InstallDir as it was.
              if (d.ShowDialog (this) == DialogResult.OK) chosen = c.InstallDir = d.SelectedPath;
            }
          });
          return chosen;
        case "closeApp":
          new Uninstaller (c, null).CloseApp ();
          return true;
        case "install":
          inst = new Installer (c, Progress);
          var res = inst.Run ();
          // inst is cleared after the run, so a later cancel reports false.
          inst = null;
          return res;
        case "cancel":
          var i = inst;
          if (i != null) i.Cancel ();
          // The reply tells whether there was a running install to cancel.
          return i != null;
        case "uninstall":
        // Both names run the same full uninstall.
        case "uninstallApp":
          return new Uninstaller (c, Progress).Run ();
        case "finish":
          var o = a as IDictionary<string, object>;
          // The app is started only when the argument carries launch set to the boolean true.
          if (o != null && o.ContainsKey ("launch") && true.Equals (o["launch"])) Shell (Path.Combine (c.InstallDir, "BrisaZo.exe"));
          // quitting is set before Close, so OnFormClosing lets this close through.
          quitting = true;
          Ui (Close);
          return true;
        case "copyDetails":
          // The log is read on the worker thread; only the clipboard call runs on the UI thread.
          var log = File.ReadAllText (Log.File);
          Ui (() => Clipboard.SetText (log));
          return true;
        case "openLogs":
          return Shell (Path.GetDirectoryName (Log.File));
        case "quit":
          quitting = true;
          Ui (Close);
          return true;
        case "cancelQuit":
          // Nothing else is needed, because OnFormClosing already cancelled the close.
          return true;
        case "minimise":
          Ui (() => WindowState = FormWindowState.Minimized);
          return true;
        case "openMelrilor":
          return Shell (MakerPage);
        case "ready":
          Ui (() => Opacity = 1);
          return true;
        case "drag":
          Ui (() => {
            ReleaseCapture ();
            SendMessage (Handle, 0xA1, (IntPtr) 2, IntPtr.Zero); // WM_NCLBUTTONDOWN, HTCAPTION
          });
          return true;
      }
      // An unknown name gets a reply with v null.
      return null;
    }
  }
}
