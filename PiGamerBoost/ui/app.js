// لوحة التحكم: كل قسم بيكلّم مسارات /api/ بتاعته ويعرض الرد، والغلط بيظهر في سطر الغلط بتاع القسم.
const T = new URLSearchParams(location.search).get('t') || '';
const $ = id => document.getElementById(id);
const E = {}; // غلطات كل قسم حسب المسار
let S = {}, cur = 'home', sess = null, shared = '';

const esc = s => String(s == null ? '' : s).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const when = t => t ? new Date(t).toLocaleString('ar-EG-u-nu-latn') : '';
const num = v => typeof v == 'number' ? Math.round(v * 10) / 10 : v;

async function api(path, body, raw) {
  const o = { headers: { 'X-Boost-Token': T } }, p = path.split('?')[0];
  if (body !== undefined) { o.method = 'POST'; o.body = raw ? body : JSON.stringify(body); }
  let r;
  try { r = await fetch('/api/' + path, o); }
  catch (x) { throw { p, m: '\u2066/api/' + p + '\u2069: البرنامج ماردّش (الطلب وقع)' }; }
  if (!r.ok) throw { p, m: '\u2066/api/' + p + '\u2069: ' + r.status + ' ' + (r.status == 404 ? 'مفيش رد' : await r.text()) };
  for (const s in E) delete E[s][p];
  errs();
  return r.json();
}
async function act(sec, fn) {
  try { await fn(); if (E[sec]) delete E[sec]['?']; }
  catch (x) { (E[sec] = E[sec] || {})[x.p || '?'] = x.m || ('حصلت مشكلة: ' + x.message); }
  errs();
}
function errs() {
  for (const s of document.querySelectorAll('section'))
    s.querySelector('.err').textContent = Object.values(E[s.id] || {}).join(' — ');
}

// أسماء الحقول بالعربي
const K = {
  cpu: 'المعالج', gpu: 'كارت الشاشة', version: 'النسخة', admin: 'مسؤول',
  gainedMb: 'اتوفر (ميجا)', freedMb: 'اتمسح (ميجا)', files: 'ملفات', name: 'الاسم', from: 'من', boost: 'بوست',
  enabled: 'شغال', apps: 'برامج اتهدّت', services: 'خدمات اتوقفت', sent: 'اتبعت', lost: 'ضاع', ping: 'البنج (مللي)', jitter: 'التذبذب (مللي)',
  active: 'وضع الماتش شغال', minutes: 'الدقايق', frontMinutes: 'دقايق قدامك', fpsAvg: 'متوسط الفريمات', fpsLow: 'أقل فريمات', fpsHigh: 'أعلى فريمات',
  tempMax: 'أعلى حرارة', tempAvg: 'متوسط الحرارة', gpuAvg: 'كارت الشاشة %', cpuAvg: 'المعالج %', ramMax: 'أعلى رام %', ramAvg: 'متوسط الرام %',
  pingAvg: 'متوسط البنج', pingLost: 'بنج ضاع', pingSpikes: 'قفزات البنج', hitches: 'تقطيعات', worstMs: 'أسوأ تقطيعة (مللي)', game: 'اللعبة',
  on: 'شغالة', dev: 'وضع التطوير', style: 'الأسلوب', keys: 'الاختصارات متسجلة', used: 'ترجمات اتستخدمت', calls: 'طلبات', auto: 'تلقائي', shown: 'آخر ترجمة',
  fromMemory: 'من الذاكرة', names: 'أسماء محفوظة', memory: 'ترجمات محفوظة للعبة', fullscreen: 'لعبة ملء الشاشة', chat: 'ترجمة الشات',
  chatNote: 'ملاحظة الشات', replyNote: 'ملاحظة الرد', chatRegion: 'مكان الشات', screen: 'ترجمة الشاشة', screens: 'شاشات اتترجمت',
  screenNote: 'ملاحظة الشاشة', region: 'مكان الكلام', own: 'مكان خاص باللعبة', ms: 'الوقت (مللي)',
  firstMs: 'أول حتة (مللي)', cached: 'من الكاش', ocr: 'الكلام اللي اتقرا', latest: 'آخر نسخة', available: 'فيه جديد', ready: 'جاهز يتركب',
  notes: 'الجديد', wifi: 'واي فاي', mbps: 'السرعة (ميجابت)', signal: 'الإشارة %', channel: 'القناة', band: 'النطاق (جيجاهرتز)',
  needRamGb: 'الرام المطلوبة', recRamGb: 'الرام المستحسنة', needDiskGb: 'المساحة المطلوبة', haveRamGb: 'الرام عندك', freeGb: 'المساحة الفاضية',
  plan: 'الباقة', cap: 'الحد اليومي',   seconds: 'المدة', front: 'قدامك', fps: 'الفريمات', home: 'للراوتر', world: 'للنت', card: 'كارت النت', currentIp: 'الـ DNS الحالي', canUndo: 'ينفع يرجع'
};
const val = v => v === true ? 'أيوه' : v === false ? 'لأ' : v == null || v === '' ? '—' : Array.isArray(v) ? v.map(val).join('، ')
  : typeof v == 'object' ? Object.keys(v).map(k => (K[k] || k) + ': ' + val(v[k])).join('، ') : String(num(v));
