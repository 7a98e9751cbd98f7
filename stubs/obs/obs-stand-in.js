#!/usr/bin/env node
// Stand-in for OBS Studio's built-in WebSocket server (obs-websocket 5 protocol, JSON encoding),
// which Debian's OBS package ships without. It is not OBS: it answers what GalriTix's ObsClient
// sends (Hello / Identify / Identified, GetVersion, GetRecordStatus, StartRecord, StopRecord,
// CreateRecordChapter) and, instead of a video, writes a small text file per recording that
// lists its times and the chapter markers it got.
//
// Usage: node obs-stand-in.js [--host 127.0.0.1] [--port 4455] [--password PW] [--output DIR]
'use strict';

const crypto = require('crypto');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { WebSocketServer } = require('ws');

const OBS_VERSION = '30.2.3';
const WS_VERSION = '5.5.2';

function usage(code) {
  console.log('Usage: node obs-stand-in.js [--host 127.0.0.1] [--port 4455] [--password PW] [--output DIR]\n' +
    '  --password  when given, clients must authenticate (obs-websocket challenge/salt)\n' +
    '  --output    folder for the recordings (default ' + path.join(os.tmpdir(), 'obs-stand-in') + ')');
  process.exit(code);
}

const opt = { host: '127.0.0.1', port: 4455, password: '', output: path.join(os.tmpdir(), 'obs-stand-in') };
const argv = process.argv.slice(2);
for (let i = 0; i < argv.length; i++) {
  const m = /^--(host|port|password|output)(?:=(.*))?$/.exec(argv[i]);
  if (argv[i] === '--help' || argv[i] === '-h') usage(0);
  if (!m) { console.error('obs-stand-in: unknown argument ' + argv[i]); usage(2); }
  const v = m[2] !== undefined ? m[2] : argv[++i];
  if (v === undefined) { console.error('obs-stand-in: --' + m[1] + ' needs a value'); usage(2); }
  opt[m[1]] = v;
}
opt.port = Number(opt.port);
if (!Number.isInteger(opt.port) || opt.port < 1 || opt.port > 65535) { console.error('obs-stand-in: bad --port'); process.exit(2); }
opt.output = path.resolve(opt.output);

const log = (msg) => console.log(new Date().toISOString().slice(11, 19) + ' obs-stand-in: ' + msg);
const sha256b64 = (s) => crypto.createHash('sha256').update(s, 'utf8').digest('base64');

// Recording state, shared by all clients as in OBS.
let rec = null; // { start: Date, chapters: [{ at: ms, name }] }

const pad = (n, w = 2) => String(n).padStart(w, '0');
function timecode(ms) {
  return pad(Math.floor(ms / 3600000)) + ':' + pad(Math.floor(ms / 60000) % 60) + ':' +
    pad(Math.floor(ms / 1000) % 60) + '.' + pad(Math.floor(ms % 1000), 3);
}
// OBS's default file name format, "%CCYY-%MM-%DD %hh-%mm-%ss".
function fileName(d) {
  return d.getFullYear() + '-' + pad(d.getMonth() + 1) + '-' + pad(d.getDate()) + ' ' +
    pad(d.getHours()) + '-' + pad(d.getMinutes()) + '-' + pad(d.getSeconds());
}

function writeRecording(r, stop) {
  fs.mkdirSync(opt.output, { recursive: true });
  let file = path.join(opt.output, fileName(r.start) + '.txt');
  for (let n = 2; fs.existsSync(file); n++) file = path.join(opt.output, fileName(r.start) + ' (' + n + ').txt');
  const lines = [
    'OBS stand-in recording (no video; stands in for the clip OBS would have saved)',
    'started:  ' + r.start.toISOString(),
    'stopped:  ' + stop.toISOString(),
    'duration: ' + timecode(stop - r.start),
    'chapters: ' + r.chapters.length,
    ...r.chapters.map((c) => '  ' + timecode(c.at) + '  ' + c.name),
  ];
  fs.writeFileSync(file, lines.join('\n') + '\n');
  return file;
}

