// Stand-in for the SYNENIA agent engine (commander.mjs), which is another program: a small Node.js
// server with no packages, doing what the supervisor, launcher and tray call on
// http://127.0.0.1:47831. Its settings and tasks live in SYNENIA_DATA/agent-stub.json (written by
// stubs/install.sh) and are read again on every request, so a task added to that file is seen.
import { createServer } from 'node:http';
import { randomBytes, randomInt } from 'node:crypto';
import { existsSync, readFileSync, writeFileSync, unlinkSync } from 'node:fs';
import { hostname, homedir } from 'node:os';
import { basename, dirname, join } from 'node:path';
import { fileURLToPath } from 'node:url';

const port = 47831, origin = `http://127.0.0.1:${port}`;
const version = basename(dirname(fileURLToPath(import.meta.url)));
const data = process.env.SYNENIA_DATA || join(process.cwd(), 'data');
const settingsFile = join(data, 'agent-stub.json');
const runId = randomBytes(8).toString('hex');
const sessions = new Map(), flows = new Map();
let failures = 0, lockedUntil = 0;

const load = () => JSON.parse(readFileSync(settingsFile, 'utf8'));
const save = (s) => writeFileSync(settingsFile, JSON.stringify(s, null, 2));
const token = () => randomBytes(18).toString('base64url');
const pending = (t) => t.state === 'REQUESTED' || t.state === 'REVIEWING';
const needsAck = (a) => (a.kind === 'command' && a.policy === 'development') || (a.kind === 'session' && a.operation === 'input') || a.kind === 'agent';

class Fault extends Error { constructor(status, code, message) { super(message); this.status = status; this.code = code; } }

function send(res, status, body, headers = {}) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', ...headers });
  res.end(JSON.stringify(body));
}

const csrfUntil = (s) => Date.now() + (s.csrfTtlMs || 15 * 60000);

// Opens a session for the PC's account, with the settings the request already loaded.
function signIn(res, s) {
  const sid = token(), csrf = token(), accountKey = s.account;
  sessions.set(sid, { csrf, csrfUntil: csrfUntil(s), until: Date.now() + 24 * 3600000, accountKey });
  send(res, 200, { csrf, accountKey }, { 'Set-Cookie': `sid=${sid}; Path=/; HttpOnly; SameSite=Strict` });
}

function session(req, needCsrf = true) {
  const sid = /(?:^|;\s*)sid=([^;]+)/.exec(req.headers.cookie || '')?.[1];
  const s = sessions.get(sid);
  if (!s || s.until < Date.now()) throw new Fault(401, 'UNAUTHORIZED', '로그인이 필요합니다.');
  const csrf = req.headers['x-synenia-csrf'] || req.headers['x-nolda-csrf'];
  if (needCsrf && (csrf !== s.csrf || s.csrfUntil < Date.now())) throw new Fault(401, 'UNAUTHORIZED', '보안 토큰이 만료되었습니다.');
  return s;
}

function task(s, id, allowed) {
  const t = s.tasks.find((x) => x.id === id);
  if (!t) throw new Fault(404, 'NOT_FOUND', '작업을 찾을 수 없습니다.');
  if (!allowed(t)) throw new Fault(409, 'CONFLICT', '이미 처리된 작업입니다.');
  return t;
}

