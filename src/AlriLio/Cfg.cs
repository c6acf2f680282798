/*
 * Reads every switch of one setup run from its command line into read-only fields, all in the
 * constructor. Sandbox switches redirect the user folders, registry key, install folder and
 * server, so a test run stays inside its test root. Field order matters: TestRoot must be set
 * before Root runs, and LocalRoot and RegKey must be set before InstallDir is worked out.
 */
using System;
using System.IO;
using BrisaZo.Desktop.Setup;

namespace AlriLio {
  // The settings of one run, read from its command line.
  class Cfg {
    public readonly bool Sandbox, Elevated, Silent, Uninstall, Relocated, TestElevate;
    public readonly string TestDeny, TestRoot, LocalRoot, RoamingRoot, TempRoot, Profile, StateDir, RegKey;
    public readonly string SourceDir, Server, ResultFile, Theme, Screen, ElevItems, ElevResult;
    // The wizard's Change… button may point it elsewhere.
    public string InstallDir;

    public Cfg (string[] args) {
      Sandbox = SetupArgs.AnySandboxFlag (args);
      Elevated = SetupArgs.Present (args, "--elevated");
      Silent = SetupArgs.Present (args, "--silent");
      Uninstall = SetupArgs.Present (args, "--uninstall");
      Relocated = SetupArgs.Present (args, "--relocated");
      TestElevate = SetupArgs.Present (args, "--test-elevate");
      TestDeny = SetupArgs.Value (args, "--test-deny");
      // TestRoot is read only in the sandbox, so outside it --test-root is ignored and Root falls
      // back to the user's real folders.
      TestRoot = Sandbox ? SetupArgs.Value (args, "--test-root") : null;
      LocalRoot = Root (args, "local", "Local", Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData));
      RoamingRoot = Root (args, "roaming", "Roaming", Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData));
      // GetTempPath ends with a separator; trimming it gives TempRoot the same form as the other
      // roots for later Combine calls and path comparisons.
      TempRoot = Root (args, "temp", "Temp", Path.GetTempPath ().TrimEnd ('\\', '/'));
      Profile = Root (args, "profile", "Profile", Environment.GetFolderPath (Environment.SpecialFolder.UserProfile));
      StateDir = Path.Combine (RoamingRoot, "BrisaZo");
      RegKey = Sandbox ? "Software\\RENBEBEX-Setup-Test\\BrisaZo"
          : "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BrisaZo";
      // In the sandbox only the --install-dir value is used, and it can be null. Otherwise a
      // location recorded by an earlier install wins over the default under LocalRoot/Programs,
      // which is why RegKey is set first.
      InstallDir = Sandbox ? SetupArgs.Value (args, SetupArgs.InstallDirFlag)
          : Kit.RegInstallLocation (this) ?? Path.Combine (Path.Combine (LocalRoot, "Programs"), "BrisaZo");
      // Without --source-dir, the files to install are taken from the folder the running
      // executable lives in.
      SourceDir = SetupArgs.Value (args, "--source-dir") ??
          Path.GetDirectoryName (System.Windows.Forms.Application.ExecutablePath);
      Server = Sandbox ? SetupArgs.Value (args, "--test-server") : Kit.LicenceServer;
      ResultFile = SetupArgs.Value (args, "--result-file");
      Theme = SetupArgs.Value (args, "--setup-theme");
      Screen = SetupArgs.Value (args, "--setup-screen");
      ElevItems = SetupArgs.Value (args, "--elev-items");
      ElevResult = SetupArgs.Value (args, "--elev-result");
    }

    // --orig-NAME when given, else the test root's folder in the sandbox, else the user's own.
    string Root (string[] args, string name, string sub, string own) {
      var orig = SetupArgs.Value (args, "--orig-" + name);
      if (orig != null) return orig;
      // Example: with --test-root=Z:/ab and no --orig-local, LocalRoot becomes Z:/ab combined with
      // Local.
      return TestRoot != null ? Path.Combine (TestRoot, sub) : own;
    }
  }
}
