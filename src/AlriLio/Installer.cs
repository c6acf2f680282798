/*
 * Copies every file under the source folder into the install folder, then writes the shortcuts,
 * the per-user uninstall registry key and a JSON manifest listing what an uninstall should remove.
 * Progress goes out through the optional callback as a percentage, a label and an item. Cancel
 * sets a flag that Run checks before each file; on cancel, the files and folders this run created
 * are removed again. Any exception ends the run as failed with its message, without undoing what
 * was already done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AlriLio {
  // Puts the app's files in place, with the shortcuts, uninstall key and manifest
  // that the uninstaller reads back.
  class Installer {
    readonly Cfg c;
    readonly Action<int, string, string> report;
    readonly List<string> copied = new List<string> ();
    readonly List<string> made = new List<string> ();
    /// <summary>
    /// Cancel can come from a different thread than Run, so the flag is volatile.
    /// </summary>
    volatile bool stop;

    public Installer (Cfg cfg, Action<int, string, string> progress) {
      c = cfg; report = progress;
    }

    void Rep (int pc, string label, string item) {
      if (report != null) report (pc, label, item);
    }

    // Stops between files; what this run copied is removed again.
    public void Cancel () { stop = true; }

    public InstallResult Run () {
      var res = new InstallResult { InstallDir = c.InstallDir };
      try {
        Rep (3, "Preparing", "");
        if (!Directory.Exists (c.SourceDir)) throw new DirectoryNotFoundException ("The source folder \"" + c.SourceDir + "\" does not exist.");
        var all = Directory.GetFiles (c.SourceDir, "*", SearchOption.AllDirectories);

        Rep (8, "Closing The App", "");
        new Uninstaller (c, null).CloseApp ();
        for (int i = 0; i < all.Length; i++) {
          if (stop) {
            Undo ();
            Log.Write ("install cancelled");
            res.State = "cancelled";
            return res;
          }
          // The relative name drops the source folder and one separator: with source C:\src\ and
          // file C:\src\data\a.txt, the trimmed length is 6, so the name starts at index 7 and is
          // data\a.txt.
          var rel = all[i].Substring (c.SourceDir.TrimEnd ('\\', '/').Length + 1);
          // Copying spans 14 to 79 percent. With 4 files, the file at index 2 reports 14 + 66*2/4
          // = 47; integer division keeps the value whole.
          Rep (14 + 66 * i / all.Length, "Copying Files", rel);
          var to = Path.Combine (c.InstallDir, rel);
          MakeDir (Path.GetDirectoryName (to));
          // Existing files are overwritten, and each copy is recorded so Undo can delete it.
          File.Copy (all[i], to, true);
          copied.Add (to);
        }

        Rep (84, "Creating Shortcuts", "");
        // The manifest always lists the install folder and the uninstall key, written as an HKCU
        // path.
        var man = new Manifest { installDir = c.InstallDir, folders = { c.InstallDir }, registryKeys = { "HKCU\\" + c.RegKey } };
        foreach (var f in Kit.KnownFiles (c)) {
          Rep (84, "Creating Shortcuts", f);
          // Only shortcuts that were actually saved go into the manifest.
          if (MakeShortcut (f, Path.Combine (c.InstallDir, "BrisaZo.exe"))) man.files.Add (f);
        }

        Rep (90, "Writing Registry Entries", "");
        using (var k = Registry.CurrentUser.CreateSubKey (c.RegKey)) {
          k.SetValue ("DisplayName", "BrisaZo");
          k.SetValue ("InstallLocation", c.InstallDir);
          // The quotes keep an install folder that contains spaces as a single argument.
          k.SetValue ("UninstallString", "\"" + Path.Combine (c.InstallDir, "AlriLio.exe") + "\" --uninstall");
        }
        Rep (95, "Writing The Manifest", Kit.ManifestPath (c));
        // StateDir may not exist yet on a first install, and WriteAllText does not create folders.
        Directory.CreateDirectory (c.StateDir);
        File.WriteAllText (Kit.ManifestPath (c), new JavaScriptSerializer ().Serialize (man));

        Log.Write ("install done: " + copied.Count + " files in " + c.InstallDir);
        Rep (100, "Done", "");
        res.State = "finished";
      } catch (Exception ex) {
        Log.Write ("install failed: " + ex.Message);
        res.State = "failed";
        res.Message = ex.Message;
      }
      return res;
    }

    // Creates the folder and every missing one above it, remembering them for Undo.
    void MakeDir (string dir) {
      // The recursion stops at an existing folder, or at the top of the path, where
      // GetDirectoryName returns null.
      if (string.IsNullOrEmpty (dir) || Directory.Exists (dir)) return;
      // Parents are created first, so made lists outer folders before inner ones.
      MakeDir (Path.GetDirectoryName (dir));
      Directory.CreateDirectory (dir);
      made.Add (dir);
    }

    void Undo () {
      foreach (var f in copied) {
        try { File.Delete (f); } catch (Exception ex) { Log.Write ("undo " + f + " " + ex.Message); }
      }
      // Longest paths go first, so inner folders are deleted before their parents. The
      // non-recursive delete leaves any folder that still holds something, and that failure is
      // only logged.
      foreach (var d in made.OrderByDescending (x => x.Length)) {
        try { Directory.Delete (d, false); } catch (Exception ex) { Log.Write ("undo " + d + " " + ex.Message); }
      }
    }

    // Through the same WScript.Shell object that the uninstaller reads shortcuts with.
    static bool MakeShortcut (string lnk, string target) {
      try {
        var t = Type.GetTypeFromProgID ("WScript.Shell");
        object shell = Activator.CreateInstance (t);
        object link = t.InvokeMember ("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        // Save writes to lnk, so its folder is created first.
        Directory.CreateDirectory (Path.GetDirectoryName (lnk));
        link.GetType ().InvokeMember ("TargetPath",
            System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
        link.GetType ().InvokeMember ("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        return true;
      } catch (Exception ex) {
        Log.Write ("shortcut " + lnk + " not made: " + ex.Message);
        return false;
      }
    }
  }
}
