/*
 * End-to-end tests that run the built executable inside a Box sandbox and check the files,
 * registry key and result file it leaves behind. They cover a refused command line, a silent
 * install followed by a silent uninstall, an uninstall started from inside the install folder, and
 * an uninstall that passes a denied item to an elevated copy.
 */
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace AlriLio.Tests {
  // The jobs, through the built program.
  public class ProgramTests {
    [Fact]
    public void A_refused_command_line_exits_64_with_its_reason_and_changes_nothing () {
      using (var b = new Box ()) {
        string err;
        // --install-dir with no value is what the guard refuses. Exit code 64 and an untouched
        // root show that nothing ran past the guard.
        Assert.Equal (64, b.Run (new[] { "--install-dir", "--test-root=" + b.Root, "--silent" }, out err));
        Assert.Contains ("--install-dir was given without a folder", err);
        Assert.Empty (Directory.GetFileSystemEntries (b.Root));
      }
    }

    [Fact]
    public void A_silent_install_leaves_what_the_uninstall_removes () {
      using (var b = new Box ())
      using (var s = new Stub ()) {
        b.Write ("src/BrisaZo.exe");
        b.Write ("src/data/a.txt");
        string err;
        // There are two source files, one in a subfolder, so the copy must create data under the
        // install folder.
        Assert.Equal (0, b.Run (b.Sandbox ("--silent", "--source-dir=" + b["src"]), out err));
        Assert.Equal ("finished", b.Result<InstallResult> ().State);
        Assert.True (File.Exists (b.Install + "/data/a.txt"));
        var man = new JavaScriptSerializer ().Deserialize<Manifest> (File.ReadAllText (b["Roaming/BrisaZo/manifest.json"]));
        Assert.Equal (b.Install, man.installDir);
        using (var k = Registry.CurrentUser.OpenSubKey ("Software\\RENBEBEX-Setup-Test\\BrisaZo"))
          Assert.Equal (b.Install, k.GetValue ("InstallLocation"));

        // ReleaseSeat reports refused when the server answers with an error, so every uninstall
        // against the stub expects refused.
        Assert.Equal (0, b.Run (b.Sandbox ("--silent", "--uninstall", "--test-server=" + s.Url), out err));
        var r = b.Result<UninstallResult> ();
        Assert.Equal ("refused", r.Seat);
        Assert.Empty (r.Failed);
        Assert.False (Directory.Exists (b.Install));
        Assert.False (Directory.Exists (b["Roaming/BrisaZo"]));
        Assert.Null (Registry.CurrentUser.OpenSubKey ("Software\\RENBEBEX-Setup-Test\\BrisaZo"));
      }
    }

    [Fact]
    public void An_uninstall_from_the_install_folder_runs_from_a_copy_and_keeps_what_is_not_the_apps () {
      using (var b = new Box ())
      using (var s = new Stub ()) {
        Directory.CreateDirectory (b.Install);
        // The program's own binaries are copied into the install folder and run from there, which
        // sends the uninstall to a copy in Temp.
        foreach (var f in Directory.GetFiles (Box.Bin, "*.dll").Concat (new[] { "AlriLio.exe", "AlriLio.exe.config" }.Select (n => Path.Combine (Box.Bin, n))))
          File.Copy (f, Path.Combine (b.Install, Path.GetFileName (f)));
        b.Write ("Local/Programs/BrisaZo/BrisaZo.exe");
        // The manifest lists this cache folder and its name carries the app's prefix, so Guard
        // counts it as owned and it must be removed.
        b.Write ("Local/BrisaZo-cache/c");
        b.Write ("Profile/Desktop/BrisaZo.lnk");
        // This folder lies beside the Box root, outside the test folders. Guard refuses it, so it
        // must survive and appear in the skipped list with its reason.
        var outside = b.Root + "-outside/BrisaZo-old";
        Directory.CreateDirectory (outside);
        b.Manifest (b["Local/BrisaZo-cache"], outside);
        using (var k = Registry.CurrentUser.CreateSubKey ("Software\\RENBEBEX-Setup-Test\\BrisaZo")) {
          k.SetValue ("DisplayName", "BrisaZo");
          k.SetValue ("InstallLocation", b.Install);
        }
        try {
          string err;
          Assert.Equal (0, b.Run (b.Install + "/AlriLio.exe", b.Sandbox ("--uninstall", "--silent", "--test-server=" + s.Url), out err));
          var r = b.Result<UninstallResult> ();
          // Exactly one relocation copy must exist under the sandbox Temp.
          Assert.Single (Directory.GetDirectories (b["Temp"], "RENBEBEX-Uninstall-*"));
          Assert.Equal ("refused", r.Seat);
          Assert.Contains (outside + " (outside the test folders)", r.Skipped);
          Assert.True (Directory.Exists (outside));
          Assert.Empty (r.Failed.Concat (r.NeedsAdmin));
          foreach (var gone in new[] { b.Install, b["Local/BrisaZo-cache"], b["Profile/Desktop/BrisaZo.lnk"], b["Roaming/BrisaZo"] })
            Assert.False (Directory.Exists (gone) || File.Exists (gone), gone);
        } finally {
          // This folder is not under the Box root, so Dispose would not remove it.
          Directory.Delete (b.Root + "-outside", true);
        }
      }
    }

    [Fact]
    public void What_needs_rights_goes_to_the_elevated_copy_and_its_result_is_merged () {
      using (var b = new Box ()) {
        b.Write ("Local/Programs/BrisaZo/BrisaZo.exe");
        b.Write ("Local/BrisaZo-cache/c");
        b.Manifest (b["Local/BrisaZo-cache"]);
        string err;
        // The test switches mark the cache folder as needing rights. The result must show one
        // elevation and nothing left needing admin, and the folder must be gone.
        Assert.Equal (0, b.Run (b.Sandbox ("--uninstall", "--silent", "--test-elevate", "--test-deny=BrisaZo-cache"), out err));
        var r = b.Result<UninstallResult> ();
        Assert.Equal (1, r.Elevations);
        Assert.Empty (r.NeedsAdmin);
        Assert.False (Directory.Exists (b["Local/BrisaZo-cache"]));
      }
    }
  }
}
