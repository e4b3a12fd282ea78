// Stand-in for the phone, sealing with Node's crypto (tests/data was recorded with seal()). Sends
// each stdin line as a text ("\n" a line break, "/again" a replay), prints what comes back, and
// exits when stdin ends and all texts are acked. --seal-key K seals with another key.
// Usage: node phone.js KEY|PAIR_URL RELAY_URL [--seal-key K]
const crypto = require('crypto'), b64 = b => b.toString('base64url'), unb64 = s => Buffer.from(s, 'base64url');
const hmac = (k, ...p) => p.reduce((h, x) => h.update(x), crypto.createHmac('sha256', k)).digest();
const keys = s => ({ room: b64(hmac(unb64(s), 'room').subarray(0, 16)), enc: hmac(unb64(s), 'enc'), mac: hmac(unb64(s), 'mac') });
function seal(k, dir, id, json, iv = crypto.randomBytes(16)) {
  const c = crypto.createCipheriv('aes-256-cbc', k.enc, iv), body = Buffer.concat([iv, c.update(json), c.final()]);
  return b64(Buffer.concat([body, hmac(k.mac, dir + '|' + id + '|', body)]));
}
function open(k, dir, id, sealed) {
  const b = unb64(sealed), body = b.subarray(0, -32), d = crypto.createDecipheriv('aes-256-cbc', k.enc, body.subarray(0, 16));
  return hmac(k.mac, dir + '|' + id + '|', body).equals(b.subarray(-32)) ? Buffer.concat([d.update(body.subarray(16)), d.final()]).toString() : null;
}
const newId = () => b64(crypto.randomBytes(12)), args = process.argv.slice(2);
const k = keys(args[0].split('#').pop()), sk = args.includes('--seal-key') ? keys(args.at(-1)) : k;
const ws = new (require('ws'))(args[1]), queue = [];
let peer, last, pending = 0, ended;
const done = () => ended && !pending && !queue.length && ws.close();
function pump() {
  while (peer && queue.length) {
    const line = queue.shift(), id = newId();
    if (line !== '/again') last = JSON.stringify({ type: 'msg', id, data: seal(sk, 'p2c', id, JSON.stringify({ type: 'text', text: line.replace(/\\n/g, '\n'), ts: Date.now() })) }), pending += sk === k;
    ws.send(last);
  }
  done();
}
ws.on('open', () => ws.send(JSON.stringify({ type: 'join', room: k.room, role: 'phone' })));
ws.on('message', data => {
  const m = JSON.parse(data), json = m.type === 'msg' && open(k, 'c2p', m.id, m.data);
  if (m.type === 'joined' || m.type === 'peer') console.log('agent ' + ((peer = m.peer ?? m.online) ? 'online' : 'offline')), pump();
  else if (json) console.log(JSON.parse(json).type + ' ' + json), pending -= JSON.parse(json).type === 'ack', done();
  else console.log(m.why ? 'rejected ' + m.why : 'unopened message');
});
ws.on('close', () => process.exit(ended && !pending ? 0 : 1));
require('readline').createInterface({ input: process.stdin }).on('line', l => { queue.push(l); pump(); }).on('close', () => { ended = 1; done(); });