const kv = (o, keys) => '<table>' + (keys || Object.keys(o)).filter(k => o[k] !== undefined)
  .map(k => '<tr><th>' + esc(K[k] || k) + '</th><td>' + esc(val(o[k])) + '</td></tr>').join('') + '</table>';
// جدول: cols = [[العنوان، دالة بترجع HTML للصف]]
const table = (rows, cols) => !rows || !rows.length ? '<p class="muted">مفيش حاجة</p>' :
  '<table><tr>' + cols.map(c => '<th>' + c[0] + '</th>').join('') + '</tr>' +
  rows.map((r, i) => '<tr>' + cols.map(c => '<td>' + c[1](r, i) + '</td>').join('') + '</tr>').join('') + '</table>';
const box = (t, v) => '<div>' + t + '<b>' + esc(v) + '</b></div>';
const btn = (a, t, d) => '<button data-a="' + a + '"' + (d != null ? ' data-v="' + esc(d) + '"' : '') + '>' + t + '</button>';
const img = u => u ? '<img class="cover" src="' + esc(u) + '" onerror="this.hidden=1">' : '';
const say = (id, t, bad) => { $(id).innerHTML = '<span class="' + (bad ? 'warn' : 'ok') + '">' + esc(t) + '</span>'; };

// الرئيسية
async function stats() {
  const s = await api('stats');
  $('stats').innerHTML = box('المعالج', Math.round(s.cpu) + '%') + box('الرام', Math.round(s.ramPct) + '% (' + num(s.ramUsedGb) + ' جيجا)') +
    box('حرارة كارت الشاشة', s.temp < 0 ? 'مش معروفة' : Math.round(s.temp) + '°') + box('اللعبة', s.game || 'مفيش') + box('وضع الماتش', s.manual ? 'شغال' : 'مقفول');
  const n = s.session;
  $('live').innerHTML = n ? '<h3>الجلسة دلوقتي</h3>' + kv({ seconds: Math.floor(n.seconds / 60) + ':' + String(n.seconds % 60).padStart(2, '0'), boost: n.boost,
    front: n.front, fps: n.fps < 0 ? 'مش متاح' : n.fps, fpsAvg: n.fpsAvg, fpsLow: n.fpsLow, fpsHigh: n.fpsHigh, hitches: n.hitches, tempMax: n.tempMax })
    : '';
}
const LA = { boost: 'بوست', clean: 'تنظيف', 'dns-set': 'غيّرنا الـ DNS', 'dns-undo': 'رجّعنا الـ DNS', match: 'جهّزنا للماتش', 'match-end': 'خلص الماتش',
  'net-stop': 'وقّفنا برنامج من النت', game: 'لعبة اشتغلت', startup: 'بدء التشغيل', arabic: 'ركّبنا التعريب', 'arabic-remove': 'شلنا التعريب' };
async function home() {
  await stats();
  await log();
}
async function log() {
  const l = await api('log');
  $('log').innerHTML = table(l.slice(0, 40), [['الوقت', r => esc(when(r.time))], ['إيه اللي حصل', r => esc(LA[r.action] || r.action)],
    ['التفاصيل', r => esc(val(Object.fromEntries(Object.entries(r).filter(e => e[0] != 'time' && e[0] != 'action'))))]]);
}

