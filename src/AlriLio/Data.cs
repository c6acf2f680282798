using System.Collections.Generic;

namespace AlriLio {
  // The install manifest, StateDir/manifest.json: what the install left behind.
  class Manifest {
    public string installDir;
    public List<string> folders = new List<string> ();
    public List<string> files = new List<string> ();
    public List<string> registryKeys = new List<string> ();
  }

  // What an uninstall did; the elevated copy hands it back as result.json.
  class UninstallResult {
    public string Seat;
    public int Removed, Elevations;
    public List<string> Pending = new List<string> ();
    public List<string> Skipped = new List<string> ();
    public List<string> Failed = new List<string> ();
    public List<string> NeedsAdmin = new List<string> ();
  }

  // What an install did: "finished", "cancelled" or "failed" with its message.
  class InstallResult {
    public string State, Message, InstallDir;
  }
}
