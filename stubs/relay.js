// Stand-in for our relay and site: rooms joined by {type:join, room, role, v}; msg forwarded to the
// other role; peer {online}; ping/pong; upgrade for an agent older than --min-version; reject
// room_full. Other requests get files from the site folder.
// Usage: node relay.js PORT [--min-version X.Y.Z] [--site DIR]
const http = require('http'), fs = require('fs'), path = require('path'), { WebSocketServer } = require('ws');
const args = process.argv.slice(2), opt = (n, d) => args.includes(n) ? args[args.indexOf(n) + 1] : d;
const min = opt('--min-version', '0').split('.'), site = path.resolve(opt('--site', __dirname + '/site')), rooms = new Map();
const older = v => { v = String(v).split('.'); for (let i = 0; i < 4; i++) if ((v[i] | 0) != (min[i] | 0)) return (v[i] | 0) < (min[i] | 0); };
const send = (ws, m) => ws && ws.readyState === 1 && ws.send(JSON.stringify(m));
const refuse = (ws, m) => { send(ws, m); ws.close(); };
const other = ws => rooms.get(ws.room)?.get(ws.role === 'pc' ? 'phone' : 'pc');
function leave(ws) {
  const r = rooms.get(ws.room);
  if (r?.get(ws.role) !== ws) return;
  r.delete(ws.role); if (!r.size) rooms.delete(ws.room);
  send(other(ws), { type: 'peer', online: false });
}
const server = http.createServer((req, res) => {
  const file = path.join(site, decodeURIComponent(new URL(req.url, 'http://x').pathname));
  fs.readFile(file.startsWith(site) ? file : '', (err, data) => { res.writeHead(err ? 404 : 200); res.end(data); });
});
new WebSocketServer({ server }).on('connection', ws => {
  ws.on('message', data => {
    let m; try { m = JSON.parse(data); } catch { return; }
    if (m.type === 'join') {
      leave(ws);
      if (m.role === 'pc' && older(m.v)) return refuse(ws, { type: 'upgrade' });
      const r = rooms.get(m.room) || new Map();
      if (r.has(m.role)) return refuse(ws, { type: 'reject', why: 'room_full' });
      rooms.set(ws.room = m.room, r.set(ws.role = m.role, ws));
      send(ws, { type: 'joined', peer: !!other(ws) });
      send(other(ws), { type: 'peer', online: true });
    } else if (m.type === 'ping') send(ws, { type: 'pong', t: m.t });
    else if (m.type === 'msg' && rooms.get(ws.room)?.get(ws.role) === ws) send(other(ws), { type: 'msg', id: m.id, data: m.data });
  });
  ws.on('close', () => leave(ws));
});
server.listen(+args[0], '127.0.0.1');
