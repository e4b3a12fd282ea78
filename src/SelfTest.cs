/*
 * Checks Crypto against recorded vectors: room derivation, sealing with a fixed IV, opening, and
 * rejection of the other direction, a changed id and a flipped byte. It then tests key and id
 * generation, update signature verification, version comparison, replay rejection and text
 * normalization. Each check goes through ok, which logs a line and counts failures. An exception
 * counts as one failure and skips the checks after it, and the result file is written in every
 * case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralrero {

  // --selftest <dir>: known-answer tests over the vector files in <dir>.
  // Writes "selftest.txt" there with one line per check and ALL OK / FAILED.
  internal static class SelfTest {
    public static int Run(string dir) {
      var log = new StringBuilder();
      int fails = 0;
      // Each line starts with a five-character prefix, so the check names line up.
      Action<bool, string> ok = delegate(bool cond, string what) { log.AppendLine((cond ? "ok   " : "FAIL ") + what); if (!cond) fails++; };

      try {
        var ser = new JavaScriptSerializer();
        var vectors = ser.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(dir, "crypto_vectors.json"), Encoding.UTF8));
        foreach (var v in vectors) {
          string secret = (string)v["secret"], d = (string)v["dir"], id = (string)v["id"], json = (string)v["json"], sealedValue = (string)v["sealed"];
          var cr = new Crypto(secret);
          ok(cr.Room == (string)v["room"], "room " + id);
          // Sealing with the vector's IV must reproduce the recorded output exactly.
          ok(cr.Seal(d, id, json, Base64Url.Decode((string)v["iv"])) == sealedValue, "seal " + id);
          ok(cr.Open(d, id, sealedValue) == json, "open " + id);
          // The three checks below expect Open to return null when the direction, the id or any
          // byte differs from what was sealed.
          var other = d == "p2c" ? "c2p" : "p2c";
          ok(cr.Open(other, id, sealedValue) == null, "wrong direction rejected " + id);
          ok(cr.Open(d, id + "x", sealedValue) == null, "wrong id rejected " + id);
          var raw = Base64Url.Decode(sealedValue);
          raw[20] ^= 1;                                        // flip a bit → opening must fail
          ok(cr.Open(d, id, Base64Url.Encode(raw)) == null, "tampered rejected " + id);
          var rid = Crypto.NewId();                           // random-IV path must round-trip
          // The payload mixes Cyrillic with a surrogate-pair emoji, so the round trip covers
          // multi-byte characters.
          ok(cr.Open(d, rid, cr.Seal(d, rid, "{\"x\":\"ё😀\"}", null)) == "{\"x\":\"ё😀\"}", "random iv round trip " + id);
        }
        ok(Crypto.IsSecret(Crypto.NewSecret()) && Crypto.ValidId(Crypto.NewId()), "new secret / id");
        ok(!Crypto.IsSecret("short") && !Crypto.ValidId("bad|id00"), "invalid secret / id");

        // Update signature: the vector's signature verifies over its message, not over a forged one.
        var sigVector = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "update_sig_vector.json"), Encoding.UTF8));
        ok(Updater.VerifySignature((string)sigVector["message"], (string)sigVector["sig"]), "update signature accepted");
        ok(!Updater.VerifySignature((string)sigVector["bad_message"], (string)sigVector["sig"]), "forged update rejected");
        // Components compare as numbers, so 10 > 9, and a missing component counts as zero, so
        // "1.0" equals "1.0.0".
        ok(Updater.Compare("1.0.10", "1.0.9") > 0 && Updater.Compare("1.0", "1.0.0") == 0 && Updater.Compare("0.9.9", "1.0.0") < 0, "version compare");

        // Replay window semantics: an id is accepted once; a stale ts is refused.
        var guard = new ReplayGuard();
        double now = ReplayGuard.NowMs();
        ok(guard.Accept("aaaaaaaa", now, now) && !guard.Accept("aaaaaaaa", now, now), "replay: same id rejected");
        // A timestamp 11 minutes older than now must be refused even for a fresh id.
        ok(!guard.Accept("bbbbbbbb", now - 11 * 60 * 1000, now), "replay: stale text rejected");

        // Text normalization: line breaks, tabs and control characters.
        ok(Injector.Normalize("a\r\nb\tc\u0007\u2028d") == "a\nb c\nd", "normalize");
      } catch (Exception e) {
        // An exception ends the remaining checks and counts as a single failure.
        ok(false, "exception: " + e);
      }

      log.AppendLine(fails == 0 ? "ALL OK" : (fails + " FAILED"));
      // The file is written as UTF-8 without a BOM. Exit code 0 means all checks passed and 1
      // means some failed.
      File.WriteAllText(Path.Combine(dir, "selftest.txt"), log.ToString(), new UTF8Encoding(false));
      return fails == 0 ? 0 : 1;
    }
  }
}
