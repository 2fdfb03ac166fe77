'use strict';
// Giao diện DALLELIA Recorder: mọi lời gọi /api/app mang UI token (tiêu đề x-ui, hoặc ?ui= với liên kết tệp).
const UI = document.querySelector('meta[name="dallelia-ui"]').content;
const $ = id => document.getElementById(id);
const show = msg => { $('err').textContent = msg || ''; };

async function api(method, url, body) {
  try {
    const r = await fetch(url, { method, headers: { 'x-ui': UI, 'content-type': 'application/json' },
      body: method === 'GET' ? undefined : JSON.stringify(body || {}) });
    const text = await r.text();
    let j = null; try { j = text ? JSON.parse(text) : null; } catch { }
    if (!r.ok || (j && j.error)) { show((j && j.error) || 'Lỗi HTTP ' + r.status); return null; }
    return j;
  } catch (e) { show('Không kết nối được: ' + e.message); return null; }
}

function row(tbody, cells) {
  const tr = document.createElement('tr');
  for (const c of cells) {
    const td = document.createElement('td');
    if (c instanceof Node) td.append(c); else td.textContent = c ?? '';
    tr.append(td);
  }
  tbody.append(tr);
  return tr;
}

function button(label, onClick) {
  const b = document.createElement('button'); b.textContent = label; b.addEventListener('click', onClick); return b;
}

function link(label, href) {
  const a = document.createElement('a'); a.textContent = label; a.href = href; a.target = '_blank'; return a;
}

const licenseText = l => (l.valid ? 'Hợp lệ' : 'Chưa hợp lệ') + ` · ${l.kind}` + (l.exp ? ` · hạn ${l.exp} (còn ${l.days_left} ngày)` : '')
  + (l.code ? ` · ${l.code}` : '') + (l.message ? `\n${l.message}` : '') + `\nMã máy: ${l.fingerprint}`;

// ── Tổng quan, cấu hình, cập nhật
async function info() {
  const j = await api('GET', '/api/app/info'); if (!j) return;
  const dl = $('info'); dl.replaceChildren();
  for (const [k, v] of [
    ['Phiên bản', `${j.version} (build ${j.build})`], ['Thiết bị', `${j.device} · khoá ${j.key}`],
    ['Bộ máy ghi', j.engine.kind + (j.engine.alive ? '' : ' (chưa chạy)') + (j.engine.restarts ? ` · khởi động lại ${j.engine.restarts} lần` : '')],
    ['Thư mục lưu', `${j.output} · còn trống ${j.free_gb} GB`], ['Bản quyền', licenseText(j.license).split('\n')[0]],
    ['Kiểm toán', `${j.audit.entries} dòng` + (j.audit.first_bad ? ` · chuỗi gãy tại ${j.audit.first_bad}` : ' · chuỗi nguyên vẹn')],
    ['Cập nhật', `${j.update.state}` + (j.update.message ? ` · ${j.update.message}` : '')]]) {
    const dt = document.createElement('dt'); dt.textContent = k;
    const dd = document.createElement('dd'); dd.textContent = v;
    dl.append(dt, dd);
  }
  if (document.activeElement !== $('settings')) $('settings').value = JSON.stringify(j.settings, null, 2);
  $('license').textContent = licenseText(j.license);
  $('update').textContent = `Trạng thái: ${j.update.state}` + (j.update.progress ? ` · ${j.update.progress}%` : '')
    + (j.update.latest ? ` · bản mới nhất ${j.update.latest}` : '') + (j.update.message ? `\n${j.update.message}` : '')
    + (j.update.checked ? `\nKiểm tra lúc ${j.update.checked}` : '');
}

$('saveSettings').addEventListener('click', async () => {
  let s; try { s = JSON.parse($('settings').value); } catch (e) { show('Cấu hình không phải JSON hợp lệ: ' + e.message); return; }
  if (await api('PUT', '/api/app/settings', s)) { show(''); info(); }
});
$('updateCheck').addEventListener('click', async () => {
  const j = await api('POST', '/api/app/update/check'); if (!j) return;
  show(j.ok ? '' : j.message); info();
});
$('updateApply').addEventListener('click', async () => {
  const j = await api('POST', '/api/app/update/apply'); if (!j) return;
  show(j.ok ? '' : 'Chưa có bản cập nhật sẵn sàng để cài (' + j.state + ')'); info();
});

// ── Ghi hình
async function sources() {
  const j = await api('GET', '/api/app/sources'); if (!j) return;
  const sel = $('source'); sel.replaceChildren();
  for (const [type, list, label] of [['display', j.displays, 'Màn hình'], ['window', j.windows, 'Cửa sổ']]) {
    for (const s of list || []) {
      const o = document.createElement('option');
      o.value = JSON.stringify({ type, id: String(s.id), name: s.name }); o.textContent = `${label}: ${s.name}`;
      sel.append(o);
    }
  }
}

let lastStatus = null;
async function live() {
  const j = await api('GET', '/api/app/record/state'); if (!j) return;
  const s = j.session;
  $('live').textContent = s
    ? `${s.id} · ${s.title} · ${s.status}${s.error ? ' · ' + s.error : ''}\nThời gian ${s.elapsed} s · khung hình ${s.frames} · ${s.markers.length} mốc`
      + s.markers.map(m => `\n  ${m.t} s · ${m.label}`).join('')
    : 'Chưa có phiên quay';
  if (s && s.status !== lastStatus && (s.status === 'done' || s.status === 'failed')) { library(); info(); }
  lastStatus = s && s.status;
}