// Each handler returns responseData (only the fields ObsClient reads) or undefined, or throws { code, comment }
// as OBS fails a request.
const fail = (code, comment) => { throw { code, comment }; };
const handlers = {
  GetVersion: () => ({ obsVersion: OBS_VERSION }),
  GetRecordStatus: () => ({ outputActive: !!rec }),
  StartRecord: () => {
    if (rec) fail(500, 'Recording is already active.'); // OutputRunning
    rec = { start: new Date(), chapters: [] };
    log('recording started');
  },
  StopRecord: () => {
    if (!rec) fail(501, 'Recording is not active.'); // OutputNotRunning
    const r = rec; rec = null;
    let outputPath;
    try { outputPath = writeRecording(r, new Date()); }
    catch (e) { fail(702, 'Could not write the recording: ' + e.message); } // RequestProcessingFailed
    log('recording stopped: ' + outputPath);
    return { outputPath };
  },
  CreateRecordChapter: (d) => {
    if (!rec) fail(501, 'Recording is not active.');
    if (d.chapterName !== undefined && typeof d.chapterName !== 'string') fail(401, 'The field value of `chapterName` must be a string.'); // InvalidRequestFieldType
    const name = d.chapterName || 'Chapter ' + (rec.chapters.length + 1);
    rec.chapters.push({ at: Date.now() - rec.start, name });
    log('chapter: ' + name);
  },
};

const wss = new WebSocketServer({
  host: opt.host, port: opt.port,
  // OBS speaks obswebsocket.json or obswebsocket.msgpack; this stand-in only JSON (also the default with none).
  handleProtocols: (protocols) => (protocols.has('obswebsocket.json') ? 'obswebsocket.json' : false),
});
wss.on('error', (e) => { console.error('obs-stand-in: ' + e.message); process.exit(1); });
wss.on('listening', () => log('listening on ws://' + opt.host + ':' + opt.port +
  (opt.password ? ' (password required)' : ' (no password)') + ', recordings in ' + opt.output));

wss.on('connection', (ws, req) => {
  const peer = req.socket.remoteAddress + ':' + req.socket.remotePort;
  let identified = false;
  const auth = opt.password ? { challenge: crypto.randomBytes(32).toString('base64'), salt: crypto.randomBytes(32).toString('base64') } : null;
  const send = (op, d) => ws.send(JSON.stringify({ op, d }));
  const close = (code, reason) => { log(peer + ' closed: ' + code + ' ' + reason); ws.close(code, reason); };

  const hello = { obsWebSocketVersion: WS_VERSION, rpcVersion: 1 };
  if (auth) hello.authentication = auth;
  send(0, hello);

  ws.on('message', (raw, isBinary) => {
    let msg;
    try { msg = JSON.parse(raw.toString('utf8')); } catch { return close(4002, 'Unable to decode the message.'); } // MessageDecodeError
    if (isBinary || !msg || typeof msg !== 'object' || typeof msg.op !== 'number') return close(4003, 'Your payload is missing an `op`.'); // MissingDataField
    const d = msg.d && typeof msg.d === 'object' ? msg.d : null;
    if (!d) return close(4003, 'Your payload is missing a `d`.');

    if (msg.op === 1) { // Identify
      if (identified) return close(4008, 'You are already Identified with the obs-websocket server.'); // AlreadyIdentified
      if (auth) {
        const expected = sha256b64(sha256b64(opt.password + auth.salt) + auth.challenge);
        if (typeof d.authentication !== 'string' || d.authentication !== expected) return close(4009, 'Authentication failed.');
      }
      if (d.rpcVersion !== 1) return close(4010, 'Your requested RPC version is not supported by this server.'); // UnsupportedRpcVersion
      identified = true;
      log(peer + ' identified');
      return send(2, {});
    }
    if (!identified) return close(4007, 'You must identify before sending other messages.'); // NotIdentified
    if (msg.op !== 6) return close(4006, 'Unknown OpCode: ' + msg.op); // UnknownOpCode

    const type = d.requestType;
    const res = { requestId: d.requestId };
    try {
      if (typeof type !== 'string' || type === '') fail(203, 'Your request is missing a `requestType`'); // MissingRequestType
      const h = Object.prototype.hasOwnProperty.call(handlers, type) ? handlers[type] : null;
      if (!h) fail(204, 'Your request type is not valid.'); // UnknownRequestType
      const data = h(d.requestData && typeof d.requestData === 'object' ? d.requestData : {});
      res.requestStatus = { result: true, code: 100 };
      if (data !== undefined) res.responseData = data;
    } catch (e) {
      if (!e || e.code === undefined) throw e;
      res.requestStatus = { result: false, code: e.code, comment: e.comment };
      log(peer + ' ' + type + ' failed: ' + e.code + ' ' + e.comment);
    }
    send(7, res);
  });
});

for (const sig of ['SIGINT', 'SIGTERM']) process.on(sig, () => { wss.close(); process.exit(0); });