// الألعاب
async function games() {
  const l = await api('games');
  $('gameList').innerHTML = table(l, [
    ['', g => img(g.cover ? '/cover?t=' + T + '&id=' + encodeURIComponent(g.id) : g.coverUrl)],
    ['اللعبة', g => esc(g.name)], ['المتجر', g => esc(g.store)], ['الحجم', g => g.sizeGb + ' جيجا'],
    ['بوست', g => '<input type="checkbox" data-a="gboost" data-v="' + esc(g.id) + '"' + (g.boost ? ' checked' : '') + '>'],
    ['', g => btn('launch', 'شغّل', g.id)], ['التعريب', g => '<span id="ar-' + esc(g.id) + '">...</span>']]);
  for (const g of l) arabic(g.id);
}
const AW = { ok: '', sha: 'الملف اللي نزل مش سليم', path: 'الملف فيه مسار برة فولدر اللعبة', game: 'اللعبة مش موجودة', net: 'مقدرناش نوصل للسيرفر' };
async function arabic(id, out) {
  const c = $('ar-' + id);
  await act('games', async () => {
    const a = await api('arabic?id=' + encodeURIComponent(id));
    c.innerHTML = (out ? out + '<br>' : '') + (a.installed ? 'متركب (نسخة ' + esc(a.installed) + ') ' + btn('arRemove', 'شيل التعريب', id)
      : a.available ? 'متاح نسخة ' + esc(a.version) + (a.size ? ' (' + (a.size < 1048576 ? Math.ceil(a.size / 1024) + ' كيلو' : num(a.size / 1048576) + ' ميجا') + ')' : '') + ' ' + btn('arInstall', 'ركّب التعريب', id)
      : 'مفيش تعريب لسه') + ' ' + btn('arVote', 'اطلب تعريب', id) + ' <span class="muted">' + (a.votes || 0) + ' طلب</span>';
  });
}

// الجلسات
async function sessions() {
  const r = await api('sessions');
  $('sessNote').textContent = r.admin ? '' : 'الفريمات بتتسجل بس لما البرنامج يشتغل كمسؤول';
  $('sessList').innerHTML = table(r.items, [['اليوم', s => esc(when(s.start))], ['اللعبة', s => esc(s.game)], ['الدقايق', s => s.minutes],
    ['الفريمات', s => s.fpsAvg || '—'], ['أعلى حرارة', s => s.tempMax ? s.tempMax + '°' : '—'], ['البنج', s => s.pingAvg || '—'],
    ['بوست', s => val(s.boost)], ['', (s, i) => btn('sessOpen', 'افتح', i)]]);
  sessions.items = r.items;
}
function showSess(s) {
  sess = s; shared = '';
  $('sessOne').innerHTML = '<h3>' + esc(s.game) + ' — ' + esc(when(s.start)) + '</h3>' +
    kv(s, ['minutes', 'frontMinutes', 'boost', 'fpsAvg', 'fpsLow', 'fpsHigh', 'hitches', 'worstMs', 'tempMax', 'tempAvg', 'gpuAvg', 'cpuAvg', 'ramMax', 'ramAvg', 'pingAvg', 'pingLost', 'pingSpikes']) +
    '<canvas id="cardC" width="600" height="315"></canvas>' + btn('share', 'احفظ الكارت') + ' ' + btn('shareShow', 'وريهولي في الفولدر') + ' <span id="shareOut"></span>';
  const c = $('cardC').getContext('2d'), acc = getComputedStyle(document.body).getPropertyValue('--acc').trim();
  c.fillStyle = '#12151b'; c.fillRect(0, 0, 600, 315);
  c.fillStyle = acc; c.fillRect(0, 0, 600, 8);
  c.direction = 'rtl'; c.textAlign = 'right'; c.fillStyle = '#fff';
  c.font = 'bold 34px sans-serif'; c.fillText(s.game || '', 570, 70);
  c.font = '26px sans-serif'; c.fillStyle = '#cfd6e2';
  c.fillText('لعبت ' + s.minutes + ' دقيقة', 570, 130);
  c.fillText(s.fpsAvg ? 'متوسط ' + s.fpsAvg + ' فريم' + (s.fpsLow ? ' (أقل ' + s.fpsLow + ')' : '') : 'الفريمات مااتسجلتش', 570, 180);
  if (s.tempMax) c.fillText('أعلى حرارة ' + s.tempMax + '°', 570, 230);
  c.fillStyle = acc; c.font = '20px sans-serif'; c.fillText('بوست الألعاب', 570, 290);
}

