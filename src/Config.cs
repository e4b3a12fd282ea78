/*
 * config.ini, key=value lines. A missing file or key gets a new pairing key, saved at once; a line
 * without '=' or a key that is no pairing secret makes Load throw.
 */
using System;
using System.IO;
using System.Text;

namespace Ralrero {

  internal class Config {
    public string FilePath, Lang = "auto", Hotkey = "Ctrl+Alt+D", Relay = "wss://relay.example.com/", Update = "on", Input = "type", Newline = "shift-enter", Key;
    public bool Paused;

    public static Config Load(string path) {
      var c = new Config { FilePath = path };
      if (!File.Exists(path)) { c.Key = Crypto.NewSecret(); c.Save(); return c; }
      foreach (var raw in File.ReadAllLines(path, Encoding.UTF8)) {
        var line = raw.Trim();
        if (line.Length == 0 || line[0] == '#') continue;
        int eq = line.IndexOf('=');
        if (eq < 0) throw new FormatException("no '=' in: " + line);
        string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
        switch (k) {
          case "lang": c.Lang = v; break;
          case "hotkey": c.Hotkey = v; break;
          case "relay": c.Relay = v; break;
          case "update": c.Update = v; break;
          case "paused": c.Paused = v == "1"; break;
          case "input": c.Input = v; break;
          case "newline": c.Newline = v; break;
          case "key": c.Key = v; break;
        }
      }
      if (c.Key == null) { c.Key = Crypto.NewSecret(); c.Save(); }
      if (!Crypto.IsSecret(c.Key)) throw new FormatException("key is not a pairing key");
      return c;
    }

    public void Save() {
      File.WriteAllText(FilePath, "lang=" + Lang + "\r\nhotkey=" + Hotkey + "\r\nrelay=" + Relay + "\r\nupdate=" + Update + "\r\npaused=" + (Paused ? "1" : "0")
        + "\r\ninput=" + Input + "\r\nnewline=" + Newline + "\r\nkey=" + Key + "\r\n", new UTF8Encoding(false));
    }

    // The site is the relay's own host and port over http(s).
    public string Site() { var u = new Uri(Relay); return (u.Scheme == "wss" ? "https://" : "http://") + u.Authority; }

    // The key rides in the fragment, which the browser keeps from the server.
    public string PairUrl() { return Site() + "/" + Localizer.Code + "/pair#" + Key; }
  }
}
