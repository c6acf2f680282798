/*
 * Shared helpers of the setup: where the app's folders, shortcuts, manifest and registry entry lie
 * for a given Cfg, which folders belong to the machine, loading the manifest, releasing the seat
 * at the licence server, and deletion at reboot. Paths compares paths through SetupArgs.Norm, so
 * every check agrees on one form; Log appends timestamped lines to one file under TempRoot. Most
 * helpers swallow errors and return null, false or an empty list, which callers treat as not
 * found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using BrisaZo.Desktop.Setup;
using Microsoft.Win32;

namespace AlriLio {
  // What the setup knows about this machine and this app's places on it.
  static class Kit {
    // The licence server that takes the seats back.
    public const string LicenceServer = "https://licence.brisazo.com";

    public static bool IsAdmin () {
      try {
        // Any failure to read the current identity counts as not an administrator.
        return new WindowsPrincipal (WindowsIdentity.GetCurrent ()).IsInRole (WindowsBuiltInRole.Administrator);
      } catch { return false; }
    }

    // The machine's own folders, empty ones left out.
    public static IEnumerable<string> SystemFolders () {
      // GetFolderPath returns an empty string for folders the platform lacks; those are dropped so
      // no empty path takes part in a comparison.
      return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
          Environment.SpecialFolder.Windows, Environment.SpecialFolder.CommonApplicationData }
          .Select (Environment.GetFolderPath).Where (f => !string.IsNullOrEmpty (f));
    }

    public static bool InProtected (Cfg c, string path) {
      // A registry path under HKLM, or any path inside a system folder, counts as protected.
      return path.StartsWith ("HKLM\\", StringComparison.OrdinalIgnoreCase) ||
          SystemFolders ().Any (f => Paths.Under (path, f));
    }

    public static List<string> KnownFolders (Cfg c) {
      var all = new List<string> ();
      // Empty entries and duplicates are skipped. When InstallDir is the default under
      // LocalRoot/Programs, it equals the second entry, so the list holds three folders.
      foreach (var d in new[] { c.InstallDir, Path.Combine (Path.Combine (c.LocalRoot, "Programs"), "BrisaZo"),
          Path.Combine (c.LocalRoot, "BrisaZo"), c.StateDir }) {
        if (!string.IsNullOrEmpty (d) && !all.Any (x => Paths.Same (x, d))) all.Add (d);
      }
      return all;
    }

    public static string Desktop (Cfg c) { return Path.Combine (c.Profile, "Desktop"); }

    public static string StartMenu (Cfg c) {
      return Path.Combine (c.RoamingRoot, Path.Combine ("Microsoft", Path.Combine ("Windows", Path.Combine ("Start Menu", "Programs"))));
    }

    public static List<string> KnownFiles (Cfg c) {
      return new List<string> { Path.Combine (Desktop (c), "BrisaZo.lnk"), Path.Combine (StartMenu (c), "BrisaZo.lnk") };
    }

    public static List<string> TempFolders (Cfg c) {
      try {
        // This covers only direct subfolders of TempRoot whose names begin with the prefix; a
        // missing or unreadable TempRoot gives an empty list.
        return Directory.GetDirectories (c.TempRoot, "BrisaZo*").ToList ();
      } catch { return new List<string> (); }
    }

    // The last name of a full path, whichever separator it uses.
    static string Leaf (string path) {
      if (!SetupArgs.IsFullPath (path)) return null;
      // Trailing separators are trimmed first, so C:/x/Foo/ gives Foo.
      var t = path.TrimEnd ('\\', '/');
      return t.Substring (t.LastIndexOfAny (new[] { '\\', '/' }) + 1);
    }

    public static bool OwnLeaf (Cfg c, string folder) { return OwnFile (folder); }

    public static bool OwnFile (string file) {
      var n = Leaf (file);
      // The prefix test ignores case.
      return n != null && n.StartsWith ("BrisaZo", StringComparison.OrdinalIgnoreCase);
    }

    public static string RegInstallLocation (Cfg c) {
      try {
        using (var k = Registry.CurrentUser.OpenSubKey (c.RegKey)) {
          // A missing key and a non-string value both give null, which Cfg reads as no earlier
          // install.
          return k == null ? null : k.GetValue ("InstallLocation") as string;
        }
      } catch { return null; }
    }

    public static string ManifestPath (Cfg c) { return Path.Combine (c.StateDir, "manifest.json"); }

    public static Manifest Load (Cfg c) {
      try {
        // A missing or malformed manifest gives null through the catch. Null lists are replaced by
        // empty ones so callers can enumerate them without checks.
        var m = new JavaScriptSerializer ().Deserialize<Manifest> (File.ReadAllText (ManifestPath (c)));
        if (m == null) return null;
        m.folders = m.folders ?? new List<string> ();
        m.files = m.files ?? new List<string> ();
        m.registryKeys = m.registryKeys ?? new List<string> ();
        return m;
      } catch { return null; }
    }

    // Tells the licence server that this PC gives its seat back.
    public static string ReleaseSeat (Cfg c) {
      // The result is always one of four words: no server, released, refused or unreachable.
      if (string.IsNullOrEmpty (c.Server)) return "no server";
      try {
        var q = (HttpWebRequest) WebRequest.Create (c.Server.TrimEnd ('/') + "/seat/release");
        q.Method = "POST";
        q.ContentType = "application/json";
        // The timeout is in milliseconds, so 15 seconds.
        q.Timeout = 15000;
        var body = Encoding.UTF8.GetBytes (new JavaScriptSerializer ().Serialize (new { machine = Environment.MachineName }));
        using (var s = q.GetRequestStream ()) s.Write (body, 0, body.Length);
        // Any response that arrives without an error counts as released, and the response is
        // disposed at once.
        using (q.GetResponse ()) return "released";
      } catch (WebException ex) {
        // An error that carries a response, such as an HTTP error status, means the server
        // answered and refused; the response is closed to free the connection. An error with no
        // response means the server was never reached.
        if (ex.Response != null) { ex.Response.Close (); return "refused"; }
        Log.Write ("licence server: " + ex.Message);
        return "unreachable";
      } catch (Exception ex) {
        Log.Write ("licence server: " + ex.Message);
        return "unreachable";
      }
    }

    [DllImport ("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx (string from, string to, int flags);

    public static bool RebootDelete (string path) {
      try {
        // The catch turns a failing call into false, as does a false return from MoveFileEx.
        return MoveFileEx (path, null, 4); // MOVEFILE_DELAY_UNTIL_REBOOT
      } catch { return false; }
    }
  }

  // Paths compared the way the command-line contract compares them.
  static class Paths {
    public static bool Same (string a, string b) {
      var x = SetupArgs.Norm (a);
      // Two paths that both fail to normalise are not the same, since a null x already gives
      // false.
      return x != null && x == SetupArgs.Norm (b);
    }

    // The path is the folder or lies inside it, whole folder names only.
    public static bool Under (string path, string dir) {
      string p = SetupArgs.Norm (path), d = SetupArgs.Norm (dir);
      // Adding the separator stops C:\ab from counting as under C:\a. The comparison is ordinal,
      // so any case folding has to come from Norm.
      return p != null && d != null && (p == d || p.StartsWith (d + "\\", StringComparison.Ordinal));
    }
  }

  // The setup log, TempRoot/RENBEBEX-Setup.log.
  static class Log {
    static readonly object gate = new object ();
    public static string File;

    public static void Init (Cfg c) { File = Path.Combine (c.TempRoot, "RENBEBEX-Setup.log"); }

    public static void Write (string text) {
      // Before Init, nothing is written.
      if (File == null) return;
      // The lock serialises writes from the wizard's worker threads; write failures are ignored,
      // so logging never stops the setup.
      lock (gate) {
        try {
          Directory.CreateDirectory (Path.GetDirectoryName (File));
          System.IO.File.AppendAllText (File, DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
        } catch { }
      }
    }
  }
}
