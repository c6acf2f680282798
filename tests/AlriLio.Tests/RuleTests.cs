/*
 * Exercises the setup program's safety rules with xUnit: command-line checks, the uninstall path
 * guard, a full uninstall against a sandbox folder tree and the current user's registry, removal
 * of single items by the elevated copy, and rollback of a cancelled install. Tests that touch disk
 * use a disposable Box, whose indexer turns relative names into paths inside it. The uninstall
 * test writes real HKCU keys and Run values, then deletes the Run value it expects to be left
 * behind. It also points the default web proxy at a local port for the length of the run and
 * restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using BrisaZo.Desktop.Setup;
using Microsoft.Win32;
using Xunit;

namespace AlriLio.Tests {
  // The rules the jobs rest on.
  public class RuleTests {
    /// <summary>
    /// Each row gives the command line, whether the program took sandbox mode, the folder it
    /// resolved, and a fragment of the expected refusal, or null when Guard must return null. For
    /// example, the second row repeats one folder that differs only in case and a trailing slash,
    /// so it counts as one folder and passes.
    /// </summary>
    [Theory]
    [InlineData ("", false, null, null)]
    [InlineData ("--install-dir=Z:/a --install-dir=z:/a/", true, "Z:/a", null)]
    [InlineData ("--sandbox", true, null, "was given without --install-dir")]
    [InlineData ("--install-dir --silent", true, null, "--install-dir was given without a folder")]
    [InlineData ("--install-dir=Z:/a --install-dir Z:/b", true, "Z:/a", "more than once with different folders")]
    [InlineData ("--install-dir=Z:/a", false, "Z:/a", "the program did not take it")]
    [InlineData ("--install-dir=a/b", true, "a/b", "must be a full folder path")]
    [InlineData ("--install-dir=Z:/", true, "Z:/", "may not be a drive or share root")]
    [InlineData ("--install-dir=Z:/real/BrisaZo/x", true, "Z:/real/BrisaZo/x", "reaches the real BrisaZo place")]
    [InlineData ("--install-dir=Z:/a", true, "Z:/b", "differ")]
    [InlineData ("--install-dir=Z:/a --test-root", true, "Z:/a", "--test-root was given without a folder")]
    [InlineData ("--install-dir=Z:/a --test-root=Z:/", true, "Z:/a", "The test root may not be a drive")]
    [InlineData ("--install-dir=Z:/a --result-file", true, "Z:/a", "--result-file was given without a value")]
    public void The_command_line_contract (string line, bool sandbox, string resolved, string refusal) {
      // With RemoveEmptyEntries, the empty first row becomes an empty array, which must pass.
      var args = line.Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // The real places are rooted at Z:/real, so a target under it, such as Z:/real/BrisaZo/x, is
      // refused.
      var why = SetupArgs.Guard (args, sandbox, resolved, SetupArgs.RealPlaces ("Z:/real", null, null));
      if (refusal == null) Assert.Null (why); else Assert.Contains (refusal, why);
    }

    [Fact]
    public void The_uninstall_guard_keeps_to_the_apps_places () {
      // The test root Z:/g bounds everything the guard may touch.
      var c = new Cfg (new[] { "--install-dir=Z:/g/Local/Programs/BrisaZo", "--test-root=Z:/g" });
      var g = new Guard (c, new Manifest { folders = { "Z:/g/Local/BrisaZo-cache", "Z:/g/Local/Other" } });
      string why;
      // Refused: a relative path, a drive root, the test root itself, shared parents such as
      // Local, the Desktop and Start Menu folders, and a path outside the test root.
      foreach (var p in new[] { "g/Local/BrisaZo", "Z:/", "Z:/g", "Z:/g/Local", "Z:/g/Profile/Desktop",
          "Z:/g/Roaming/Microsoft/Windows/Start Menu/Programs", "Z:/h/BrisaZo" })
        Assert.False (g.Check (p, out why), p);
      // Check accepts a folder listed in the manifest even when its name is not the app's.
      Assert.True (g.Check ("Z:/g/Local/Other", out why));
      // Adopt is stricter than Check. It takes items inside an app-named listed folder and an
      // app-named shortcut, but refuses Local/Other although the manifest lists it.
      Assert.True (g.Adopt ("Z:/g/Local/BrisaZo-cache/x"));
      Assert.True (g.Adopt ("Z:/g/Profile/Desktop/BrisaZo.lnk"));
      Assert.False (g.Adopt ("Z:/g/Local/Other"));
    }

    [Fact]
    public void An_uninstall_takes_the_apps_own_and_keeps_what_belongs_to_others () {
      using (var b = new Box ()) {
        // The --orig-* switches move the user's known folders into the box.
        var c = new Cfg (new[] { "--orig-local=" + b["Local"], "--orig-roaming=" + b["Roaming"], "--orig-temp=" + b["Temp"], "--orig-profile=" + b["Profile"] });
        // The install folder, an old setup copy, a look-alike beta folder beside it, and manifest
        // folders with and without the app's name.
        foreach (var f in new[] { "Local/Programs/BrisaZo/BrisaZo.exe", "Local/Programs/BrisaZo.setup-old/x", "Local/Programs/BrisaZo-beta/x",
            "Local/BrisaZo-cache/x", "Local/Other/x", "Temp/BrisaZo-tmp/x" })
          b.Write (f);
        var man = new Manifest { installDir = b.Install, folders = { b["Local/BrisaZo-cache"], b["Local/Other"], b["Temp/BrisaZo-tmp"] } };
        // Each key maps to DisplayName and InstallLocation. One names another product at the
        // install folder; the other names the app but points elsewhere. Both must survive.
        var keys = new Dictionary<string, string[]> {
          { "Software\\RENBEBEX-Setup-Test\\BrisaZo-other", new[] { "Other", b.Install } },
          { "Software\\RENBEBEX-Setup-Test\\BrisaZo-moved", new[] { "BrisaZo", b["Local/Other"] } } };
        foreach (var k in keys) {
          man.registryKeys.Add ("HKCU\\" + k.Key);
          using (var h = Registry.CurrentUser.CreateSubKey (k.Key)) {
            h.SetValue ("DisplayName", k.Value[0]);
            h.SetValue ("InstallLocation", k.Value[1]);
          }
        }
        // The manifest is written under Roaming, where the uninstaller reads it.
        b.Write ("Roaming/BrisaZo/manifest.json", new JavaScriptSerializer ().Serialize (man));
        const string run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        using (var h = Registry.CurrentUser.CreateSubKey (run)) {
          // The app-named value starts an exe outside the install and must stay. The other starts
          // the installed exe and must go.
          h.SetValue ("BrisaZo", "\"" + b["Other/BrisaZo.exe"] + "\" --tray");
          h.SetValue ("com.brisazo.desktop", b.Install + "/BrisaZo.exe --tray");
        }
        // The licence server is reached through a proxy of this machine where nothing listens.
        var proxy = WebRequest.DefaultWebProxy;
        WebRequest.DefaultWebProxy = new WebProxy ("http://127.0.0.1:9");
        UninstallResult r;
        try {
          r = new Uninstaller (c, null).Run ();
        } finally {
          // Restored in finally, so a throwing Run does not leave the proxy set for later tests.
          WebRequest.DefaultWebProxy = proxy;
        }
        using (var h = Registry.CurrentUser.OpenSubKey (run, true)) {
          Assert.Null (h.GetValue ("com.brisazo.desktop"));
          Assert.NotNull (h.GetValue ("BrisaZo"));
          h.DeleteValue ("BrisaZo");
        }
        // With the proxy refusing connections, Seat reports "unreachable" while the rest of the
        // uninstall still completes.
        Assert.Equal ("unreachable", r.Seat);
        // Being listed in the manifest is not enough. Local/BrisaZo-cache goes, but Local/Other
        // and Temp/BrisaZo-tmp stay, and BrisaZo-beta stays although it sits beside the install.
        foreach (var gone in new[] { "Local/Programs/BrisaZo", "Local/Programs/BrisaZo.setup-old", "Local/BrisaZo-cache", "Roaming/BrisaZo" })
          Assert.False (Directory.Exists (b[gone]), gone);
        foreach (var kept in new[] { "Local/Programs/BrisaZo-beta", "Local/Other", "Temp/BrisaZo-tmp" })
          Assert.True (Directory.Exists (b[kept]), kept);
        foreach (var k in keys.Keys) Assert.NotNull (Registry.CurrentUser.OpenSubKey (k));
        Assert.Contains ("HKCU\\Software\\RENBEBEX-Setup-Test\\BrisaZo-other (another product)", r.Skipped);
        Assert.Contains ("HKCU\\Software\\RENBEBEX-Setup-Test\\BrisaZo-moved (another location)", r.Skipped);
        // Each skipped item is reported with its reason in parentheses.
        Assert.Contains ("Run value BrisaZo (starts another program)", r.Skipped);
      }
    }

    [Fact]
    public void The_elevated_copy_removes_only_the_apps_own_items () {
      using (var b = new Box ()) {
        b.Write ("Local/BrisaZo/cache/x");
        b.Write ("Local/Other/x");
        // RunItems gets explicit paths; only the app-named one may be deleted.
        var r = new Uninstaller (new Cfg (b.Sandbox ("--elevated")), null).RunItems (new List<string> { b["Local/BrisaZo"], b["Local/Other"] });
        Assert.False (Directory.Exists (b["Local/BrisaZo"]));
        Assert.True (File.Exists (b["Local/Other/x"]));
        Assert.Contains (b["Local/Other"] + " (not owned by this app)", r.Skipped);
      }
    }

    [Fact]
    public void A_cancelled_install_removes_what_it_copied () {
      using (var b = new Box ()) {
        foreach (var f in new[] { "src/BrisaZo.exe", "src/data/a", "src/data/b" }) b.Write (f);
        Installer i = null;
        int files = 0;
        // i is declared before the lambda so the callback can cancel the installer it is handed
        // to, here on the second "Copying Files" report.
        i = new Installer (new Cfg (b.Sandbox ("--source-dir=" + b["src"])), (pc, label, item) => {
          if (label == "Copying Files" && ++files == 2) i.Cancel ();
        });
        Assert.Equal ("cancelled", i.Run ().State);
        // Rollback removes the partly copied install folder, and no manifest is left behind.
        Assert.False (Directory.Exists (b.Install));
        Assert.False (File.Exists (b["Roaming/BrisaZo/manifest.json"]));
      }
    }
  }
}
