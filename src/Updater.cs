/*
 * Updates from the site: update.json {version, file, sha256}, trusted when update.sig (RSA SHA-256)
 * verifies. A newer build replaces the running file, which moves to .old (Windows allows that) until
 * CleanupOld at the next start, and runs with --updated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Ralrero {

  internal static class Updater {
    const string PublicKey = "ptb7dRl5GdVzv6LQw6CtBDlfSn0jgFxGF9LlxuGJG52ECWHSpxi33ZHUX2OmonRtOMU7YoWSOIMYFMODJfzPeYejG7Wo7DOdWksNON9QPEErMTvxM1KpFwJ6LBL3Nv0kldZrk0TuI0k/8fQh/e238suHWpj2cFt3ik7f99/bqW0=";

    public static bool VerifySignature(string message, string sig) {
      try {
        using (var rsa = RSA.Create()) {
          rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(PublicKey), Exponent = new byte[] { 1, 0, 1 } });
          return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Base64Url.Decode(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
      } catch (Exception) { return false; }
    }

    public static int Compare(string a, string b) {
      string[] x = a.Split('.'), y = b.Split('.');
      for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
        int d = (i < x.Length ? int.Parse(x[i]) : 0).CompareTo(i < y.Length ? int.Parse(y[i]) : 0);
        if (d != 0) return d;
      }
      return 0;
    }

    public static void CleanupOld() { try { File.Delete(Application.ExecutablePath + ".old"); } catch (Exception) { } }

    // Null when up to date (or update=off and not manual), "restart" once the new build runs, else
    // the failure text, in err too.
    public static string CheckAndInstall(Config cfg, bool manual, out string err) {
      err = null;
      if (!manual && cfg.Update == "off") return null;
      try {
        var web = new WebClient { Encoding = Encoding.UTF8 };
        string site = cfg.Site() + "/", manifest = web.DownloadString(site + "update.json");
        if (!VerifySignature(manifest, web.DownloadString(site + "update.sig").Trim())) throw new InvalidDataException("bad signature");
        var m = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(manifest);
        if (Compare(m["version"], App.Version) <= 0) return null;
        var data = web.DownloadData(new Uri(new Uri(site), m["file"]));
        if (BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "") != m["sha256"].ToUpperInvariant()) throw new InvalidDataException("bad hash");
        string exe = Application.ExecutablePath;
        File.WriteAllBytes(exe + ".new", data);
        File.Delete(exe + ".old");
        File.Move(exe, exe + ".old");
        File.Move(exe + ".new", exe);
        var keep = Environment.GetCommandLineArgs().Skip(1).Where(a => a == "--portable" || a == "--config" || !a.StartsWith("--"));
        Process.Start(exe, string.Join(" ", keep.Select(a => "\"" + a + "\"")) + " --updated");
        return "restart";
      } catch (Exception e) {
        err = e.Message;
        Log.Write("update check failed: " + err);
        return err;
      }
    }
  }
}
