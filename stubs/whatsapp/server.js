// Stand-in for the local WhatsApp service that DrivSync starts as `node server.js` in its own
// folder (PORT from the environment, 3000 by default). It serves the endpoints that
// WhatsAppService and Form1's WhatsApp members call, with no dependencies and no link to WhatsApp:
//   GET  /                              -> the service answers (a health check)
//   GET  /api/whatsapp/start-session    -> opens the session "default"
//   GET  /api/whatsapp/status/default   -> {success, isConnected, hasQR, isInitializing, qr}
//   GET  /api/whatsapp/delete-session   -> logs the device out; a fresh session shows a new QR
//   POST /api/whatsapp/send-message     -> {number, message} -> {success, message}
// A new session starts for a moment, then shows a QR payload (a generated string, not a real
// WhatsApp code). Asking for the session again while it waits (the user is on the pairing screen)
// stands for scanning it with the phone: WA_SCAN_MS later (5 s by default) it is connected. The
// pairing is kept in whatsapp_session.json in the working folder, so a restarted service comes
// back connected, until delete-session. Each message sent is printed and added as a JSON line to
// $DRIVSYNC_STUBS/whatsapp.log (/tmp/drivsync-stubs by default).
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const port = parseInt(process.env.PORT, 10) || 3000;
const scanMs = parseInt(process.env.WA_SCAN_MS, 10) || 5000;
const pairingFile = path.join(process.cwd(), 'whatsapp_session.json');
const stateDir = process.env.DRIVSYNC_STUBS || '/tmp/drivsync-stubs';
const messageLog = path.join(stateDir, 'whatsapp.log');

let session = null; // { state: 'initializing' | 'qr' | 'connected', qr, timer }

function paired() { return fs.existsSync(pairingFile); }

function openSession() {
  session = { state: 'initializing', qr: null, timer: null };
  const s = session;
  s.timer = setTimeout(() => {
    if (paired()) { s.state = 'connected'; return; }
    s.state = 'qr';
    s.qr = 'drivsync-stub-qr:' + crypto.randomBytes(16).toString('hex');
    console.log('[whatsapp] QR ready, waiting for a scan');
  }, 1000);
}

function scanLater() {
  const s = session;
  if (s.scan) return;
  s.scan = setTimeout(() => {
    if (session !== s) return;
    clearTimeout(s.timer);
    fs.writeFileSync(pairingFile, JSON.stringify({ pairedAt: new Date().toISOString() }));
    s.state = 'connected';
    s.qr = null;
    console.log('[whatsapp] QR scanned, connected');
  }, scanMs);
}

function closeSession() {
  if (!session) return;
  clearTimeout(session.timer);
  clearTimeout(session.scan);
  session = null;
}

function status() {
  const s = session || { state: 'none', qr: null };
  return {
    success: true,
    isConnected: s.state === 'connected',
    hasQR: s.state === 'qr',
    isInitializing: s.state === 'initializing',
    qr: s.state === 'qr' ? s.qr : null
  };
}

function send(res, code, body) {
  res.writeHead(code, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify(body));
}

function sendMessage(body, res) {
  let data;
  try { data = JSON.parse(body || '{}'); } catch (e) { return send(res, 400, { success: false, message: 'Invalid JSON' }); }
  const digits = String(data.number || '').replace(/\D/g, '');
  const message = String(data.message || '');
  if (digits.length < 8 || digits.length > 15) return send(res, 400, { success: false, message: 'Invalid number: ' + (data.number || '') });
  if (!message) return send(res, 400, { success: false, message: 'Empty message' });
  if (!session || session.state !== 'connected') return send(res, 409, { success: false, message: 'WhatsApp is not connected' });
  const entry = { time: new Date().toISOString(), number: digits, message };
  console.log('[whatsapp] message to ' + digits + ':\n' + message);
  try {
    fs.mkdirSync(stateDir, { recursive: true });
    fs.appendFileSync(messageLog, JSON.stringify(entry) + '\n');
  } catch (e) { console.log('[whatsapp] log: ' + e.message); }
  send(res, 200, { success: true, message: 'Sent to ' + digits });
}

const server = http.createServer((req, res) => {
  const url = req.url.split('?')[0];
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    if (url === '/') return send(res, 200, { success: true, service: 'whatsapp', port });
    if (url === '/api/whatsapp/start-session') {
      if (!session) openSession();
      else if (session.state !== 'connected') scanLater();
      return send(res, 200, status());
    }
    if (url === '/api/whatsapp/status/default') return send(res, 200, status());
    if (url === '/api/whatsapp/delete-session') {
      closeSession();
      try { fs.unlinkSync(pairingFile); } catch (e) { }
      console.log('[whatsapp] session deleted');
      openSession();
      return send(res, 200, { success: true, message: 'Session deleted' });
    }
    if (url === '/api/whatsapp/send-message' && req.method === 'POST') return sendMessage(body, res);
    send(res, 404, { success: false, message: 'Not found: ' + req.method + ' ' + url });
  });
});

server.listen(port, () => console.log('[whatsapp] service stand-in on port ' + port));