// الشبكة
async function netuse() {
  const r = await api('netuse');
  $('nu').innerHTML = !r.ready ? '<p class="muted">بنقيس... دوس «قيس» تاني بعد ثانيتين</p>' :
    '<p>نازل ' + r.down + ' م.ب/ث — طالع ' + r.up + ' م.ب/ث' + (r.unknown ? ' — مش معروف ' + r.unknown : '') + (r.exact ? '' : ' <span class="muted">(تقريبي)</span>') + '</p>' +
    table(r.items, [['البرنامج', i => esc(i.name)], ['الملف', i => esc(i.exe)], ['م.ب/ث', i => i.mbps], ['اتصالات', i => i.conns],
      ['', i => i.canStop ? btn('nuStop', 'وقّفه', i.exe) : '']]);
}
const DW = { unknown: 'سيرفر مش معروف', admin: 'محتاج تشغيل البرنامج كمسؤول', nocard: 'ملقيناش كارت نت', nothing: 'مفيش إعداد قديم محفوظ', badfile: 'الملف المحفوظ بايظ' };
const why = (r, map) => r.ok ? 'تمام' : 'مانفعش: ' + (map[r.why] || r.why || r.err || '');
async function dns() {
  const r = await api('dns');
  $('dns').innerHTML = kv(r, ['card', 'currentIp', 'auto', 'admin', 'canUndo']) + table(r.items, [['السيرفر', i => esc(i.name)], ['العنوان', i => esc(i.ip)],
    ['السرعة', i => i.ms < 0 ? 'مردّش' : i.ms + ' مللي'], ['', i => i.current ? '<span class="ok">شغال دلوقتي</span>' : i.id ? btn('dnsSet', 'استخدمه', i.id) : '']]);
}
const pings = p => p ? (p.ping != null ? p.ping + ' مللي، تذبذب ' + p.jitter : 'مردّش') + ' — ضاع ' + p.lost + ' من ' + p.sent : 'ماخلصش';
async function deep() {
  $('deepOut').innerHTML = '<p class="muted">بنفحص... ده بياخد لحد 20 ثانية</p>';
  const r = await api('netdeep');
  $('deepOut').innerHTML = (Object.keys(r.link).length ? kv(r.link) : '<p class="muted">ملقيناش كارت النت</p>') +
    kv({ home: pings(r.home), world: pings(r.world) }) +
    table(r.centres, [['السيرفرات', c => esc(c.name)], ['الوقت', c => c.ms > 0 ? c.ms + ' مللي' : c.ms < 0 ? 'موصلناش' : 'ماخلصش']]);
}
async function matchState() { const r = await api('match'); $('matchState').textContent = r.active ? 'وضع الماتش شغال' : 'وضع الماتش مقفول'; }
async function usage() {
  const r = await api('usage?days=' + $('days').value);
  $('usageOut').innerHTML = '<p>الإجمالي ' + num(r.totalMb) + ' ميجا في ' + (r.days ? 'آخر ' + r.days + ' يوم' : 'النهارده') + '</p>' +
    table(r.items, [['البرنامج', i => esc(i.name)], ['الملف', i => esc(i.exe)], ['ميجا', i => num(i.mb)]]);
}

// التنظيف
async function disks() {
  $('disks').innerHTML = table(await api('disks'), [['القرص', d => esc(d.name)], ['الحجم', d => d.totalGb + ' جيجا'], ['فاضي', d => d.freeGb + ' جيجا']]);
}

// صحة الجهاز
async function health() {
  const l = await api('health');
  $('checks').innerHTML = table(l, [['', c => '<span class="' + c.state + '">●</span>'], ['', c => '<b>' + esc(c.title) + '</b><br>' + esc(c.text)],
    ['', c => c.link ? btn('hLink', esc(c.label || 'افتح'), c.link) : c.page ? btn('go', esc(c.label || 'افتح'), c.page) : '']]);
  await startup();
}
async function startup() {
  $('startup').innerHTML = table(await api('startup'), [['البرنامج', s => esc(s.name) + (s.machine ? ' <span class="muted">(لكل المستخدمين)</span>' : '')],
    ['الأمر', s => '<span class="muted" dir="ltr">' + esc(s.command) + '</span>'], ['يفتح', s => '<input type="checkbox" data-a="stSet" data-v="' + esc(s.id) + '"' + (s.enabled ? ' checked' : '') + '>']]);
}