for (const b of document.querySelectorAll('[data-rec]')) {
  b.addEventListener('click', async () => {
    const cmd = b.dataset.rec;
    const body = cmd !== 'start' ? {} : { kind: $('kind').value, title: $('title').value, reference: $('reference').value,
      station: $('station').value, source: $('source').value ? JSON.parse($('source').value) : null };
    if (await api('POST', '/api/app/record/' + cmd, body)) show('');
    live();
  });
}
$('marker').addEventListener('click', async () => {
  if (await api('POST', '/api/app/record/marker', { label: $('markerLabel').value })) { show(''); $('markerLabel').value = ''; }
  live();
});

// ── Thư viện
async function library() {
  const j = await api('GET', '/api/app/recordings'); if (!j) return;
  const tb = $('library'); tb.replaceChildren();
  const q = '?ui=' + encodeURIComponent(UI);
  for (const e of j.items) {
    const base = '/api/app/recordings/' + encodeURIComponent(e.id);
    let thumb = '';
    if (e.has_thumb) { thumb = document.createElement('img'); thumb.src = base + '/thumb' + q; thumb.alt = ''; }
    const result = document.createElement('div');
    const actions = document.createElement('span');
    actions.append(
      link('Video', base + '/video' + q), ' ', link('Chứng nhận', base + '/certificate' + q), ' ',
      button('Xác minh', async () => {
        const v = await api('POST', base + '/verify');
        if (v) result.textContent = (v.ok ? '✔ ' : '✘ ') + v.reason;
      }), ' ',
      button('Xoá', async () => {
        if (confirm(`Xoá bản quay "${e.title}"? Video và chứng nhận sẽ bị xoá khỏi ổ.`) && await api('DELETE', base)) library();
      }), ' ',
      button('Hiện trong thư mục', async () => {
        const r = await api('POST', base + '/reveal');
        if (r && !r.ok) show('Chỉ mở được thư mục trên Windows');
      }), result);
    row(tb, [thumb, `${e.title}${e.exists ? '' : ' (mất tệp)'}${e.partial ? ' (dở dang)' : ''}`, e.started,
      `${e.duration_s} s`, `${(e.size / 1048576).toFixed(1)} MB`, (e.sha256 || '').slice(0, 16) + '…', actions]);
  }
}
$('refreshLib').addEventListener('click', library);
$('openOutput').addEventListener('click', async () => {
  const r = await api('POST', '/api/app/output/open');
  if (r) $('libMsg').textContent = r.ok ? '' : 'Thư mục lưu: ' + r.output;
});

// ── Bản quyền
async function license(url, body) {
  const j = await api('POST', url, body);
  if (j) { show(''); $('license').textContent = licenseText(j); }
}
$('activate').addEventListener('click', () => license('/api/app/license/activate', { code: $('token').value }));
$('licenseCheck').addEventListener('click', () => license('/api/app/license/check'));

// ── Liên kết ngoài
async function linkView(j) {
  j = j || await api('GET', '/api/app/link'); if (!j) return;
  $('linkBase').textContent = j.base; $('linkKey').textContent = j.api_key; $('linkSecret').textContent = j.webhook_secret;
  $('linkEnabled').checked = j.enabled; $('linkManual').checked = j.webhook_manual; $('linkWebhook').value = j.webhook_url;
}
$('saveLink').addEventListener('click', async () => {
  const j = await api('PUT', '/api/app/link', { enabled: $('linkEnabled').checked, webhook_url: $('linkWebhook').value,
    webhook_manual: $('linkManual').checked, rotate_key: $('rotateKey').checked, rotate_secret: $('rotateSecret').checked });
  if (!j) return;
  show(''); $('rotateKey').checked = $('rotateSecret').checked = false; linkView(j.link);
});
$('testLink').addEventListener('click', async () => {
  const j = await api('POST', '/api/app/link/test');
  if (j) show(j.ok ? '' : j.code === 0 ? 'Chưa đặt địa chỉ webhook' : 'Gửi thử không thành công');
  packets();
});
let since = 0;
async function packets() {
  const j = await api('GET', '/api/app/link/packets?since=' + since); if (!j) return;
  for (const p of j.items) {
    const tr = row($('packets'), [p.seq, p.at, p.dir, p.title, p.status]);
    $('packets').prepend(tr);
    since = Math.max(since, p.seq);
  }
}

// ── Kiểm toán
async function audit() {
  const j = await api('GET', '/api/app/audit'); if (!j) return;
  $('auditVerify').textContent = `${j.verify.entries} dòng hợp lệ` + (j.verify.firstBad ? ` · chuỗi gãy tại dòng lúc ${j.verify.firstBad}` : ' · chuỗi băm nguyên vẹn');
  const tb = $('audit'); tb.replaceChildren();
  for (const r of j.entries) row(tb, [r.at, r.ev, JSON.stringify(r.data)]);
}

info(); sources(); live(); library(); linkView(); packets(); audit();
setInterval(live, 1000);
setInterval(() => { packets(); audit(); }, 5000);
setInterval(info, 15000);
