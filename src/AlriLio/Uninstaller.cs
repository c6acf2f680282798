/*
 * Removes what the app installed for the current user: folders, files, shortcuts, startup values
 * and registry keys. Each failure is sorted into one of two lists, one retried later and one
 * handed to an elevated copy of the same program. Run drives a full pass. It loads the manifest
 * and guard, builds the folder list, closes processes, releases the seat, deletes, sweeps again,
 * elevates, removes the state folder last, retries, schedules restart work and queues deletion
 * after exit. RunItems is the elevated copy's pass, exchanging the item list and result with the
 * parent through JSON files in a Temp helper folder. Every outcome gathers in one UninstallResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AlriLio {
  // Removing what this PC installed, including the Temp folders, and working out
  // when an elevated copy has to pick up what was left behind.
  class Uninstaller {
    readonly Cfg c;
    /// <summary>
    /// Optional progress callback taking percent, label and item; Rep skips it when null.
    /// </summary>
    readonly Action<int, string, string> report;
    /// <summary>
    /// Paths that failed for reasons other than rights; RetryLocked retries them and Schedule hands
    /// the survivors to the next restart.
    /// </summary>
    readonly List<string> locked = new List<string> ();
    /// <summary>
    /// Folders deleted by a shell command after this process exits; filled by Elevate and by the
    /// end of Run.
    /// </summary>
    readonly List<string> after = new List<string> ();
    /// <summary>
    /// Paths, and keys prefixed "HKLM\", that failed for lack of rights and are passed to the
    /// elevated copy.
    /// </summary>
    readonly List<string> needElev = new List<string> ();
    /// <summary>
    /// The single result for the whole pass; an elevated copy's counts are merged into it.
    /// </summary>
    readonly UninstallResult r = new UninstallResult ();
    /// <summary>
    /// Set by Prepare; every method that consults the guard or manifest needs Prepare to have run
    /// first.
    /// </summary>
    Guard g;
    Manifest man;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads Elevated || (!Sandbox &amp;&amp; IsAdmin);
    /// in a sandbox only the flag counts.
    /// </summary>
    bool Admin { get { return c.Elevated || !c.Sandbox && Kit.IsAdmin (); } }

    // This failure marks the folder as one an elevated helper should retry.
    bool WantsAdmin (string path, Exception ex) {
      // When already running as administrator, no helper could do better, so the failure is
      // treated as an ordinary lock.
      if (Admin) return false;
      return ex is UnauthorizedAccessException || ex is System.Security.SecurityException ||
          Kit.InProtected (c, path);
    }

    /// <summary>
    /// True when p lies inside a path waiting for elevation, or contains one, so those paths are
    /// left for the helper instead of being retried or scheduled.
    /// </summary>
    bool Elev (string p) { return needElev.Any (n => Paths.Under (n, p) || Paths.Under (p, n)); }

    /// <summary>
    /// needElev is kept free of duplicates here, but locked may collect repeats; Schedule removes
    /// them later.
    /// </summary>
    void Fail (string path, Exception ex) {
      if (WantsAdmin (path, ex)) {
        if (!needElev.Contains (path)) needElev.Add (path);
        Log.Write ("needs administrator " + path);
      } else {
        locked.Add (path);
      }
    }

    // Test only: named patterns are denied access until the item has been
    // elevated.
    void Probe (string path) {
      // Acts only in non-elevated sandbox runs with a deny list, so the elevated copy passes and
      // the test simulates gaining rights.
      if (!c.Sandbox || c.Elevated || string.IsNullOrEmpty (c.TestDeny)) return;
      // TestDeny holds semicolon-separated substrings matched case-insensitively anywhere in the
      // path; empty pieces such as those in "a;;b" are ignored.
      if (c.TestDeny.Split (';').Any (s => s.Length > 0 &&
          path.IndexOf (s, StringComparison.OrdinalIgnoreCase) >= 0))
        throw new UnauthorizedAccessException ("test: access denied");
    }

    public Uninstaller (Cfg cfg, Action<int, string, string> progress) {
      // No work happens here; each public entry point calls Prepare itself.
      c = cfg; report = progress;
    }

    void Rep (int pc, string label, string item) {
      if (report != null) report (pc, label, item);
    }

    /// <summary>
    /// Builds the folder list in a deliberate order: install locations first, then known folders,
    /// manifest folders and leftovers under Programs, with the state folder moved last.
    /// </summary>
    List<string> Targets () {
      var names = Kit.KnownFolders (c);
      if (man != null) {
        // A manifest folder is added only when OwnLeaf accepts it, it is not one of the Temp
        // folders (those go after exit), and it is not already listed.
        foreach (var f in man.folders) {
          if (Kit.OwnLeaf (c, f) && !Kit.TempFolders (c).Any (t => Paths.Same (t, f)) &&
              !names.Any (x => Paths.Same (x, f))) names.Add (f);
        }
      }
      // where the installer put the app is the most likely place of all
      var reg = Kit.RegInstallLocation (c);
      // Each new entry is inserted at index 0, so when both are new the manifest's installDir ends
      // up ahead of the registry location: [installDir, reg, ...].
      foreach (var d in new[] { reg, man == null ? null : man.installDir }) {
        if (string.IsNullOrEmpty (d) || !Kit.OwnLeaf (c, d)) continue;
        if (!names.Any (x => Paths.Same (x, d))) names.Insert (0, d);
      }
      // Errors are swallowed so an unreadable Programs folder cannot stop the uninstall.
      try {
        // anything left by an installer, updater, repair, or an older name
        var lp = Path.Combine (c.LocalRoot, "Programs");
        if (Directory.Exists (lp)) {
          // The wildcard only narrows the scan; the exact-name test below admits just the three
          // listed names.
          foreach (var d in Directory.GetDirectories (lp, "BrisaZo*")) {
            string n = Path.GetFileName (d);
            if (n == "BrisaZo" || n == "BrisaZo.setup-old" ||
                n == "BrisaZo.setup-new") {
              if (!names.Any (x => Paths.Same (x, d))) names.Add (d);
            }
          }
        }
      } catch { }
      // The state folder goes to the end; Run skips it in its loops and removes it only after
      // elevation.
      int sp = names.FindIndex (x => Paths.Same (x, c.StateDir));
      if (sp >= 0) { var d = names[sp]; names.RemoveAt (sp); names.Add (d); }
      return names;
    }

    public UninstallResult Run () {
      Rep (3, "Preparing", "");
      Prepare ();
      var dirs = Targets ();
      // Files to remove are the known files plus manifest files accepted by OwnFile that are not
      // already listed.
      var files = Kit.KnownFiles (c);
      if (man != null) {
        foreach (var f in man.files)
          if (Kit.OwnFile (f) && !files.Any (x => Paths.Same (x, f))) files.Add (f);
      }

      Rep (8, "Closing The App", "");
      // Processes are closed before anything is deleted so their files are not held open.
      StopApp (dirs);
      Rep (14, "Releasing The Seat Of This PC", "");
      r.Seat = Kit.ReleaseSeat (c);
      Log.Write ("seat " + r.Seat);
      Rep (20, "Removing Shortcuts", "");
      foreach (var f in files) {
        Rep (20, "Removing Shortcuts", f);
        RemoveShortcut (f);
      }
      Rep (28, "Removing Startup Entries", "");
      RemoveRun (dirs);

      var state = c.StateDir;
      for (int i = 0; i < dirs.Count; i++) {
        if (Paths.Same (dirs[i], state)) continue;
        // Percent runs from 34 upward using integer division: with 5 folders, i=4 gives 34+176/5 =
        // 69, so it stays below 78.
        Rep (34 + 44 * i / Math.Max (1, dirs.Count), "Removing Files", dirs[i]);
        RemoveTree (dirs[i]);
      }
      Rep (80, "Checking For Leftovers", "");
      // a second scan picks up folders that only became known after the first pass
      foreach (var d in Targets()) {
        if (Paths.Same (d, state)) continue;
        // A target can be a file as well as a folder, so both checks are made.
        if (Directory.Exists (d) || File.Exists (d)) RemoveTree (d);
      }
      foreach (var f in files) if (File.Exists (f)) RemoveShortcut (f);
      Rep (88, "Removing Registry Entries", "");
      // Registry cleanup comes before Elevate so that HKLM keys refused here are added to needElev
      // in time.
      RemoveRegistry (dirs);

      Elevate ();
      // Elevations is counted before the helper starts, so this sweep also runs when the prompt
      // was declined.
      if (r.Elevations > 0) {
        // the elevated copy found its own list; pick up anything it missed
        foreach (var d in Targets ()) {
          if (!Paths.Same (d, state) && Exists (d)) RemoveTree (d);
        }
      }

      Rep (94, "Removing Settings", state);
      // Every earlier loop skipped the state folder, so it is removed here after all other work.
      RemoveTree (state);
      // Retry comes before Schedule, so only what survives the retry is registered for restart.
      RetryLocked ();
      Schedule ();

      // the Temp folders and the helper's own copy go after this process exits
      foreach (var t in Kit.TempFolders (c)) {
        // Temp folders the guard blocks are left in place.
        if (Directory.Exists (t) && !g.Blocked (t)) after.Add (t);
      }
      var own = Path.GetDirectoryName (System.Windows.Forms.Application.ExecutablePath);
      // Only a relocated copy running from a folder with the helper prefix queues its own folder,
      // so a normal install folder is never added here.
      if (c.Relocated && Path.GetFileName (own).StartsWith ("RENBEBEX-Uninstall-",
          StringComparison.Ordinal) && !g.Blocked (own)) after.Add (own);
      // The folder list is taken when this is called, so anything added to after later would be
      // ignored.
      DeleteAfterExit ();

      Log.Write ("uninstall done: removed " + r.Removed + ", pending " + r.Pending.Count +
          ", skipped " + r.Skipped.Count + ", failed " + r.Failed.Count);
      Rep (100, "Done", "");
      return r;
    }

    // The elevated copy's own pass: exactly the items given to it, nothing else.
    public UninstallResult RunItems (List<string> items) {
      Prepare ();
      // Longest paths first, so deeper items go before their parents; "HKLM\" entries have their
      // five-character prefix stripped and go to RemoveHklm.
      foreach (var d in items.OrderByDescending (x => x.Length)) {
        if (d.StartsWith ("HKLM\\", StringComparison.OrdinalIgnoreCase)) {
          RemoveHklm (d.Substring (5));
          continue;
        }
        // Items the guard does not adopt are reported as skipped rather than removed.
        if (!g.Adopt (d)) { r.Skipped.Add (d + " (not owned by this app)"); continue; }
        RemoveTree (d);
      }
      RetryLocked ();
      Schedule ();
      return r;
    }

    // For the installer and the wizard: whether the app runs from its folders, and ending it.
    public bool AppRunning () {
      Prepare ();
      return Running (Targets ()).Count > 0;
    }

    public void CloseApp () {
      Prepare ();
      StopApp (Targets ());
    }

    // The manifest and the guard built from it, read afresh for each pass.
    void Prepare () {
      man = Kit.Load (c);
      g = new Guard (c, man);
    }

    // A new helper folder in Temp, for the relocated copy or the elevated exchange. Eight hex
    // characters of a new Guid make the folder name unique.
    public static string HelperDir (Cfg c) {
      // Format "N" gives 32 hex digits without hyphens; the first eight are kept.
      return Path.Combine (c.TempRoot, "RENBEBEX-Uninstall-" + Guid.NewGuid ().ToString ("N").Substring (0, 8));
    }

    // Asks for administrator rights once, passing the list it could not remove.
    void Elevate () {
      // Paths already gone are dropped; HKLM entries stay because Exists cannot test registry
      // keys.
      needElev.RemoveAll (p => !Exists (p) && !p.StartsWith ("HKLM\\",
          StringComparison.OrdinalIgnoreCase));
      // An elevated copy never starts another one.
      if (needElev.Count == 0 || c.Elevated) return;
      var list = needElev.Distinct (StringComparer.OrdinalIgnoreCase).ToList ();
      // Already an administrator yet still refused, so the items are only reported.
      if (Admin) {
        r.NeedsAdmin.AddRange (list);
        return;
      }
      // Silent runs do not prompt unless a test asks for elevation.
      if (c.Silent && !c.TestElevate) {
        r.NeedsAdmin.AddRange (list);
        Log.Write ("silent: not prompting for administrator rights");
        return;
      }
      Rep (90, "Asking For Permission", "");
      string dir = HelperDir (c);
      string items = Path.Combine (dir, "items.json");
      string result = Path.Combine (dir, "result.json");
      try {
        Directory.CreateDirectory (dir);
        File.WriteAllText (items, new JavaScriptSerializer ().Serialize (list));
        after.Add (dir);
        // The current arguments are copied without earlier elevation flags, so repeated elevation
        // does not pile them up before the new ones are added.
        var a = new List<string> (Environment.GetCommandLineArgs ().Skip (1)
            .Where (x => !x.StartsWith ("--elev", StringComparison.OrdinalIgnoreCase) &&
                !x.StartsWith ("--orig-", StringComparison.OrdinalIgnoreCase) &&
                !x.Equals ("--elevated", StringComparison.OrdinalIgnoreCase)));
        a.Add ("--elevated");
        a.Add ("--elev-items=" + items);
        a.Add ("--elev-result=" + result);
        if (!c.Sandbox) {
          // The original user's folder roots are passed so the elevated copy can work on this
          // user's folders.
          a.Add ("--orig-local=" + c.LocalRoot);
          a.Add ("--orig-roaming=" + c.RoamingRoot);
          a.Add ("--orig-temp=" + c.TempRoot);
          a.Add ("--orig-profile=" + c.Profile);
        }
        var psi = new ProcessStartInfo (System.Windows.Forms.Application.ExecutablePath,
            string.Join (" ", a.Select (x => "\"" + x.Replace ("\"", "") + "\"").ToArray ()));
        // The runas verb needs shell execute to raise the administrator prompt; in a sandbox the
        // copy starts directly without one.
        if (c.Sandbox) psi.UseShellExecute = false; else {
          psi.UseShellExecute = true; psi.Verb = "runas";
        }
        r.Elevations++;
        using (var h = Process.Start (psi)) {
          // Waits up to 300000 ms, five minutes, and carries on either way.
          if (h == null || !h.WaitForExit (300000)) Log.Write ("elevated helper did not finish");
        }
        // Removed, Pending, Skipped and Failed are merged only if the helper wrote its result;
        // NeedsAdmin is recomputed below instead.
        if (File.Exists (result)) {
          var u = new JavaScriptSerializer ().Deserialize<UninstallResult> (File.ReadAllText (result));
          r.Removed += u.Removed;
          r.Pending.AddRange (u.Pending);
          r.Skipped.AddRange (u.Skipped);
          r.Failed.AddRange (u.Failed);
        }
      } catch (Win32Exception ex) {
        // Declining the administrator prompt surfaces here as a Win32Exception.
        Log.Write ("administrator prompt not accepted " + ex.NativeErrorCode);
      } catch (Exception ex) {
        Log.Write ("elevated helper failed " + ex.Message);
      }
      // Anything still present after the helper and not waiting for a restart is reported as
      // needing an administrator.
      foreach (var d in list) {
        bool still = d.StartsWith ("HKLM\\", StringComparison.OrdinalIgnoreCase)
            ? HklmExists (d.Substring (5)) : Exists (d);
        if (still && !r.Pending.Contains (d)) r.NeedsAdmin.Add (d);
      }
    }

    // Waits briefly, then ends whatever of this app is still running — from any copy.
    void StopApp (List<string> dirs) {
      var procs = Running (dirs);
      if (procs.Count == 0) return;
      // first ask this build to quit cleanly from outside
      try {
        // Launches the same build with the quit flag and does not wait for it; errors are ignored.
        var exe = procs[0].MainModule.FileName;
        if (!c.Sandbox)
          Process.Start (new ProcessStartInfo (exe, "--quit-for-setup") { UseShellExecute = false,
            CreateNoWindow = true });
      } catch { }
      // Waits at most 24 × 250 ms, six seconds, for the processes to leave on their own.
      for (int i = 0; i < 24 && Running (dirs).Count > 0; i++) System.Threading.Thread.Sleep (250);
      foreach (var p in Running (dirs)) {
        try {
          // Remaining processes are killed, with up to 3 seconds each to exit.
          p.Kill ();
          p.WaitForExit (3000);
        } catch (Exception ex) {
          Log.Write ("could not end process " + p.Id + " " + ex.Message);
        }
      }
      System.Threading.Thread.Sleep (300);
    }

    /// <summary>
    /// Matches by process name, excludes this process, and keeps only those whose executable lies
    /// under a target folder and is not blocked. A process whose module cannot be read is skipped
    /// by the catch.
    /// </summary>
    List<Process> Running (List<string> dirs) {
      var result = new List<Process> ();
      int own = Process.GetCurrentProcess ().Id;
      foreach (var p in Process.GetProcessesByName ("BrisaZo")) {
        try {
          if (p.Id == own) continue;
          string path = p.MainModule.FileName;
          if (dirs.Any (d => Paths.Under (path, d)) && !g.Blocked (path)) result.Add (p);
        } catch { }
      }
      return result;
    }

    /// <summary>
    /// Removes a shortcut only after the guard accepts it and its target, if present, is inside the
    /// install folder or an owned folder.
    /// </summary>
    void RemoveShortcut (string f) {
      if (!File.Exists (f)) return;
      string why;
      if (!g.Check (f, out why)) { r.Skipped.Add (f + " (" + why + ")"); return; }
      // An unreadable target gives null, and the shortcut is then removed.
      var target = ShortcutTarget (f);
      if (target != null && File.Exists (target) &&
          !Paths.Under (target, c.InstallDir) && !g.IsOwnedDir (target)) {
        r.Skipped.Add (f + " (points to another program)");
        return;
      }
      RemoveFile (f);
    }

    /// <summary>
    /// Reads a .lnk through the WScript.Shell COM object by late binding; CreateShortcut on an
    /// existing file opens it, and any failure gives null.
    /// </summary>
    static string ShortcutTarget (string lnk) {
      try {
        var t = Type.GetTypeFromProgID ("WScript.Shell");
        object shell = Activator.CreateInstance (t);
        object link = t.InvokeMember ("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        var s = link.GetType ().InvokeMember ("TargetPath",
            System.Reflection.BindingFlags.GetProperty, null, link, null) as string;
        return string.IsNullOrEmpty (s) ? null : s;
      } catch { return null; }
    }

    void RemoveRun (List<string> dirs) {
      // Sandbox runs never touch the real Run key.
      if (c.Sandbox) return;
      // Value names used over the years. Only a value that actually starts this
      // app's own program is removed — other values with these names may belong
      // to something else and are left alone.
      try {
        using (var k = Registry.CurrentUser.OpenSubKey
            ("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
          if (k == null) return;
          foreach (var name in new[] { "BrisaZo", "BrisaZo",
              "com.brisazo.desktop" }) {
            var value = k.GetValue (name) as string;
            if (value == null) continue;
            string exe = value.Trim ();
            // Takes the program path from the value: "C:\A\BrisaZo.exe" --x gives
            // C:\A\BrisaZo.exe, and unquoted text is cut right after ".exe".
            if (exe.StartsWith ("\"")) {
              // When the closing quote is missing, everything after the opening quote is kept.
              int q = exe.IndexOf ('"', 1);
              exe = q > 0 ? exe.Substring (1, q - 1) : exe.Substring (1);
            } else {
              int e = exe.IndexOf (".exe", StringComparison.OrdinalIgnoreCase);
              // e > 0 requires text before ".exe"; without a match the trimmed value is used
              // whole.
              if (e > 0) exe = exe.Substring (0, e + 4);
            }
            if (dirs.Any (d => Paths.Under (exe, d)) && !g.Blocked (exe)) {
              k.DeleteValue (name, false);
              r.Removed++;
            } else r.Skipped.Add ("Run value " + name + " (starts another program)");
          }
        }
      } catch (Exception ex) {
        Log.Write ("startup entries: " + ex.Message);
      }
    }

    /// <summary>
    /// Deletes uninstall keys under HKCU after checking DisplayName and InstallLocation, then the
    /// manifest's HKLM keys and the older installer key.
    /// </summary>
    void RemoveRegistry (List<string> dirs) {
      // every uninstall key that could belong to this app account
      var keys = new List<string> { c.RegKey };
      if (man != null) {
        foreach (var reg in man.registryKeys) {
          // Manifest entries may carry an "HKCU\" prefix, which is removed; only the two listed
          // key families are accepted.
          string sub = reg.StartsWith ("HKCU\\") ? reg.Substring (5) : reg;
          if (sub.StartsWith ("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BrisaZo",
              StringComparison.OrdinalIgnoreCase) ||
              sub.StartsWith ("Software\\RENBEBEX-Setup-Test\\BrisaZo",
              StringComparison.OrdinalIgnoreCase)) {
            if (!keys.Contains (sub)) keys.Add (sub);
          }
        }
      }
      foreach (var k in keys) {
        try {
          // The key is opened read-only for the checks and closed before deletion; missing values
          // do not block deletion.
          using (var h = Registry.CurrentUser.OpenSubKey (k)) {
            if (h == null) continue;
            var name = h.GetValue ("DisplayName") as string;
            var il = h.GetValue ("InstallLocation") as string;
            if (name != null && name != "BrisaZo") {
              r.Skipped.Add ("HKCU\\" + k + " (another product)");
              continue;
            }
            if (il != null && !dirs.Any (d => Paths.Under (il, d))) {
              r.Skipped.Add ("HKCU\\" + k + " (another location)");
              continue;
            }
          }
          // With false, a key that vanished in between raises no error.
          Registry.CurrentUser.DeleteSubKeyTree (k, false);
          r.Removed++;
        } catch (Exception ex) {
          Log.Write ("registry " + k + ": " + ex.Message);
          r.Failed.Add ("HKCU\\" + k);
        }
      }
      // this app's own machine-wide keys
      if (man != null) {
        foreach (var reg in man.registryKeys) {
          // HklmOwn filters before RemoveHklm, which repeats the check itself for items arriving
          // through RunItems.
          if (reg.StartsWith ("HKLM\\", StringComparison.OrdinalIgnoreCase) &&
              HklmOwn (reg.Substring (5))) RemoveHklm (reg.Substring (5));
        }
      }
      RemoveOldInstallerKey ();
    }

    // Drops the subkey an older installer created, and the parent folder only
    // when nothing else is left in it.
    void RemoveOldInstallerKey () {
      if (c.Sandbox) return;
      try {
        // Nothing is done when the parent key is absent.
        using (var p = Registry.CurrentUser.OpenSubKey ("Software\\brisazo")) {
          if (p == null) return;
        }
        Registry.CurrentUser.DeleteSubKeyTree
            ("Software\\brisazo\\BrisaZo", false);
        bool empty;
        using (var p = Registry.CurrentUser.OpenSubKey ("Software\\brisazo")) {
          // The parent goes only when it has no subkeys and no values left.
          empty = p != null && p.SubKeyCount == 0 && p.ValueCount == 0;
        }
        if (empty) Registry.CurrentUser.DeleteSubKey ("Software\\brisazo", false);
      } catch (Exception ex) {
        Log.Write ("old installer key: " + ex.Message);
      }
    }

    // Machine-wide keys this app's own installer could create, and nothing else.
    static bool HklmOwn (string key) {
      return key.StartsWith ("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BrisaZo",
          StringComparison.OrdinalIgnoreCase) ||
          key.StartsWith ("Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BrisaZo",
          StringComparison.OrdinalIgnoreCase);
    }

    bool HklmExists (string key) {
      try {
        // The 64-bit view is opened explicitly; the WOW6432Node path in HklmOwn reaches the 32-bit
        // entries through it.
        using (var b = RegistryKey.OpenBaseKey (RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var k = b.OpenSubKey (key)) return k != null;
      } catch { return false; }
    }

    /// <summary>
    /// Refused keys are recorded with the "HKLM\" prefix, so Elevate can pass them on and RunItems
    /// routes them back here.
    /// </summary>
    void RemoveHklm (string key) {
      if (!HklmOwn (key)) { r.Skipped.Add ("HKLM\\" + key + " (not owned by this app)"); return; }
      try {
        using (var b = RegistryKey.OpenBaseKey (RegistryHive.LocalMachine, RegistryView.Registry64)) {
          using (var k = b.OpenSubKey (key)) {
            // A missing key is neither counted nor reported.
            if (k == null) return;
            var name = k.GetValue ("DisplayName") as string;
            if (name != null && name != "BrisaZo") {
              r.Skipped.Add ("HKLM\\" + key + " (another product)");
              return;
            }
          }
          Probe ("HKLM\\" + key);
          b.DeleteSubKeyTree (key, false);
          r.Removed++;
        }
      } catch (Exception ex) {
        Log.Write ("registry HKLM\\" + key + ": " + ex.Message);
        if (WantsAdmin ("HKLM\\" + key, ex)) {
          if (!needElev.Contains ("HKLM\\" + key)) needElev.Add ("HKLM\\" + key);
        } else r.Failed.Add ("HKLM\\" + key);
      }
    }

    bool Exists (string p) { return File.Exists (p) || Directory.Exists (p); }

    void RemoveFile (string f) {
      try {
        Probe (f);
        // Attributes are reset to Normal first so a read-only file does not make Delete fail.
        File.SetAttributes (f, FileAttributes.Normal);
        File.Delete (f);
        r.Removed++;
      } catch (Exception ex) {
        Log.Write ("locked " + f + " " + ex.Message);
        Fail (f, ex);
      }
    }

    // A whole folder: contents first, then the folder itself.
    void RemoveTree (string path) {
      if (!Exists (path)) return;
      string why;
      // The guard is consulted for the top path only; Inner does not check each child again.
      if (!g.Check (path, out why)) { r.Skipped.Add (path + " (" + why + ")"); Log.Write ("refused " + path + ": " + why); return; }
      if (File.Exists (path)) { RemoveFile (path); return; }
      Inner (path);
    }

    /// <summary>
    /// Returns true only when the folder and everything below it are gone.
    /// </summary>
    bool Inner (string dir) {
      bool all = true;
      try {
        Probe (dir);
        var attr = File.GetAttributes (dir);
        // a junction or link is removed on its own, never followed
        if ((attr & FileAttributes.ReparsePoint) != 0) {
          // A non-recursive delete removes the link itself and leaves its target alone.
          Directory.Delete (dir, false);
          r.Removed++;
          return true;
        }
        foreach (var entry in Directory.GetFileSystemEntries (dir)) {
          var a = File.GetAttributes (entry);
          if ((a & FileAttributes.Directory) != 0) {
            // A failed subfolder marks this folder incomplete, so the folder itself is kept.
            if (!Inner (entry)) all = false;
            continue;
          }
          try {
            Probe (entry);
            File.SetAttributes (entry, FileAttributes.Normal);
            File.Delete (entry);
            r.Removed++;
          } catch (Exception ex) {
            Log.Write ("locked " + entry + " " + ex.Message);
            Fail (entry, ex);
            all = false;
          }
        }
        if (all) {
          try {
            File.SetAttributes (dir, FileAttributes.Normal);
            Directory.Delete (dir, false);
            r.Removed++;
          } catch (Exception ex) {
            Log.Write ("locked folder " + dir + " " + ex.Message);
            Fail (dir, ex);
            all = false;
          }
        } else if (!Elev (dir)) locked.Add (dir);
      } catch (Exception ex) {
        Log.Write ("could not remove " + dir + " " + ex.Message);
        Fail (dir, ex);
        all = false;
      }
      return all;
    }

    void RetryLocked () {
      if (locked.Count == 0) return;
      // Pauses 800 ms to let open handles close before retrying.
      System.Threading.Thread.Sleep (800);
      // Deepest paths first, leaving out those the elevated copy will handle.
      var again = locked.Where (Exists).Where (x => !Elev (x))
          .OrderByDescending (x => x.Length).ToList ();
      // Cleared before retrying, so Fail refills locked only with what fails again, ready for
      // Schedule.
      locked.Clear ();
      foreach (var p in again) {
        if (File.Exists (p)) RemoveFile (p);
        else if (Directory.Exists (p)) {
          try {
            Probe (p);
            // Non-recursive, so the folder is removed only if its contents are already gone.
            Directory.Delete (p, false);
            r.Removed++;
          } catch (Exception ex) {
            Log.Write ("still locked " + p + " " + ex.Message);
            Fail (p, ex);
          }
        }
      }
    }

    // Whatever could not be removed now goes at the next restart. Test runs never
    // write the RunOnce key.
    void Schedule () {
      var p = locked.Where (Exists).Where (x => !Elev (x)).Distinct (StringComparer.OrdinalIgnoreCase).ToList ();
      if (p.Count == 0) return;
      // A test may set this so the leftover is classified without registering
      // real restart work; the result still reports it as waiting for a restart.
      string noReboot = Environment.GetEnvironmentVariable ("RENBEBEX_TEST_NO_REBOOT_DELETE");
      // Files come first, then folders longest first, so contents are handled before the folders
      // holding them.
      var ordered = p.Where (File.Exists).Concat (p.Where (Directory.Exists)
          .OrderByDescending (x => x.Length)).ToList ();
      int n = 0;
      foreach (var f in ordered) {
        string why;
        if (!g.Check (f, out why)) continue;
        if (c.Sandbox && !string.IsNullOrEmpty (noReboot)) { r.Pending.Add (f); continue; }
        // Kit.RebootDelete is tried first; the RunOnce key is the fallback.
        if (Kit.RebootDelete (f)) { r.Pending.Add (f); continue; }
        try {
          if (c.Sandbox) { r.Failed.Add (f); continue; }
          using (var k = Registry.CurrentUser.CreateSubKey
              ("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce")) {
            // Value names are numbered from 0 within this call; files get del and folders get
            // rmdir /s.
            k.SetValue ("RENBEBEX-Cleanup-" + (n++), "cmd.exe /d /c " +
                (File.Exists (f) ? "del /f /q \"" : "rmdir /s /q \"") + f + "\"");
          }
          r.Pending.Add (f);
        } catch { r.Failed.Add (f); }
      }
    }

    void DeleteAfterExit () {
      var all = after.Where (Directory.Exists).Distinct (StringComparer.OrdinalIgnoreCase)
          .Where (d => !g.Blocked (d)).ToList ();
      if (all.Count == 0) return;
      // On exit, cmd pings the local host four times as a delay of a few seconds, letting this
      // process end before its folders are removed.
      AppDomain.CurrentDomain.ProcessExit += (s, e) => {
        try {
          string cmd = "ping 127.0.0.1 -n 4 >nul & " + string.Join (" & ",
              all.Select (d => "rmdir /s /q \"" + d + "\"").ToArray ());
          // /s with outer quotes keeps the inner quoted paths intact.
          Process.Start (new ProcessStartInfo ("cmd.exe", "/d /s /c \"" + cmd + "\"") {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
          });
        } catch { }
      };
    }
  }
}
