/*
 * Sealing shared with the phone: HMAC-SHA256(secret, "room"/"enc"/"mac") gives the room id (16
 * bytes), the AES key and the MAC key; sealed = base64url(iv | AES-CBC | HMAC("dir|id|" iv|ct)).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralrero {

  internal class Crypto {
    readonly byte[] enc, mac;
    public readonly string Room;

    public Crypto(string secret) {
      var s = Base64Url.Decode(secret);
      Room = Base64Url.Encode(Hmac(s, "room").Take(16).ToArray());
      enc = Hmac(s, "enc"); mac = Hmac(s, "mac");
    }

    static byte[] Hmac(byte[] key, string label, IEnumerable<byte> more = null) {
      using (var h = new HMACSHA256(key)) return h.ComputeHash(Encoding.UTF8.GetBytes(label).Concat(more ?? new byte[0]).ToArray());
    }

    byte[] Tag(string dir, string id, byte[] b, int len) { return Hmac(mac, dir + "|" + id + "|", b.Take(len)); }

    static ICryptoTransform Aes(byte[] key, byte[] iv, bool seal) {
      using (var a = System.Security.Cryptography.Aes.Create()) return seal ? a.CreateEncryptor(key, iv) : a.CreateDecryptor(key, iv);
    }

    public string Seal(string dir, string id, string json, byte[] iv) {
      iv = iv ?? Random(16);
      var p = Encoding.UTF8.GetBytes(json);
      var ct = Aes(enc, iv, true).TransformFinalBlock(p, 0, p.Length);
      var b = new byte[48 + ct.Length];
      iv.CopyTo(b, 0); ct.CopyTo(b, 16);
      Tag(dir, id, b, 16 + ct.Length).CopyTo(b, 16 + ct.Length);
      return Base64Url.Encode(b);
    }

    public string Open(string dir, string id, string sealedValue) {
      try {
        var b = Base64Url.Decode(sealedValue);
        int n = b.Length - 48, diff = 0;
        var t = Tag(dir, id, b, 16 + n);
        for (int i = 0; i < 32; i++) diff |= t[i] ^ b[16 + n + i];
        if (diff != 0) return null;
        var iv = new byte[16]; Array.Copy(b, iv, 16);
        return Encoding.UTF8.GetString(Aes(enc, iv, false).TransformFinalBlock(b, 16, n));
      } catch (Exception) { return null; }
    }

    static byte[] Random(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    public static string NewSecret() { return Base64Url.Encode(Random(32)); }
    public static string NewId() { return Base64Url.Encode(Random(12)); }
    public static bool IsSecret(string s) { try { return Base64Url.Decode(s).Length == 32; } catch (Exception) { return false; } }
    public static bool ValidId(string id) { return id != null && Regex.IsMatch(id, "^[A-Za-z0-9_-]{8,64}$"); }
  }

  internal static class Base64Url {
    public static string Encode(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public static byte[] Decode(string s) {
      s = s.Replace('-', '+').Replace('_', '/');
      return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
  }

  // Takes an id once; a timestamp more than ten minutes off is refused.
  internal class ReplayGuard {
    const double Window = 600000;
    readonly Dictionary<string, double> seen = new Dictionary<string, double>();

    public static double NowMs() { return Math.Floor((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds); }

    public bool Accept(string id, double ts, double now) {
      lock (seen) {
        if (Math.Abs(now - ts) > Window || seen.ContainsKey(id)) return false;
        foreach (var k in new List<string>(seen.Keys)) if (now - seen[k] > Window) seen.Remove(k);
        seen[id] = ts;
        return true;
      }
    }
  }
}
