using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrisaZo.Desktop.Setup
{
    /// <summary>
    /// How the setup program reads its own command line.
    ///
    /// Three things have to hold:
    /// • every value a flag claims is read, in order;
    /// • a flag that takes a value must take one that is there — a bare flag
    ///   refuses to install rather than continuing as if the flag had not been meant;
    /// • an install location given twice must be one folder — a disagreement
    ///   is a refusal, never a first-wins vote.
    ///
    /// This class only reads the arguments. What to do when something is wrong
    /// is decided by the caller.
    /// </summary>
    public static class SetupArgs
    {
        /// <summary>The flag that a test uses to point the install at a folder it owns.</summary>
        public const string InstallDirFlag = "--install-dir";

        /// <summary>The exit code a refused setup leaves with.</summary>
        public const int GuardExitCode = 64;

        /// <summary>A token the rules call a flag ("-name" or "/name").</summary>
        static bool IsFlagWord(string w) { return !string.IsNullOrEmpty(w) && (w[0] == '-' || w[0] == '/'); }

        static bool Is(string word, string name) { return word != null && string.Equals(word, name, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The "=" is part of the prefix, so "--install-dirx" does not match "--install-dir".
        /// </summary>
        static bool IsWithValue(string word, string name) { return word != null && word.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase); }

        /// <summary>True if the argument list carries the flag, in either of its forms.</summary>
        public static bool Present(string[] args, string name)
        {
            if (args == null) { return false; }
            // Either form counts, with letter case ignored.
            foreach (var a in args) { if (Is(a, name) || IsWithValue(a, name)) return true; }
            return false;
        }

        /// <summary>
        /// Every value a repeated flag claims, in order. Two spellings are
        /// accepted: "name=value" and "name value", with surrounding quotes
        /// removed. A bare flag — there is no next token, or the next token is
        /// itself a flag — contributes null: that is one of the things the
        /// caller refuses.
        /// </summary>
        public static List<string> Values(string[] args, string name)
        {
            var values = new List<string>();
            if (args == null) { return values; }
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (IsWithValue(a, name))
                {
                    // "name=" with nothing after it yields an empty string, which becomes null
                    // below, the same as a bare flag.
                    var v = a.Length > name.Length + 1 ? a.Substring(name.Length + 1) : string.Empty;
                    // Whitespace is trimmed on both sides of the quotes, so ' "C:\t" ' becomes
                    // C:\t.
                    v = v.Trim().Trim('"').Trim();
                    values.Add(v.Length > 0 ? v : null);
                    continue;
                }
                if (Is(a, name))
                {
                    // a bare flag claims nothing
                    var next = i + 1 < args.Length ? args[i + 1] : null;
                    // A next token starting with '-' or '/' counts as another flag. It is not
                    // taken as the value, so the flag is bare (null) and that token is read again
                    // on the next pass.
                    if (next != null && !IsFlagWord(next))
                    {
                        var v = next.Trim().Trim('"').Trim();
                        values.Add(v.Length > 0 ? v : null);
                        // Skip the consumed value so it is never read as a flag itself.
                        i++;
                    }
                    else
                    {
                        values.Add(null);
                    }
                }
            }
            return values;
        }

        /// <summary>The first value the flag claims that is not empty, or null.</summary>
        public static string Value(string[] args, string name)
        {
            // Bare copies are skipped, so "--x --x=a" gives "a".
            foreach (var v in Values(args, name)) { if (v != null) return v; }
            return null;
        }

        /// <summary>
        /// The flags that mean "run against a test folder", not against the
        /// real machine.
        /// </summary>
        public static readonly string[] SandboxFlags =
        {
            "--install-dir", "--test-server", "--test-root", "--result-file",
            "--test-deny", "--test-elevate", "--setup-theme", "--setup-screen",
            "--source-dir", "--write-manifest-test", "--sandbox"
        };

        /// <summary>Whether any sandbox flag is present.</summary>
        public static bool AnySandboxFlag(string[] args)
        {
            foreach (var f in SandboxFlags) { if (Present(args, f)) return true; }
            return false;
        }

        /// <summary>
        /// The places this program installs itself to. A test folder that
        /// contains one of these paths holds it, and running there would put
        /// files where the real thing lives.
        /// </summary>
        public static string[] RealPlaces(string local, string roaming, string profile)
        {
            var p = new List<string>();
            if (!string.IsNullOrEmpty(local))
            {
                p.Add(Path.Combine(Path.Combine(local, "Programs"), "BrisaZo"));
                p.Add(Path.Combine(local, "BrisaZo"));
            }
            // An unset variable just leaves its places out of the list.
            if (!string.IsNullOrEmpty(roaming))
            {
                p.Add(Path.Combine(roaming, "BrisaZo"));
                p.Add(Path.Combine(roaming, @"Microsoft\Windows\Start Menu\Programs"));
            }
            if (!string.IsNullOrEmpty(profile)) p.Add(Path.Combine(profile, "Desktop"));
            return p.ToArray();
        }

        public static string[] RealPlaces()
        {
            return RealPlaces(Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                              Environment.GetEnvironmentVariable("APPDATA"),
                              Environment.GetEnvironmentVariable("USERPROFILE"));
        }

        /// <summary>
        /// True for a folder spelled in full — drive plus folder, or a UNC share.
        /// </summary>
        public static bool IsFullPath(string p)
        {
            if (string.IsNullOrEmpty(p)) return false;
            // A bare "\\" is not a share path.
            if (p.StartsWith(@"\\", StringComparison.Ordinal)) return p.Length > 2;
            // A drive-relative path like "C:foo" is refused, because the third character must be a
            // separator.
            return p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
        }

        /// <summary>Full and lower-cased — the folder's identity, as a string.</summary>
        public static string Norm(string p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            // Slashes are turned into backslashes before trailing separators are trimmed, so
            // "c:/t/" and "C:\T\" give the same result. A path GetFullPath rejects yields null.
            try { return Path.GetFullPath(p.Trim()).Replace('/', '\\').TrimEnd('\\').ToLowerInvariant(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The appended backslash makes overlap mean whole folder names only. "c:\a\b" overlaps
        /// "c:\a", but "c:\ab" does not.
        /// </summary>
        static bool Overlaps(string a, string b) { return a == b || a.StartsWith(b + @"\", StringComparison.Ordinal) || b.StartsWith(a + @"\", StringComparison.Ordinal); }

        /// <summary>A drive or share root, in the form Norm gives.</summary>
        public static bool IsRoot(string n)
        {
            // After Norm, a drive root such as "C:\" becomes "c:", which has length 2 and no
            // backslash. A share such as "\\srv\share" splits into two parts after the leading
            // "\\", so it also counts as a root. Under Mono the drive resolves to a folder of the
            // working folder, so a name ending in ':' is a drive root too.
            return n.Length <= 2 || n.IndexOf('\\') < 0 || n.EndsWith(":", StringComparison.Ordinal) || (n.StartsWith(@"\\", StringComparison.Ordinal) && n.Substring(2).Split('\\').Length <= 2);
        }

        static string CheckFolder(string what, string value, string[] realPlaces)
        {
            if (!IsFullPath(value)) return what + " must be a full folder path (it was \"" + value + "\").";
            var n = Norm(value);
            if (n == null) return what + " could not be read (\"" + value + "\").";
            if (IsRoot(n))
                return what + " may not be a drive or share root (\"" + value + "\").";
            foreach (var p in realPlaces ?? new string[0])
            {
                var r = Norm(p);
                if (r != null && Overlaps(n, r)) return what + " \"" + value + "\" reaches the real BrisaZo place \"" + p + "\".";
            }
            return null;
        }

        /// <summary>
        /// The setup's argument contract. Returns the refusal, or null when the
        /// command line is fit to use.
        ///
        /// Refused are:
        /// • the sandbox chosen with no test flag, or a test flag without
        ///   `--install-dir`;
        /// • `--install-dir` with no value, or given more than once with
        ///   different folders;
        /// • a test folder the program did not take, one that is not a full
        ///   folder, a drive or share root, or overlapping a real installed
        ///   place, or one that differs from the folder the program would use;
        /// • a bad `--test-root`;
        /// • a bare value flag.
        /// </summary>
        public static string Guard(string[] args, bool sandbox, string resolvedInstallDir, string[] realPlaces)
        {
            // With neither the sandbox chosen nor a test flag given, there is nothing to check.
            if (!(sandbox || AnySandboxFlag(args))) return null; // the production shape: no test flag, no harness
            if (!AnySandboxFlag(args)) return "The program chose the test sandbox, but no test flag was given.";

            var installs = Values(args, InstallDirFlag);
            if (installs.Count == 0)
                return "The test flag " + SandboxFlags.First(f => Present(args, f)) + " was given without " + InstallDirFlag + ". Nothing was changed.";
            if (installs.Any(d => d == null)) return InstallDirFlag + " was given without a folder. Nothing was changed.";

            var place = installs[0];
            // The comparison runs on normalised paths, so "C:\T" and "c:\t\" count as one folder.
            if (installs.Any(d => Norm(d) != Norm(place))) return InstallDirFlag + " was given more than once with different folders. Nothing was changed.";
            // Once the folder is known to be consistent, a test folder the program ignored is
            // refused before the folder itself is checked.
            if (!sandbox) return "A test folder was given (" + place + ") but the program did not take it. Nothing was changed.";

            var bad = CheckFolder("The test folder", place, realPlaces);
            if (bad != null) return bad + " Nothing was changed.";
            // The resolved folder must be the very folder given, compared in normalised form.
            if (Norm(resolvedInstallDir) != Norm(place))
                return "The test folder \"" + place + "\" and the folder the program would use (\"" + resolvedInstallDir + "\") differ. Nothing was changed.";

            var roots = Values(args, "--test-root");
            // --test-root is optional. Every copy given must carry a folder and pass the same
            // checks as the install folder.
            if (roots.Any(r => r == null)) return "--test-root was given without a folder. Nothing was changed.";
            foreach (var r in roots) { var e = CheckFolder("The test root", r, realPlaces); if (e != null) return e + " Nothing was changed."; }

            // A bare value flag would run the product the usual way. These flags
            // are checked only for a value being there; what they do with it is
            // decided elsewhere.
            foreach (var f in new[] { "--test-server", "--result-file", "--test-deny", "--setup-theme", "--setup-screen", "--source-dir" })
                if (Values(args, f).Any(v => v == null)) return f + " was given without a value. Nothing was changed.";

            return null;
        }
    }
}
