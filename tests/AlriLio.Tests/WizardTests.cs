/*
 * Drives the wizard's message handler the way the page does: JSON requests go to Answer, and
 * pushed messages are collected through Send. Every reply is checked for type "r" and the echoed
 * id before its value is used.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace AlriLio.Tests {
  // The wizard's message handler, driven with the JSON the page sends.
  public class WizardTests {
    /// <summary>
    /// The request is built by concatenation, so args must already be JSON array text.
    /// </summary>
    static object Ask (Wizard w, int id, string name, string args = "[]") {
      var reply = new JavaScriptSerializer ().Deserialize<Dictionary<string, object>> (
          w.Answer ("{\"id\":" + id + ",\"name\":\"" + name + "\",\"args\":" + args + "}"));
      Assert.Equal ("r", reply["t"]);
      Assert.Equal (id, reply["id"]);
      return reply["v"];
    }

    [Fact]
    public void The_page_installs_and_uninstalls_through_its_messages () {
      using (var b = new Box ()) {
        b.Write ("src/BrisaZo.exe");
        var sent = new List<string> ();
        var w = new Wizard (new Cfg (b.Sandbox ("--source-dir=" + b["src"])));
        // While install runs, progress messages arrive through Send; they are recorded to show
        // that at least one was pushed.
        w.Send = sent.Add;
        var info = (Dictionary<string, object>) Ask (w, 1, "info");
        Assert.Equal ("install", info["mode"]);
        Assert.Equal (b.Install, info["installDir"]);

        Assert.Equal ("finished", ((Dictionary<string, object>) Ask (w, 2, "install"))["State"]);
        Assert.Contains (sent, m => m.StartsWith ("{\"t\":\"progress\",\"v\":{\"pc\":"));
        Assert.True (File.Exists (b.Install + "/BrisaZo.exe"));
        // The check request for "installed" answers true once the files are in place.
        Assert.Equal (true, Ask (w, 3, "check", "[\"installed\"]"));

        // The uninstall reply carries a Failed list that must be empty, and the install folder
        // must be gone.
        Assert.Empty ((System.Collections.IEnumerable) ((Dictionary<string, object>) Ask (w, 4, "uninstall"))["Failed"]);
        Assert.False (Directory.Exists (b.Install));
      }
    }

    [Fact]
    public void An_install_from_a_missing_source_answers_the_failure () {
      using (var b = new Box ()) {
        // The source names a box folder that is never written.
        var w = new Wizard (new Cfg (b.Sandbox ("--source-dir=" + b["none"])));
        w.Send = m => { };
        var v = (Dictionary<string, object>) Ask (w, 7, "install");
        Assert.Equal ("failed", v["State"]);
        Assert.Contains ("does not exist", (string) v["Message"]);
        Assert.False (Directory.Exists (b.Install));
      }
    }
  }
}
