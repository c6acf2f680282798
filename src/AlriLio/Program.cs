/*
 * Entry point: builds the Cfg, refuses any command line that SetupArgs.Guard rejects, then takes
 * one of four paths. An elevated copy that is handed an item list runs just those items. An
 * uninstall started from inside the install folder hands itself to a copy in Temp and exits. A
 * silent run installs or uninstalls with progress going to the log, and writes its result file.
 * Otherwise the wizard window opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BrisaZo.Desktop.Setup;

namespace AlriLio {
  static class Program {
    [STAThread]
    static int Main (string[] args) {
      var c = new Cfg (args);
      // The guard runs before Log.Init, so a refused run writes nothing, not even the log, before
      // it exits with its code.
      var why = SetupArgs.Guard (args, c.Sandbox, c.InstallDir, SetupArgs.RealPlaces ());
      if (why != null) {
        Console.Error.WriteLine (why);
        return SetupArgs.GuardExitCode;
      }
      Log.Init (c);
      Log.Write ("setup started: " + string.Join (" ", args));
      // The elevated copy: exactly the items it was handed, and its result back.
      if (c.Elevated && c.ElevItems != null) {
        var items = new JavaScriptSerializer ().Deserialize<List<string>> (File.ReadAllText (c.ElevItems));
        // The item list is read as JSON from the file named by --elev-items, and the result goes
        // to the file named by --elev-result.
        return Finish (c.ElevResult, new Uninstaller (c, null).RunItems (items));
      }
      // Relocated and elevated runs skip this step, so the copy in Temp never relocates again.
      if (c.Uninstall && !c.Elevated && !c.Relocated && Relocate (c, args)) return 0;
      if (c.Silent) {
        Action<int, string, string> progress = (pc, label, item) => Log.Write (pc + "% " + label + " " + item);
        if (c.Uninstall) return Finish (c.ResultFile, new Uninstaller (c, progress).Run ());
        var res = new Installer (c, progress).Run ();
        Write (c.ResultFile, res);
        // The exit code is 0 only when the install finished; a cancelled or failed install gives
        // 1.
        return res.State == "finished" ? 0 : 1;
      }
      Application.EnableVisualStyles ();
      Application.Run (new Wizard (c));
      return 0;
    }

    static int Finish (string file, UninstallResult r) {
      Write (file, r);
      // Any failed item, or any item that still needs admin rights, gives exit code 1.
      return r.Failed.Count == 0 && r.NeedsAdmin.Count == 0 ? 0 : 1;
    }

    static void Write (string file, object result) {
      // With no result file path, nothing is written.
      if (file != null) File.WriteAllText (file, new JavaScriptSerializer ().Serialize (result));
    }

    // An uninstall does not run from the folder it removes: a copy in Temp does the work.
    static bool Relocate (Cfg c, string[] args) {
      var exe = Application.ExecutablePath;
      // When the executable runs from anywhere else, the uninstall goes ahead in this process.
      if (!Paths.Under (exe, c.InstallDir)) return false;
      var dir = Path.GetFullPath (Uninstaller.HelperDir (c));
      Directory.CreateDirectory (dir);
      var from = Path.GetDirectoryName (exe);
      // WebView2's loader lies below, in runtimes/<platform>/native.
      var beside = Directory.GetFiles (from, "*.dll", SearchOption.AllDirectories);
      foreach (var f in beside.Concat (new[] { exe, exe + ".config", Path.Combine (from, "setup.html") }).Where (File.Exists)) {
        var to = Path.Combine (dir, f.Substring (from.Length + 1));
        Directory.CreateDirectory (Path.GetDirectoryName (to));
        File.Copy (f, to);
      }
      // Each argument is re-quoted with its own quotes removed, and --relocated is added so the
      // copy does the work itself.
      var a = args.Concat (new[] { "--relocated" }).Select (x => "\"" + x.Replace ("\"", "") + "\"");
      Process.Start (new ProcessStartInfo (Path.Combine (dir, Path.GetFileName (exe)), string.Join (" ", a.ToArray ())) {
        // This process does not wait for the copy; Main returns 0 right after starting it.
        UseShellExecute = false });
      Log.Write ("uninstall handed to the copy in " + dir);
      return true;
    }
  }
}
