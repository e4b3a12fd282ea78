/*
 * Name, the version the build stamps, the per-user data folder, the log beside the config, and the
 * UI texts: lang/<code>.txt embedded as "lang.<code>", key=value lines; "auto" or a code with no
 * table falls back to the system's language, then English; a missing key shows as itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Ralrero {

  internal static class App {
    public const string Name = "Ralrero";
    public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Name);
  }

  // One time-stamped line a call; the lock keeps lines from several threads whole.
  internal static class Log {
    public static string FilePath;
    static readonly object gate = new object();

    public static void Write(string line) {
      lock (gate) {
        try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine); } catch (Exception) { }
      }
    }
  }

  internal static class Localizer {
    static Dictionary<string, string> table = Load("en");
    public static string Code = "en";

    static Dictionary<string, string> Load(string code) {
      var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lang." + code);
      if (s == null) return null;
      var t = new Dictionary<string, string>();
      using (var r = new StreamReader(s)) for (string l; (l = r.ReadLine()) != null;) { int eq = l.IndexOf('='); if (eq > 0) t[l.Substring(0, eq)] = l.Substring(eq + 1); }
      return t;
    }

    public static void Pick(string lang) {
      foreach (var c in new[] { lang, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en" }) {
        var t = c == "auto" ? null : Load(c);
        if (t != null) { table = t; Code = c; return; }
      }
    }

    public static string Translate(string key) { string v; return table.TryGetValue(key, out v) ? v : key; }
    public static string Format(string key, params object[] args) { return string.Format(Translate(key), args); }
  }
}
