/*
 * Test support that gives each test its own throwaway folder under Z:, runs the built program
 * under mono with sandbox switches, and reads its JSON result; Dispose deletes the tree and the
 * test registry key. Tests share that key and the working directory, so parallel runs are turned
 * off. Stub starts the licence server script from stubs/ with python3 and reads the port it
 * prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace AlriLio.Tests {
  // A sandbox tree in the test folder's Z: folder, which Mono takes as a drive.
  class Box : IDisposable {
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Eight hex characters of a new GUID keep each Box's folder apart from the others.
    /// </summary>
    public readonly string Root = "Z:/" + Guid.NewGuid ().ToString ("N").Substring (0, 8);

    /// <summary>
    /// The Z: folder lies in the test binaries' folder, so the working directory is set there once
    /// for every Box.
    /// </summary>
    static Box () { Directory.SetCurrentDirectory (Bin); }

    public string this[string rel] { get { return Root + "/" + rel; } }
    public string Install { get { return this["Local/Programs/BrisaZo"]; } }

    public Box () { Directory.CreateDirectory (Root); }

    public string[] Sandbox (params string[] more) {
      return new[] { "--install-dir=" + Install, "--test-root=" + Root, "--result-file=" + this["r.json"] }.Concat (more).ToArray ();
    }

    public void Write (string rel, string text = "x") {
      Directory.CreateDirectory (Path.GetDirectoryName (this[rel]));
      File.WriteAllText (this[rel], text);
    }

    public void Manifest (params string[] folders) {
      Write ("Roaming/BrisaZo/manifest.json", new JavaScriptSerializer ().Serialize (new Manifest { installDir = Install, folders = folders.ToList () }));
    }

    // The built program, started as its users start it.
    public int Run (string exe, string[] args, out string err) {
      // Every argument is wrapped in quotes, so paths with spaces stay one argument.
      var psi = new ProcessStartInfo ("mono", "\"" + exe + "\" " + string.Join (" ", args.Select (a => "\"" + a + "\"")))
          { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = Bin };
      using (var p = Process.Start (psi)) {
        // Standard error is read to the end before waiting, so a full pipe cannot stall the
        // program.
        err = p.StandardError.ReadToEnd ();
        // The wait is two minutes at most.
        Assert.True (p.WaitForExit (120000), "the program did not end");
        return p.ExitCode;
      }
    }

    public int Run (string[] args, out string err) { return Run (Path.Combine (Bin, "AlriLio.exe"), args, out err); }

    // The result file, once it is whole.
    public T Result<T> () {
      for (int i = 0; ; i++) {
        // Retries every 100 ms while the file is missing or only half written; after 600 retries,
        // about a minute, the exception reaches the test.
        try { return new JavaScriptSerializer ().Deserialize<T> (File.ReadAllText (this["r.json"])); }
        catch (Exception) when (i < 600) { Thread.Sleep (100); }
      }
    }

    public void Dispose () {
      try { Directory.Delete (Root, true); } catch { }
      // The false argument lets a missing key pass without an error.
      Registry.CurrentUser.DeleteSubKeyTree ("Software\\RENBEBEX-Setup-Test", false);
    }
  }

  // The licence-server stand-in of stubs/, on a free port of 127.0.0.1.
  class Stub : IDisposable {
    readonly Process p;
    public readonly string Url;

    public Stub () {
      // Walks up from the binaries folder until a folder holds stubs/licence-server.py.
      var dir = Box.Bin;
      while (!File.Exists (Path.Combine (dir, "stubs/licence-server.py"))) dir = Path.GetDirectoryName (dir.TrimEnd ('/'));
      p = Process.Start (new ProcessStartInfo ("python3", "\"" + Path.Combine (dir, "stubs/licence-server.py") + "\" 0")
          { UseShellExecute = false, RedirectStandardOutput = true });
      // The argument 0 asks the script for a free port. Its first output line ends in :port, and
      // only the text after the last colon is used.
      Url = "http://127.0.0.1:" + p.StandardOutput.ReadLine ().Split (':').Last ();
    }

    public void Dispose () { p.Kill (); p.Dispose (); }
  }
}