// الترجمة
const TW = { empty: 'ملقيناش كلام إنجليزي', link: 'ادخل بحسابك الأول', cap: 'خلصت ترجمات النهارده', ocr: 'ويندوز ناقصه قراية الإنجليزي', off: 'الترجمة مش متاحة دلوقتي', net: 'مقدرناش نوصل للترجمة' };
async function tr() {
  const s = await api('translate');
  $('trState').innerHTML = kv(Object.assign({}, s, { style: OPT.translateStyle[s.style] || s.style }));
  $('chat').hidden = $('testBox').hidden = !s.dev;
}
const trRes = r => (r.text != null ? '<pre>' + esc(r.text) + '</pre>' : '<p class="warn">' + esc(TW[r.why] || r.why || 'مانفعش') + '</p>') +
  kv(r, ['ocr', 'cached', 'ms', 'firstMs']);

// الحساب والمتجر
let poll = 0;
async function acct(fresh) {
  const a = await api('account' + (fresh ? '?fresh=1' : ''));
  $('acctState').innerHTML = (a.linked ? '<p class="ok">حسابك مربوط: ' + esc(a.name) + '</p>' +
    kv({ plan: a.plan == 'free' ? 'مجانية' : a.plan, used: a.used, cap: a.cap }) : '<p class="muted">حسابك مش مربوط</p>') +
    (a.code ? '<p>افتح <a href="' + esc(a.url) + '" target="_blank">صفحة الربط</a> ووافق على الكود <b>' + esc(a.code) + '</b> — مستنيين...</p>' : '');
  clearTimeout(poll);
  if (a.code && cur == 'acct') poll = setTimeout(() => act('acct', () => acct(true)), 3000);
}
async function store() {
  const l = await api('store');
  acct.shop = l.length ? new URL(l[0].url).origin + '/shop' : ''; // المتجر على سيرفر المنتجات
  $('store').innerHTML = table(l, [['', p => img(p.image)], ['المنتج', p => esc(p.name)],
    ['السعر', p => esc(p.price)], ['', p => btn('open', 'افتح', p.url)]]);
}

// التحديث والفريمات
async function upd(r) {
  r = r || await api('update');
  $('updState').innerHTML = kv(r, ['version', 'latest', 'available', 'ready', 'notes']);
}
const FS = { off: 'مقفول', on: 'شغال', admin: 'محتاج تشغيل البرنامج كمسؤول', failed: 'مقدرناش نشغّل عدّاد الفريمات' };
async function fps() {
  const r = await api('fps');
  $('fps').innerHTML = '<p>العدّاد: ' + esc(FS[r.state] || r.state) + '</p>' + table(r.top, [['البرنامج', p => esc(p.name)], ['رقمه', p => p.pid], ['فريم/ث', p => p.fps]]);
}

// الإعدادات
const L = {
  autoGame: 'بوست لوحده لما لعبة تشتغل', skipNext: 'اللعبة الجاية من غير بوست', highPerf: 'خطة طاقة «أعلى أداء» وقت اللعب', gamePriority: 'أولوية عالية للعبة',
  calmApps: 'هدّي البرامج اللي في الخلفية', pauseServices: 'وقّف خدمات بتتقّل الألعاب', gpuHigh: 'كارت الشاشة القوي للعبة', autoRam: 'فضّي الرام لوحدها',
  autoRamPct: 'لما الرام توصل (%)', closeToTray: 'قفل الصفحة يسيب البرنامج جنب الساعة', startWithWindows: 'يفتح مع ويندوز', alwaysAdmin: 'يشتغل كمسؤول دايماً',
  taskAtLogon: 'مهمة المسؤول بتفتح مع ويندوز', overlay: 'اللوحة الصغيرة جوه اللعبة', overlayFps: 'رقم الفريمات في اللوحة (وإلا رسم)', overlayPos: 'مكان اللوحة',
  dataUsage: 'سجّل استهلاك النت', weekRecap: 'ملخص كل أسبوع', autoUpdate: 'حدّث لوحده', theme: 'اللون', motion: 'حركة', sounds: 'أصوات', welcomed: 'شاف الترحيب',
  translate: 'الترجمة', translateScreen: 'ترجمة الشاشة كلها', translateChat: 'ترجمة الشات', translateStyle: 'أسلوب الترجمة', translateSize: 'حجم خط الترجمة',
  translatePos: 'مكان الترجمة', translateBack: 'خلفية غامقة ورا الترجمة'
};
const OPT = {
  theme: { cyan: 'سماوي', violet: 'بنفسجي', green: 'أخضر', orange: 'برتقاني', red: 'أحمر', rank: 'دهبي' }, translateStyle: { masri: 'مصري', fusha: 'فصحى' },
  translatePos: { near: 'جنب الكلام', bottom: 'تحت الشاشة' }, overlayPos: { 0: 'فوق يمين', 1: 'فوق شمال', 2: 'تحت يمين', 3: 'تحت شمال' }
};
const RANGE = { autoRamPct: [60, 95], translateSize: [11, 32] };
async function settings(r) {
  S = r || await api('settings');
  document.body.className = S.theme == 'cyan' ? '' : S.theme;
  $('welcome').hidden = S.welcomed !== false;
  $('setList').innerHTML = table(Object.keys(S), [['', k => esc(L[k] || k)], ['', k => {
    const v = S[k], a = ' data-a="set" data-v="' + k + '"' + (k == 'taskAtLogon' ? ' disabled' : '');
    if (typeof v == 'boolean') return '<input type="checkbox"' + a + (v ? ' checked' : '') + '>';
    if (OPT[k]) return '<select' + a + '>' + Object.keys(OPT[k]).map(o => '<option value="' + o + '"' + (String(v) == o ? ' selected' : '') + '>' + OPT[k][o] + '</option>').join('') + '</select>';
    const g = RANGE[k] || [0, 100];
    return '<input type="number" min="' + g[0] + '" max="' + g[1] + '" value="' + esc(v) + '"' + a + '>';
  }]]);
}
async function setOne(k, v) {
  const r = await api('settings', { [k]: v });
  const n = r[k];
  await settings(r);
  say('setOut', (L[k] || k) + (n === v ? ': اتحفظ' : ': بقى ' + val(OPT[k] ? OPT[k][n] : n) + ' مش اللي طلبته'), n !== v);
}

