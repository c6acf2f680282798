/*
 * Decides which paths an uninstall may delete or hand to an elevated copy. The allow-lists start
 * from the app's known folders and shortcut files and grow with manifest entries whose last name
 * carries the app's prefix. Check then refuses anything relative, a root, a user or system folder,
 * or a path outside the sandbox.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaZo.Desktop.Setup;

namespace AlriLio {
  // What the uninstaller may touch: never a root, a system or shell folder, or, in the
  // sandbox, anything outside the test folders.
  class Guard {
    readonly Cfg c;
    readonly List<string> folders, files;

    public Guard (Cfg cfg, Manifest man) {
      c = cfg;
      folders = Kit.KnownFolders (c);
      files = Kit.KnownFiles (c);
      if (man != null) {
        // The manifest's install folder counts too, but empty entries and entries whose last name
        // lacks the app's prefix are dropped.
        folders.AddRange (man.folders.Concat (new[] { man.installDir })
            .Where (d => !string.IsNullOrEmpty (d) && Kit.OwnLeaf (c, d)));
        files.AddRange (man.files.Where (Kit.OwnFile));
      }
    }

    public bool Check (string path, out string why) {
      why = Why (path);
      return why == null;
    }

    string Why (string path) {
      if (!SetupArgs.IsFullPath (path)) return "not a full path";
      var n = SetupArgs.Norm (path);
      if (n == null || SetupArgs.IsRoot (n)) return "a drive or file-system root";
      // The arguments are in reverse order: this matches when a user root lies inside path, so the
      // root itself and every folder above it are refused.
      if (new[] { c.LocalRoot, c.RoamingRoot, c.TempRoot, c.Profile }.Any (r => Paths.Under (r, path)))
        return "a root folder of this user, or above one";
      if (Paths.Same (path, Kit.Desktop (c)) || Paths.Same (path, Kit.StartMenu (c))) return "the Desktop or Start Menu folder";
      if (Kit.SystemFolders ().Any (f => Paths.Same (path, f))) return "a system folder";
      // In the sandbox a path must lie in the install folder or the test root; with a null
      // TestRoot, only the install folder is left.
      if (c.Sandbox && !Paths.Under (path, c.InstallDir) && (c.TestRoot == null || !Paths.Under (path, c.TestRoot)))
        return "outside the test folders";
      return null;
    }

    public bool Blocked (string path) {
      string why;
      return !Check (path, out why);
    }

    // The elevated copy takes only this app's own folders and files.
    public bool Adopt (string path) {
      // Blocked wins over ownership: an owned folder that hits any rule in Why is still refused.
      return !Blocked (path) && (IsOwnedDir (path) || files.Any (f => Paths.Same (f, path)));
    }

    public bool IsOwnedDir (string path) { return folders.Any (d => Paths.Under (path, d)); }
  }
}
