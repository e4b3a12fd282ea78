// Stand-in for our update publishing: signs update.json for a build with the private update key
// (update_key.pem, here only) into the site folder relay.js serves. tests/data's vector: sign().
// Usage: node publish.js BUILD VERSION [SITE_DIR]
const crypto = require('crypto'), fs = require('fs'), key = fs.readFileSync(__dirname + '/update_key.pem');
const sign = m => crypto.sign('sha256', Buffer.from(m), key).toString('base64url');
const [build, version, site = __dirname + '/site'] = process.argv.slice(2), data = fs.readFileSync(build), file = 'Ralrero-' + version + '.exe';
const m = JSON.stringify({ version, file, sha256: crypto.createHash('sha256').update(data).digest('hex') });
fs.mkdirSync(site, { recursive: true });
fs.writeFileSync(site + '/' + file, data);
fs.writeFileSync(site + '/update.json', m);
fs.writeFileSync(site + '/update.sig', sign(m));