// الأزرار
const loaders = {
  home, games, sessions, net: matchState, clean: disks, health, canrun: async () => {}, tr, acct: async () => { await acct(); await store(); },
  upd: async () => { await upd(); await fps(); }, set: () => settings()
};
function show(s) {
  if (!loaders[s]) s = 'home';
  cur = s;
  for (const x of document.querySelectorAll('section')) x.classList.toggle('on', x.id == s);
  for (const b of $('nav').children) b.classList.toggle('on', b.dataset.s == s);
  if (location.hash != '#' + s) history.replaceState(null, '', '#' + s);
  act(s, loaders[s]);
}
const on = (id, sec, fn) => $(id).onclick = () => act(sec, fn);

on('boost', 'home', async () => { const r = await api('boost', {}); say('homeOut', 'اتوفر ' + r.gainedMb + ' ميجا، والرام دلوقتي ' + Math.round(r.ramPct) + '%'); await log(); });
on('elevate', 'home', async () => { const r = await api('elevate', {}); say('homeOut', r.ok ? 'البرنامج شغال كمسؤول أو بيتفتح كمسؤول' : 'ويندوز رفض التشغيل كمسؤول', !r.ok); });
on('quit', 'home', async () => { await api('quit', {}); say('homeOut', 'البرنامج اتقفل'); });
on('gamesLoad', 'games', games);
on('sessLoad', 'sessions', sessions);
on('demo', 'sessions', async () => showSess(await api('sessions/demo')));
on('nuLoad', 'net', netuse);
on('dnsLoad', 'net', async () => { $('dns').innerHTML = '<p class="muted">بنقيس...</p>'; await dns(); });
on('dnsUndo', 'net', async () => { const r = await api('dns', { undo: true }); say('dnsOut', why(r, DW), !r.ok); });
on('deep', 'net', deep);
on('match', 'net', async () => {
  $('matchOut').innerHTML = '<p class="muted">بنجهّز وبنقيس البنج...</p>';
  const r = await api('match', {});
  $('matchOut').innerHTML = kv(r, ['gainedMb', 'apps', 'services', 'ping', 'jitter', 'lost', 'sent', 'active']) +
    (r.hogs.length ? '<p class="warn">بيسحبوا النت: ' + esc(r.hogs.map(h => h.name).join('، ')) + '</p>' : '');
  await matchState();
});
on('matchUndo', 'net', async () => { const r = await api('match/undo', {}); $('matchState').textContent = r.active ? 'وضع الماتش شغال' : 'رجّعنا كل حاجة، وضع الماتش مقفول'; });
on('usage', 'net', usage);
async function scan() {
  $('cats').innerHTML = '<p class="muted">بنفحص...</p>';
  $('cats').innerHTML = table(await api('clean'), [['', c => '<input type="checkbox" value="' + esc(c.id) + '"' + (c.checked ? ' checked' : '') + '>'],
    ['', c => '<b>' + esc(c.name) + '</b><br><span class="muted">' + esc(c.hint) + '</span>'], ['ميجا', c => c.mb], ['ملفات', c => c.files]]);
}
on('scan', 'clean', scan);
on('doClean', 'clean', async () => {
  const ids = [...document.querySelectorAll('#cats input:checked')].map(i => i.value);
  const r = await api('clean', { ids });
  say('cleanOut', 'اتمسح ' + r.freedMb + ' ميجا (' + r.files + ' ملف)');
  await scan(); await disks();
});
on('disksLoad', 'clean', disks);
on('healthLoad', 'health', health);
on('search', 'canrun', async () => {
  $('verdict').innerHTML = '';
  const l = await api('canrun/search?q=' + encodeURIComponent($('q').value));
  $('results').innerHTML = table(l, [['', g => img(g.image)], ['اللعبة', g => esc(g.name)], ['', g => btn('crCheck', 'هتشتغل؟', g.id)]]);
});
const VD = { ok: ['good', 'هتشتغل كويس'], min: ['warn', 'هتشتغل على أقل إعدادات'], no: ['err', 'جهازك أقل من المطلوب'], unknown: ['info', 'مش عارفين نحكم'] };
for (const b of document.querySelectorAll('[data-tr]')) b.onclick = () => act('tr', async () => {
  await api('translate/' + b.dataset.tr, {}); say('trOut', 'اتبعت: ' + b.textContent); setTimeout(() => act('tr', tr), 1500);
});
on('autoOn', 'tr', async () => { await api('translate/auto', { on: true }); say('trOut', 'الترجمة التلقائية اشتغلت'); setTimeout(() => act('tr', tr), 800); });
on('autoOff', 'tr', async () => { await api('translate/auto', { on: false }); say('trOut', 'الترجمة التلقائية اتقفلت'); setTimeout(() => act('tr', tr), 800); });
on('replyGo', 'tr', async () => { await api('translate/reply', { text: $('reply').value }); say('trOut', 'الرد اتحوّل واتنسخ'); setTimeout(() => act('tr', tr), 1500); });
on('tryGo', 'tr', async () => {
  $('tryOut').innerHTML = '<p class="muted">بنترجم...</p>';
  $('tryOut').innerHTML = trRes(await api('translate/try', { text: $('tryText').value, game: $('tryGame').value || null })); await tr();
});
on('testGo', 'tr', async () => {
  const r = await api('translate/test', { file: $('testFile').value, out: $('testOutF').value });
  $('testOut').innerHTML = r.ok ? trRes(r) : '<p class="warn">الصورة مش موجودة</p>';
});
on('acctFresh', 'acct', () => acct(true));
on('link', 'acct', async () => { await api('account/start', {}); await acct(); });
on('cancel', 'acct', async () => { await api('account/cancel', {}); await acct(); say('acctOut', 'الربط اتلغى'); });
on('unlink', 'acct', async () => { await api('account/unlink', {}); await acct(); say('acctOut', 'الحساب اتفصل'); });
on('shop', 'acct', async () => { const r = await api('shop', { url: acct.shop || '' }); say('acctOut', r.ok ? 'المتجر اتفتح' : 'مقدرناش نفتح المتجر', !r.ok); });
on('updCheck', 'upd', async () => { const r = await api('update/check', {}); await upd(r); say('updOut', r.ready ? 'التحديث نزل وجاهز يتركب' : r.available ? 'فيه تحديث' : 'إنت على آخر نسخة'); });
on('updApply', 'upd', async () => { const r = await api('update/apply', {}); say('updOut', r.result == 'started' ? 'التحديث بيتركب والبرنامج هيفتح تاني' : 'مفيش تحديث جاهز', r.result != 'started'); });
on('fpsLoad', 'upd', fps);
on('preview', 'set', async () => { await api('overlay/preview', {}); say('setOut', 'اللوحة ظاهرة 5 ثواني'); });
on('notify', 'set', async () => { await api('notify/test', {}); say('setOut', 'الإشعار اتبعت'); });
$('welcomeOk').onclick = () => act('home', async () => settings(await api('settings', { welcomed: true })));
$('close').onclick = () => act(cur, async () => {
  if (!S.closeToTray) await api('quit', {});
  $('msg').textContent = S.closeToTray ? 'البرنامج لسه شغال جنب الساعة. تقدر تقفل الصفحة.' : 'البرنامج اتقفل. تقدر تقفل الصفحة.';
  window.close();
});
$('nav').onclick = e => e.target.dataset.s && show(e.target.dataset.s);
onhashchange = () => show(location.hash.slice(1));

