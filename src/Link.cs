/*
 * The relay link, JSON over WebSocket. Out: join {room, role:"pc", v}, ping {t}, msg {id, data}
 * sealed "c2p" (ack, state, flush). In: joined {peer}, peer {online}, pong {t}, upgrade, reject
 * {why}, msg sealed "p2c" (text {text, ts}). Retries 3 s after a drop, 60 s after a refusal.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Ralrero {

  internal class Link {
    readonly Config cfg;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    Crypto crypto;
    ReplayGuard guard = new ReplayGuard();
    ClientWebSocket ws;
    Timer pinger;
    int delay;

    public bool Connected, PeerOnline;
    public string LastError = "";
    public long Rtt = -1;
    public event Action StateChanged, UpgradeRequired;
    public event Action<string, string> TextReceived;
    public event Action<string> Rejected;

    public Link(Config c) { cfg = c; crypto = new Crypto(c.Key); }

    public void Start() { Task.Run(Run); }
    public void Stop() { stop.Cancel(); try { ws.Abort(); } catch (Exception) { } }

    public void Rekey() {
      crypto = new Crypto(cfg.Key); guard = new ReplayGuard();
      PeerOnline = false;
      if (Connected) Join();
    }

    public void SendState() { Send(new Dictionary<string, object> { { "type", "state" }, { "paused", cfg.Paused } }); }

    public void SendAck(string id, bool ok, string error, string app, long ms) {
      Send(new Dictionary<string, object> { { "type", "ack" }, { "id", id }, { "ok", ok }, { "error", error }, { "app", app }, { "ms", ms } });
    }

    public void Send(Dictionary<string, object> m) {
      string id = Crypto.NewId();
      m["ts"] = ReplayGuard.NowMs();
      Raw("msg", "id", id, "data", crypto.Seal("c2p", id, json.Serialize(m), null));
    }

    void Join() { Raw("join", "room", crypto.Room, "role", "pc", "v", App.Version); }

    void Raw(string type, params object[] kv) {
      var m = new Dictionary<string, object> { { "type", type } };
      for (int i = 0; i < kv.Length; i += 2) m[(string)kv[i]] = kv[i + 1];
      var b = Encoding.UTF8.GetBytes(json.Serialize(m));
      try { lock (json) ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, stop.Token).Wait(); }
      catch (Exception e) { Log.Write("relay send failed: " + e.Message); }
    }

    void Changed() { var h = StateChanged; if (h != null) h(); }

    async Task Run() {
      while (!stop.IsCancellationRequested) {
        delay = 3000;
        try {
          ws = new ClientWebSocket();
          await ws.ConnectAsync(new Uri(cfg.Relay), stop.Token);
          Join();
          for (var buf = new byte[65536]; ;) {
            int n = 0;
            WebSocketReceiveResult r;
            do {
              if (n == buf.Length) Array.Resize(ref buf, n * 2);
              r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), stop.Token);
              n += r.Count;
            } while (!r.EndOfMessage);
            if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("closed by the relay");
            Handle(json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buf, 0, n)));
          }
        } catch (Exception e) {
          if (delay == 3000) LastError = e.Message;
          Log.Write("relay: " + e.Message);
        }
        if (pinger != null) pinger.Dispose();
        pinger = null; Connected = PeerOnline = false; Rtt = -1;
        Changed();
        try { await Task.Delay(delay, stop.Token); } catch (Exception) { }
      }
    }

    void Handle(Dictionary<string, object> m) {
      switch ((string)m["type"]) {
        case "joined":
          Connected = true; LastError = ""; PeerOnline = (bool)m["peer"];
          if (pinger == null) pinger = new Timer(delegate { Raw("ping", "t", ReplayGuard.NowMs()); }, null, 0, 15000);
          SendState();
          break;
        case "peer":
          if (PeerOnline = (bool)m["online"]) SendState();
          break;
        case "pong":
          Rtt = (long)(ReplayGuard.NowMs() - Convert.ToDouble(m["t"]));
          break;
        case "upgrade":
          LastError = "upgrade"; delay = 60000;
          var u = UpgradeRequired; if (u != null) u();
          break;
        case "reject":
          Refuse(LastError = (string)m["why"]); delay = 60000;
          break;
        case "msg":
          string id = m["id"] as string, text = crypto.Open("p2c", id, m["data"] as string);
          if (!Crypto.ValidId(id) || text == null) { Refuse("sealed"); break; }
          var p = json.Deserialize<Dictionary<string, object>>(text);
          if (!guard.Accept(id, Convert.ToDouble(p["ts"]), ReplayGuard.NowMs())) Refuse("replay");
          else if ((string)p["type"] == "text" && TextReceived != null) TextReceived(id, (string)p["text"]);
          break;
      }
      Changed();
    }

    void Refuse(string why) { Log.Write("refused: " + why); var h = Rejected; if (h != null) h(why); }
  }
}