const routes = {
  'GET /health': (req, res, s) => send(res, 200, { ok: true, version, pid: process.pid, connectState: s.connectState, pendingApprovals: s.tasks.filter(pending).length }),
  'GET /api/info': (req, res, s) => send(res, 200, { connectAvailable: true, setupRequired: !s.setupDone, passwordLogin: !!s.passwordLogin, defaults: { name: hostname(), root: homedir() } }),
  'POST /api/setup': (req, res, s, body) => {
    if (s.setupDone) throw new Fault(409, 'CONFLICT', '이미 설정되었습니다.');
    if (body.code !== s.bootstrapCode) throw new Fault(401, 'UNAUTHORIZED', '설정 코드가 올바르지 않습니다.');
    Object.assign(s, { setupDone: true, name: body.name, roots: body.roots }); save(s);
    if (existsSync(join(data, 'bootstrap.dpapi'))) unlinkSync(join(data, 'bootstrap.dpapi'));
    signIn(res, s);
  },
  'POST /api/desktop-login': (req, res, s, body) => {
    if (body.code !== s.desktopCode) throw new Fault(401, 'UNAUTHORIZED', '로그인 코드가 올바르지 않습니다.');
    signIn(res, s);
  },
  'POST /api/login': (req, res, s, body) => {
    if (lockedUntil > Date.now()) throw new Fault(429, 'RATE_LIMITED', '잠시 후 다시 시도해 주세요.');
    if (body.password !== s.password) {
      if (++failures >= 5) { failures = 0; lockedUntil = Date.now() + 60000; }
      throw new Fault(401, 'UNAUTHORIZED', '비밀번호가 올바르지 않습니다.');
    }
    failures = 0; signIn(res, s);
  },
  'POST /api/session/refresh': (req, res, s) => {
    if (req.headers['x-nolda-refresh'] !== '1') throw new Fault(403, 'FORBIDDEN', '허용되지 않은 요청입니다.');
    const current = session(req, false);
    Object.assign(current, { csrf: token(), csrfUntil: csrfUntil(s), accountKey: s.account });
    send(res, 200, { csrf: current.csrf, accountKey: current.accountKey });
  },
  'POST /api/connect-start': (req, res, s) => {
    session(req);
    // One connect flow at a time: another one can start once the open one is confirmed or expired.
    if (s.connectState !== 'auth_required' || [...flows.values()].some((f) => f.expiresAt > Date.now())) throw new Fault(409, 'CONFLICT', '지금은 PC 연결을 시작할 수 없습니다.');
    const flow = token(), confirm = String(randomInt(10000)).padStart(4, '0'), expiresAt = Date.now() + 5 * 60000;
    flows.set(flow, { confirm, expiresAt });
    send(res, 200, { url: `${process.env.SYNENIA_CONNECT_URL || origin}/connect?flow=${flow}`, confirm, expiresAt });
  },
  'GET /connect': (req, res, s, body, url) => {
    const flow = flows.get(url.searchParams.get('flow'));
    res.writeHead(flow ? 200 : 404, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(flow ? `<!doctype html><meta charset="utf-8"><title>PC 연결</title><h1>확인 번호 ${flow.confirm}</h1>
<form method="post" action="/connect/confirm"><input type="hidden" name="flow" value="${url.searchParams.get('flow')}"><button>이 PC 연결</button></form>` : '연결 요청을 찾을 수 없습니다.');
  },
  'POST /connect/confirm': (req, res, s, body) => {
    const flow = flows.get(body.flow);
    if (!flow || flow.expiresAt < Date.now()) throw new Fault(404, 'NOT_FOUND', '연결 요청이 만료되었습니다.');
    flows.delete(body.flow); s.connectState = 'connected'; save(s);
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!doctype html><meta charset="utf-8"><h1>이 PC가 연결되었습니다.</h1>');
  },
  'GET /api/state': (req, res, s) => { session(req); send(res, 200, { tasks: s.tasks }); },
  'POST /api/review': (req, res, s, body) => {
    session(req);
    const t = task(s, body.id, pending);
    t.state = 'REVIEWING'; save(s); send(res, 200, t);
  },
  'POST /api/approve': (req, res, s, body) => {
    session(req);
    const t = task(s, body.id, (x) => x.state === 'REVIEWING');
    if (needsAck(t.action) && body.acknowledgedUserScope !== true) throw new Fault(409, 'ACK_REQUIRED', '사용자 권한 확인이 필요합니다.');
    const c = body.choice;
    if (c && (c.scope !== t.approvalChoice?.scope || (c.mode !== 'review' && c.acknowledged !== true))) throw new Fault(409, 'CONSENT_REQUIRED', '승인 방식 동의가 필요합니다.');
    Object.assign(t, { state: 'APPROVED', approved: { acknowledgedUserScope: body.acknowledgedUserScope ?? null, choice: c ?? null } });
    save(s); send(res, 200, t);
  },
  'POST /api/cancel': (req, res, s, body) => {
    session(req);
    const t = task(s, body.id, pending);
    t.state = body.reject ? 'REJECTED' : 'CANCELLED'; save(s); send(res, 200, t);
  },
};

createServer((req, res) => {
  let raw = '';
  req.on('data', (chunk) => { raw += chunk; });
  req.on('end', () => {
    const url = new URL(req.url, origin);
    try {
      const route = routes[`${req.method} ${url.pathname}`];
      if (!route) throw new Fault(404, 'NOT_FOUND', '없는 경로입니다.');
      if (req.method === 'POST' && req.headers.origin !== origin) throw new Fault(403, 'FORBIDDEN', '허용되지 않은 출처입니다.');
      const form = (req.headers['content-type'] || '').startsWith('application/x-www-form-urlencoded');
      const body = !raw ? {} : form ? Object.fromEntries(new URLSearchParams(raw)) : JSON.parse(raw);
      route(req, res, load(), body, url);
    } catch (e) {
      send(res, e.status || 500, { error: { code: e.code || 'INTERNAL', message: e.status ? e.message : '요청을 처리하지 못했습니다.' } });
    }
  });
}).listen(port, '127.0.0.1', () => writeFileSync(join(data, 'agent-runtime.json'), JSON.stringify({ pid: process.pid, runId })));

// The supervisor asks for a stop through stop-request.json naming this pid (and this runId).
setInterval(() => {
  try {
    const stop = JSON.parse(readFileSync(join(data, 'stop-request.json'), 'utf8'));
    if (stop.pid === process.pid && (stop.runId == null || stop.runId === runId)) process.exit(0);
  } catch { }
}, 500);