// الأزرار اللي جوه الجداول
document.addEventListener('click', e => {
  const b = e.target.closest('button[data-a]');
  if (!b) return;
  const v = b.dataset.v, a = b.dataset.a;
  const F = {
    launch: ['games', async () => { const r = await api('launch', { id: v }); b.textContent = r.ok ? 'اشتغلت' : 'مااشتغلتش'; }],
    arInstall: ['games', async () => { const r = await api('arabic/install', { id: v }); await arabic(v, r.ok ? 'اتركب' : 'مانفعش: ' + (AW[r.why] || r.why)); }],
    arRemove: ['games', async () => { const r = await api('arabic/remove', { id: v }); await arabic(v, r.ok ? 'اتشال' : 'مانفعش: ' + (AW[r.why] || r.why)); }],
    arVote: ['games', async () => { const r = await api('arabic/community', { id: v }); await arabic(v, r.ok ? 'طلبك وصل' : 'مانفعش'); }],
    sessOpen: ['sessions', async () => showSess(sessions.items[v])],
    share: ['sessions', async () => {
      const r = await api('share?name=' + encodeURIComponent(sess.game || ''), $('cardC').toDataURL('image/png').split(',')[1], true);
      shared = r.file; say('shareOut', r.ok ? 'اتحفظ في \u2066' + r.file + '\u2069' : 'مااتحفظش', !r.ok);
    }],
    shareShow: ['sessions', async () => { if (!shared) return say('shareOut', 'احفظ الكارت الأول', true); await api('share/show', { file: shared }); say('shareOut', 'اتفتح الفولدر'); }],
    nuStop: ['net', async () => { const r = await api('netuse/stop', { exe: v }); b.outerHTML = r.ok ? '<span class="ok">اتقفل ' + r.closed + '</span>' : '<span class="warn">' + esc(why(r, {})) + '</span>'; }],
    dnsSet: ['net', async () => { const r = await api('dns', { id: v }); say('dnsOut', why(r, DW), !r.ok); }],
    hLink: ['health', async () => { const r = await api('link', { key: v }); say('healthOut', r.ok ? 'اتفتح' : 'مقدرناش نفتحه', !r.ok); }],
    go: ['health', async () => show(v)],
    crCheck: ['canrun', async () => {
      const r = await api('canrun?appid=' + encodeURIComponent(v)), d = VD[r.verdict] || ['info', r.verdict];
      $('verdict').innerHTML = '<h3>' + esc(r.name) + '</h3><p class="' + d[0] + '">' + d[1] + '</p>' +
        kv(r, ['needRamGb', 'recRamGb', 'haveRamGb', 'needDiskGb', 'freeGb', 'cpu', 'gpu']) +
        '<h3>أقل حاجة</h3><pre dir="ltr">' + esc(r.minimum) + '</pre><h3>المستحسن</h3><pre dir="ltr">' + esc(r.recommended) + '</pre>';
    }],
    open: ['acct', async () => { const r = await api('open', { url: v }); say('acctOut', r.ok ? 'اتفتح' : 'مقدرناش نفتحه', !r.ok); }]
  };
  if (F[a]) act(F[a][0], F[a][1]);
});
document.addEventListener('change', e => {
  const i = e.target, a = i.dataset.a, v = i.dataset.v;
  if (a == 'gboost') act('games', async () => { const r = await api('game/boost', { id: v, on: i.checked }); if (!r.ok) i.checked = !i.checked; });
  if (a == 'stSet') act('health', async () => { const r = await api('startup', { id: v, enabled: i.checked }); if (!r.ok) { i.checked = !i.checked; say('healthOut', 'مقدرناش نغيّره (ممكن محتاج مسؤول)', true); } });
  if (a == 'set') act('set', () => setOne(v, i.type == 'checkbox' ? i.checked : i.type == 'number' || v == 'overlayPos' ? parseInt(i.value, 10) : i.value));
});

act('home', () => settings());
show(location.hash.slice(1) || 'home');
setInterval(() => cur == 'home' && act('home', stats), 2000);
