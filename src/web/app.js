'use strict';
// RenmeLin's page. Everything goes through WebView2's message bridge to MainForm.OnMessage;
// the store's strings are untrusted, so every one of them passes through esc() into HTML.

const bridge = window.chrome?.webview;
const $ = s => document.querySelector(s);
const main = $('#main');

// ------------------------------------------------------------------ helpers

const esc = s => String(s ?? '').replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const enc = encodeURIComponent;
const sym = () => S.storeInfo?.symbol || '$';
const money = v => +v ? esc(sym() + (+v).toFixed(2)) : 'Free';
const price = c => `<span class="price">${money(c.price)}</span>` + (c.was ? ` <s>${money(c.was)}</s>` : '');
// The CSP only lets images come from https: or data:, so anything else gets the colour tile.
const imgUrl = u => /^(https:|data:image\/)/i.test(u || '') ? u : '';
// A colour lands in a style attribute: accept plain colour syntax only.
const colour = c => /^(#[0-9a-f]{3,8}|[a-z]+|(rgb|hsl)a?\([\d\s.,%/]+\))$/i.test(c || '') ? c : 'var(--tile)';
const pic = o => imgUrl(o.thumb) ? `<img class="pic" src="${esc(o.thumb)}" alt="">`
  : `<div class="pic" style="background:${colour(o.color)}"></div>`;
const opts = (list, sel) => list.map(o => `<option value="${esc(o.id)}"${o.id === sel ? ' selected' : ''}>${esc(o.name)}</option>`).join('');
const empty = text => `<p class="muted">${text}</p>`;
const errBox = msg => `<p class="box err">${esc(msg)}</p>`;
const check = (id, label, on) => `<label class="check"><input type="checkbox" data-set="${id}"${on ? ' checked' : ''}> ${label}</label>`;

function when(t, time) {
  const d = new Date(typeof t === 'number' ? (t < 1e12 ? t * 1000 : t) : t);
  return isNaN(d) ? '' : d.toLocaleString(undefined, time ? { dateStyle: 'medium', timeStyle: 'short' } : { dateStyle: 'medium' });
}

function bytes(n) {
  n = +n || 0;
  let i = 0;
  while (n >= 1024 && i < 4) { n /= 1024; i++; }
  return (i ? n.toFixed(1) : n) + ' ' + ['B', 'KB', 'MB', 'GB', 'TB'][i];
}

// https links leave for the browser through the app; anything else is only shown.
const link = (url, text) => /^https:\/\//i.test(url || '')
  ? `<a href="${esc(url)}" data-open="${esc(url)}">${esc(text || url)}</a>` : `<code>${esc(url)}</code>`;

// Cart lines carry only a product id, while the product call takes a slug: remember every card
// seen so the cart can find the tiers of its lines.
const known = {};
function card(c) {
  known[c.id] = c;
  return `<a class="card" href="#product:${enc(c.slug)}">${pic(c)}<span class="name">${esc(c.name)}</span><span>${price(c)}</span></a>`;
}
const cards = list => list?.length ? `<div class="grid">${list.map(card).join('')}</div>` : empty('Nothing here yet.');

// ------------------------------------------------------------------ bridge

const post = m => bridge?.postMessage(m);
const waiting = new Map();
let lastId = 0;

function api(op, args = {}) {
  const id = String(++lastId);
  post({ t: 'api', id, op, args });
  return new Promise((ok, fail) => waiting.set(id, { ok, fail }));
}

function onReply(m) {
  const w = waiting.get(m.id);
  if (!w) return;
  waiting.delete(m.id);
  if (m.ok) return w.ok(m.data);
  const e = new Error(m.error || 'Something went wrong.');
  e.kind = m.kind;
  if (m.kind === 'signin' && route !== 'account') go('account');
  w.fail(e);
}

// For actions whose failure is just told: resolves to null after a toast.
const run = (op, args) => api(op, args).catch(e => { toast(e.message, 'err'); return null; });

function toast(text, kind, page) {
  const d = document.createElement('div');
  d.className = 'toast ' + (kind || '');
  d.textContent = text;
  if (page) d.dataset.go = page;
  const box = $('#toasts');
  box.append(d);
  if (box.children.length > 4) box.firstChild.remove();
  setTimeout(() => d.remove(), 6000);
}

function banner(msg) {
  const b = $('#banner');
  b.hidden = !msg;
  b.innerHTML = msg ? esc(msg) + ' <button class="small" data-act="retry">Retry</button> <a href="#settings">Settings</a>' : '';
}

// ------------------------------------------------------------------ state

let S = { store: '', storeInfo: null, account: null, signin: null, cart: [], code: '', wishlist: [],
  notices: [], unread: 0, installed: {}, downloads: [], settings: {} };

function setState(m) {
  const was = !!S.account;
  S = m;
  document.documentElement.dataset.theme = S.settings.theme || 'auto';
  $('#brand').textContent = $('#brand').title = S.storeInfo?.name || 'RenmeLin';
  $('#acct').textContent = S.account ? S.account.name || S.account.email || 'Account' : 'Sign in';
  for (const [id, n] of [['#unread', S.unread], ['#cartn', S.cart.length]]) {
    $(id).hidden = !n;
    $(id).textContent = n;
  }
  if (route === 'cart') cartTiers();
  // Signing in or out changes what the account pages can load at all.
  if (was !== !!S.account && ['library', 'updates', 'account'].includes(route)) show(true);
  else redraw();
}

// ------------------------------------------------------------------ routing

// A page has load() (its store data, kept in D) and draw() (HTML from D, S and view).
let route = '', arg = '', D = null, view = {}, loaded = false, seq = 0;
// What the user typed in data-keep fields survives redraws from state pushes.
const typed = {};
const val = (id, d) => id in typed ? typed[id] : d ?? '';

function go(page) {
  if (decodeURIComponent(location.hash.slice(1)) === page) show(true);
  else location.hash = enc(page);  // encoded like every href, so decoding never throws
}

function parseHash() {
  const h = decodeURIComponent(location.hash.slice(1)) || 'home', i = h.indexOf(':');
  route = i < 0 ? h : h.slice(0, i);
  arg = i < 0 ? '' : h.slice(i + 1);
  if (!pages[route]) route = 'home';
  for (const a of document.querySelectorAll('header a[data-r]')) a.classList.toggle('on', a.dataset.r === route);
}

async function show(fresh) {
  const my = ++seq, p = pages[route];
  if (fresh) {
    view = {};
    loaded = false;
    for (const k in typed) delete typed[k];
    main.innerHTML = empty('Loading…');
    window.scrollTo(0, 0);
  }
  let data = null;
  try { if (p.load) data = await p.load(); } catch (e) {
    if (my !== seq) return;
    if (fresh) main.innerHTML = errBox(e.message); else toast(e.message, 'err');
    return;
  }
  if (my !== seq) return;  // the user moved on meanwhile
  D = data;
  loaded = true;
  draw();
}

// Patches main towards the new HTML instead of replacing it: download progress redraws several
// times a second, and a fresh DOM would swallow clicks and lose focus and caret.
function draw() {
  const t = document.createElement('template');  // inert: images load only once placed
  t.innerHTML = pages[route].draw();
  kids(main, t.content);
}

function kids(o, n) {
  const oc = [...o.childNodes], nc = [...n.childNodes];
  nc.forEach((c, i) => i < oc.length ? sync(oc[i], c) : o.append(c));
  oc.slice(nc.length).forEach(c => c.remove());
}

function sync(o, n) {
  if (o.nodeName !== n.nodeName) return o.replaceWith(n);
  if (o.nodeType !== 1) { if (o.nodeValue !== n.nodeValue) o.nodeValue = n.nodeValue; return; }
  // Form controls show properties, not attributes, once touched, so equal nodes holding one are
  // gone into too; read them before kids() moves a textarea's text or a select's options out of n.
  const value = 'value' in n ? n.value : null, checked = n.checked, eq = o.isEqualNode(n);
  if (!eq) {
    for (const a of [...o.attributes]) if (!n.hasAttribute(a.name)) o.removeAttribute(a.name);
    for (const a of n.attributes) if (o.getAttribute(a.name) !== a.value) o.setAttribute(a.name, a.value);
  }
  if (!eq || o.querySelector('input,select,textarea')) kids(o, n);
  if (value !== null && o.value !== value) o.value = value;
  if (o.checked !== checked) o.checked = checked;
}
const redraw = () => loaded && draw();

// ------------------------------------------------------------------ pages

const SORTS = [{ id: 'new', name: 'Newest' }, { id: 'price', name: 'Price: low to high' },
  { id: '-price', name: 'Price: high to low' }, { id: 'name', name: 'Name' }];
const B = { q: '', cat: '', sub: '', sort: 'new', free: false, sale: false, page: 1, per: 24 };
const tiers = {};  // product id -> tiers, for the cart's tier choice

const owned = () => api('library').then(r => r.items || []);
function libRow(it, i) {
  const have = S.installed[it.product];
  const job = S.downloads.find(j => j.product === it.product && j.version === it.version && j.state !== 'failed');
  return `<div class="row">${pic(it)}<div class="grow"><b>${esc(it.name)}</b> <span class="muted">${esc(it.tier)} · v${esc(it.version)}</span>
    ${have ? `<div class="muted">Installed: v${esc(have)}${have !== it.version ? ' · <b class="tag">update</b>' : ''}</div>` : ''}
    ${it.key ? `<div>Key <code>${esc(it.key)}</code> <button class="small" data-copy="${esc(it.key)}">Copy</button></div>` : ''}</div>
    ${job ? `<a href="#downloads">${esc(job.state)}${job.size ? ' · ' + Math.floor(100 * job.done / job.size) + '%' : ''}</a>`
      : it.download ? `<button data-act="dl" data-i="${i}">Download${it.download.size ? ' · ' + bytes(it.download.size) : ''}</button>` : ''}</div>`;
}

function dlRow(j) {
  const zip = /\.zip$/i.test(j.file || j.path);
  const btn = (act, label) => `<button data-act="${act}" data-id="${esc(j.id)}">${label}</button>`;
  return `<div class="row">${pic(j)}<div class="grow"><b>${esc(j.name)}</b> <span class="muted">v${esc(j.version)} · ${esc(j.file)}</span>
    <progress max="${+j.size || 1}" value="${+j.done || 0}"></progress>
    <div class="muted">${bytes(j.done)}${j.size ? ' of ' + bytes(j.size) : ''}${j.state === 'running' && j.speed ? ' · ' + bytes(j.speed) + '/s' : ''}
      · <b class="st-${esc(j.state)}">${esc(j.state)}</b>${j.verified ? ' · SHA-256 verified' : ''}${j.extracted ? ' · extracted to <code>' + esc(j.extracted) + '</code>' : ''}</div>
    ${j.error ? `<div class="err">${esc(j.error)}</div>` : ''}</div>
    <div class="btns">${j.state === 'running' || j.state === 'queued' ? btn('pause', 'Pause') : ''}
    ${j.state === 'paused' || j.state === 'failed' ? btn('resume', 'Resume') : ''}
    ${j.state === 'done' ? btn('open', 'Show in folder') + (zip ? btn('extract', 'Extract') : '') : ''}
    ${btn('remove', 'Remove')}${j.state === 'done' ? btn('delete', 'Remove and delete file') : ''}</div></div>`;
}

const pages = {
  home: {
    load: () => api('home'),
    draw() {
      const f = D.flash;
      return (f ? `<section class="flash"><span class="tag">${esc(f.badge || 'Flash sale')}</span>
          <h1>${esc(f.headline || f.name)}</h1><p>${esc(f.label)}
          ${f.code ? ` · code <code>${esc(f.code)}</code> <button class="small" data-copy="${esc(f.code)}">Copy</button>` : ''}
          ${f.ends ? ' · ends ' + esc(when(f.ends, true)) : ''}</p>${cards(f.products)}</section>` : '')
        + `<h2>Featured</h2>${cards(D.featured)}`
        + (D.collections?.length ? `<h2>Collections</h2><div class="chips">${D.collections.map(c =>
          `<a class="chip" href="#collection:${enc(c.slug)}">${esc(c.name)}</a>`).join('')}</div>` : '');
    },
  },

  browse: {
    load: () => api('browse', { ...B }),
    draw() {
      const cats = S.storeInfo?.cats || [], cat = cats.find(c => c.id === B.cat);
      const per = D.per || B.per, last = Math.max(1, Math.ceil(D.total / per)), page = D.page || B.page;
      return `<form class="bar" data-form="search"><input id="q" type="search" data-keep placeholder="Search the store" value="${esc(val('q', B.q))}"><button>Search</button>
        <select data-f="cat"><option value="">All categories</option>${opts(cats, B.cat)}</select>
        ${cat?.subs?.length ? `<select data-f="sub"><option value="">All of ${esc(cat.name)}</option>${opts(cat.subs, B.sub)}</select>` : ''}
        <select data-f="sort">${opts(SORTS, B.sort)}</select>
        <label class="check"><input type="checkbox" data-f="free"${B.free ? ' checked' : ''}> Free</label>
        <label class="check"><input type="checkbox" data-f="sale"${B.sale ? ' checked' : ''}> On sale</label></form>
        <p class="muted">${+D.total || 0} found</p>${cards(D.items)}
        <div class="pager"><button data-act="page" data-n="${page - 1}"${page <= 1 ? ' disabled' : ''}>‹ Previous</button>
        Page ${page} of ${last} <button data-act="page" data-n="${page + 1}"${page >= last ? ' disabled' : ''}>Next ›</button></div>`;
    },
  },

  product: {
    load: () => api('product', { slug: arg }).then(r => { tiers[r.product.id] = r.product.tiers; return r.product; }),
    draw() {
      const p = D, line = S.cart.find(c => c.product === p.id), ts = p.tiers || [];
      const tier = view.tier || line?.tier || ts[0]?.id || '';
      const cats = S.storeInfo?.cats || [], cat = cats.find(c => c.id === p.cat);
      const sub = cat && (cat.subs || []).find(s => s.id === p.sub);
      const wished = S.wishlist.some(w => w.id === p.id);
      return `<div class="product">${pic(p)}<div>
        <h1>${esc(p.name)}</h1>
        <p class="muted">${cat ? esc(cat.name) + (sub ? ' › ' + esc(sub.name) : '') + ' · ' : ''}${p.version ? 'v' + esc(p.version) : ''}</p>
        <p class="big">${price(p)}${p.flash ? ` <span class="tag">${esc(p.flash.label)}</span>` : ''}</p>
        ${ts.map(t => `<label class="tier"><input type="radio" name="tier" value="${esc(t.id)}"${t.id === tier ? ' checked' : ''}>
          ${esc(t.name)} <span class="price">${money(t.price)}</span></label>`).join('')}
        <p class="btns"><button class="primary" data-act="add"${line?.tier === tier ? ' disabled>In your cart' : line ? '>Change tier in cart' : '>Add to cart'}</button>
        <button data-act="wish">${wished ? '♥ On your wishlist' : '♡ Add to wishlist'}</button>
        ${line ? '<a href="#cart">Go to cart</a>' : ''}</p></div></div>
        <p class="pre">${esc(p.description)}</p>
        <h2>Reviews</h2>${(p.reviews || []).map(r => `<div class="review"><span class="stars">${stars(r.stars)}</span> <b>${esc(r.name)}</b>
          <span class="muted">${esc(when(r.at))}</span><p class="pre">${esc(r.text)}</p></div>`).join('') || empty('No reviews yet.')}
        ${S.account ? `<form class="review" data-form="review"><h3>Write a review</h3>
          <select id="stars" data-keep>${[5, 4, 3, 2, 1].map(n => `<option value="${n}"${+val('stars', 5) === n ? ' selected' : ''}>${stars(n)}</option>`).join('')}</select>
          <textarea id="rtext" data-keep rows="3" placeholder="What did you think?">${esc(val('rtext'))}</textarea>
          <button>Post review</button></form>` : '<p class="muted"><a href="#account">Sign in</a> to review games you own.</p>'}`;
    },
  },

  bundles: {
    load: () => api('bundles'),
    draw: () => '<h1>Bundles</h1>' + ((D.items || []).map(b => {
      const apart = (b.products || []).reduce((s, c) => s + (+c.price || 0), 0);
      return `<section><h2>${esc(b.name)} · <span class="price">${money(b.price)}</span>${apart > b.price ? ` <s>${money(apart)}</s>` : ''}</h2>${cards(b.products)}</section>`;
    }).join('') || empty('No bundles right now.')),
  },

  collection: {
    load: () => api('collection', { slug: arg }).then(r => r.collection),
    draw: () => `<h1>${esc(D.name)}</h1>${cards(D.items)}`,
  },

  cart: {
    load: () => { cartTiers(); return api('cart.quote'); },
    draw() {
      const q = D, done = view.done;
      const head = '<h1>Cart</h1>' + (done ? done.free
        ? '<p class="box ok">Done — it is in your <a href="#library">library</a>.</p>'
        : `<p class="box">Finish paying at the store's page: ${link(done.url)}. It shows up in your <a href="#library">library</a> once paid.</p>` : '');
      if (!S.cart.length) return head + empty('Your cart is empty. <a href="#browse">Browse the store</a>.');
      const rows = S.cart.map(c => {
        const l = (q.lines || []).find(x => x.product === c.product), ts = tiers[c.product];
        return `<div class="row"><div class="grow"><b>${esc(c.name || l?.name)}</b></div>
          ${ts?.length ? `<select data-tier="${esc(c.product)}">${opts(ts, c.tier)}</select>` : `<span class="muted">${esc(c.tier)}</span>`}
          <span class="price">${l ? money(l.price) : ''}</span>
          <button data-act="rm" data-id="${esc(c.product)}">Remove</button></div>`;
      }).join('');
      const code = q.code?.code ? `<p class="${q.code.ok ? 'ok' : 'err'}">${esc(q.code.code)}: ${esc(q.code.msg || (q.code.ok ? 'applied' : 'not valid'))}</p>` : '';
      return head + rows + `<form class="bar" data-form="code"><input id="code" data-keep placeholder="Discount code" value="${esc(val('code', S.code))}">
          <button>Apply</button>${S.code ? '<button type="button" data-act="uncode">Remove code</button>' : ''}</form>${code}
        ${q.error ? errBox(q.error) : `<table class="sum"><tr><td>Subtotal</td><td>${money(q.sub)}</td></tr>
          ${+q.discount ? `<tr><td>Discount</td><td>−${money(q.discount)}</td></tr>` : ''}
          <tr><th>Total</th><th>${money(q.total)}</th></tr></table>`}
        <p class="btns"><button data-act="clear">Clear cart</button>
        <button class="primary" data-act="checkout"${q.error ? ' disabled' : ''}>${S.account ? 'Check out' : 'Sign in to check out'}</button></p>`;
    },
  },

  wishlist: {
    draw: () => '<h1>Wishlist</h1>' + (S.wishlist.map(w => `<div class="row">${pic(w)}<div class="grow">
        <a href="#product:${enc(w.slug)}"><b>${esc(w.name)}</b></a>
        <div class="muted">${money(w.price)} when added${w.low < w.price ? ' · lowest seen ' + money(w.low) : ''} · ${esc(when(w.added))}</div></div>
        <button data-act="unwish" data-id="${esc(w.id)}">Remove</button></div>`).join('')
      || empty('Nothing on your wishlist. The ♡ on a product adds it, and you hear when its price drops.')),
  },

  library: {
    load: owned,
    draw: () => '<h1>Library</h1>' + (D.map(libRow).join('') || empty('Nothing here yet — what you buy shows up here.')),
  },

  updates: {
    load: owned,
    draw() {
      const rows = D.map((it, i) => S.installed[it.product] && S.installed[it.product] !== it.version ? libRow(it, i) : '').join('');
      return '<h1>Updates</h1>' + (rows || empty('Everything you installed is up to date.'))
        + '<p><button data-act="checkNow">Check now</button></p>';
    },
  },

  downloads: {
    draw: () => `<h1>Downloads</h1><p><button data-act="folder">Open downloads folder</button></p>`
      + (S.downloads.map(dlRow).join('') || empty('No downloads. Start one from your <a href="#library">library</a>.')),
  },

  notices: {
    draw: () => `<h1>Notices</h1><p class="btns"><button data-act="read"${S.unread ? '' : ' disabled'}>Mark all read</button>
        <button data-act="clearNotices"${S.notices.length ? '' : ' disabled'}>Clear</button></p>`
      + (S.notices.map(n => `<a class="notice${n.read ? '' : ' unread'}"${n.go ? ` href="#${enc(n.go)}"` : ''}>
        <span class="tag">${esc(n.kind)}</span> <b>${esc(n.title)}</b> <span class="muted">${esc(when(n.at, true))}</span>
        <div>${esc(n.text)}</div></a>`).join('') || empty('No notices.')),
  },

  account: {
    // A failed `me` still leaves the page usable, e.g. to sign out while offline.
    load: () => S.account ? api('me').catch(e => ({ error: e.message })) : null,
    draw() {
      if (!S.account) {
        const si = S.signin;
        return `<h1>Sign in</h1><p>Sign in with your store account to see your library, keys and downloads.</p>`
          + (si?.code ? `<div class="box"><p>Confirm this code on the store's page: <code class="big">${esc(si.code)}</code></p>
            <p>${link(si.url, "Open the store's sign-in page")}</p>
            ${si.waiting ? '<p class="muted">Waiting for you to approve…</p>' : ''}<button data-act="signinCancel">Cancel</button></div>`
            : (si?.error ? errBox(si.error) : '') + '<button class="primary" data-act="signin">Sign in</button>');
      }
      const me = D || {}, a = me.account || S.account;
      return `<h1>${esc(a.name || 'Account')}</h1><p class="muted">${esc(a.email)}</p>${me.error ? errBox(me.error) : ''}
        <h2>Devices</h2>${(me.devices || []).map(d => `<div class="row"><div class="grow"><b>${esc(d.device)}</b>${d.current ? ' <span class="tag">this device</span>' : ''}
          <div class="muted">${esc(d.os)} · ${esc(d.app)} ${esc(d.version)}</div></div>
          <button data-act="revoke" data-id="${esc(d.id)}">Revoke</button></div>`).join('') || empty('No devices.')}
        <h2>Release a licence</h2><form class="bar" data-form="release">
          <input id="rkey" data-keep placeholder="Licence key" value="${esc(val('rkey'))}">
          <input id="rfp" data-keep placeholder="Device fingerprint" value="${esc(val('rfp'))}"><button>Release</button></form>
        ${view.release ? `<p class="${view.release.ok ? 'ok' : 'err'}">${esc(view.release.msg)}</p>` : ''}
        <p><button data-act="signout">Sign out</button></p>`;
    },
  },

  settings: {
    draw() {
      const s = S.settings;
      return `<h1>Settings</h1>
        <h2>Store</h2><form class="bar" data-form="server"><input id="addr" data-keep placeholder="example.com" value="${esc(val('addr', S.store))}">
          <button${view.busy ? ' disabled' : ''}>${view.busy ? 'Connecting…' : 'Connect'}</button></form>
        ${view.serverErr ? errBox(view.serverErr) : S.storeInfo ? `<p class="muted">Connected to ${esc(S.storeInfo.name)}.</p>` : ''}
        <h2>Appearance</h2><label>Theme <select data-set="theme">${opts([{ id: 'auto', name: 'Follow Windows' },
          { id: 'light', name: 'Light' }, { id: 'dark', name: 'Dark' }], s.theme || 'auto')}</select></label>
        <h2>Window</h2>${check('keepInTray', 'Keep running in the tray when the window is closed', s.keepInTray)}
        ${check('startWithWindows', 'Start with Windows', s.startWithWindows)}
        <h2>Checks and notices</h2><label>Check every <input id="mins" data-keep data-set="checkMinutes" type="number" min="5" max="720"
          value="${esc(val('mins', s.checkMinutes))}"> minutes</label> <button data-act="checkNow">Check now</button>
        ${check('notifyFlash', 'Flash sales', s.notifyFlash)}${check('notifyPrice', 'Price drops on my wishlist', s.notifyPrice)}
        ${check('notifyUpdates', 'Updates for installed games', s.notifyUpdates)}
        <h2>Downloads</h2><p>Folder: <code>${esc(s.downloadDir)}</code> <button data-act="pick">Change…</button></p>
        ${check('autoExtract', 'Extract .zip files when they finish', s.autoExtract)}
        <p class="muted">RenmeLin ${esc(S.version)}</p>`;
    },
  },
};

const stars = n => { n = Math.max(0, Math.min(5, Math.round(+n || 0))); return '★'.repeat(n) + '☆'.repeat(5 - n); };

// ------------------------------------------------------------------ cart

async function cartOp(op, args) {
  const q = await run(op, args);
  if (q && route === 'cart') { D = q; redraw(); }
  return q;
}

// Fetches the tiers of cart lines not seen yet, once each (null, set before any await, marks one
// in flight or not found); such a line just shows its tier id.
async function cartTiers() {
  const todo = S.cart.filter(c => !(c.product in tiers));
  todo.forEach(c => tiers[c.product] = null);
  for (const c of todo) {
    try {
      let slug = (known[c.product] || S.wishlist.find(w => w.id === c.product) || {}).slug;
      if (!slug) slug = ((await api('browse', { q: c.name, per: 48 })).items || []).find(x => x.id === c.product)?.slug;
      if (slug) tiers[c.product] = (await api('product', { slug })).product.tiers;
    } catch { continue; }
    if (route === 'cart') redraw();
  }
}

// ------------------------------------------------------------------ actions (data-act)

const dl = op => a => run(op, { id: a.dataset.id });
const acts = {
  page: a => { B.page = +a.dataset.n; show().then(() => window.scrollTo(0, 0)); },
  async add() {
    const p = D, tier = view.tier || S.cart.find(c => c.product === p.id)?.tier || p.tiers?.[0]?.id || '';
    if (await run('cart.add', { product: p.id, tier, name: p.name })) toast(p.name + ' is in your cart.', 'ok', 'cart');
  },
  wish() {
    const p = D;
    run('wish.toggle', { id: p.id, slug: p.slug, name: p.name, thumb: p.thumb || '', image: p.image || p.thumb || '',
      color: p.color || '', price: +p.price || 0 });
  },
  unwish: a => run('wish.toggle', { id: a.dataset.id }),
  rm: a => cartOp('cart.remove', { product: a.dataset.id }),
  uncode: () => { delete typed.code; cartOp('cart.code', { code: '' }); },
  clear: () => { view.done = null; cartOp('cart.clear'); },
  async checkout(a) {
    a.disabled = true;
    const r = await run('checkout');
    if (route !== 'cart') return;
    if (r) view.done = r;
    redraw();
  },
  dl: a => run('dl.start', { item: D[+a.dataset.i] }).then(j => j && toast('Downloading ' + j.name + '.', 'ok', 'downloads')),
  pause: dl('dl.pause'),
  resume: dl('dl.resume'),
  remove: dl('dl.remove'),
  delete: a => confirm('Remove this download and delete its file?') && run('dl.remove', { id: a.dataset.id, delete: true }),
  open: dl('dl.open'),
  extract: a => run('dl.extract', { id: a.dataset.id }).then(r => r && toast('Extracted to ' + r.folder, 'ok')),
  folder: () => run('dl.folder'),
  read: () => run('notices.read'),
  clearNotices: () => run('notices.clear'),
  signin: () => run('signin'),
  signinCancel: () => run('signin.cancel'),
  signout: () => run('signout'),
  revoke: a => run('revoke', { id: a.dataset.id }).then(r => r && route === 'account' && show()),
  // Only a good answer clears the banner: state pushes keep the last store info even offline.
  retry: () => run('store').then(r => r && (banner(''), show())),
  pick: () => run('pickFolder'),
  checkNow: () => run('checkNow'),
};

// ------------------------------------------------------------------ forms (data-form)

const forms = {
  search(f) { B.q = f.q.value.trim(); B.page = 1; delete typed.q; show(); },
  code(f) { delete typed.code; cartOp('cart.code', { code: f.code.value }); },
  async review(f) {
    const text = f.rtext.value.trim();
    if (!text) return toast('Write a few words first.', 'err');
    if (await run('review', { product: D.id, stars: +f.stars.value, text })) {
      delete typed.rtext;
      toast('Thanks — your review is posted.', 'ok');
      show();
    }
  },
  async release(f) {
    try {
      await api('release', { key: f.rkey.value.trim(), fp: f.rfp.value.trim() });
      view.release = { ok: true, msg: 'Licence released.' };
    } catch (e) { view.release = { ok: false, msg: e.message }; }
    if (route === 'account') redraw();
  },
  async server(f) {
    view.busy = true;
    view.serverErr = '';
    redraw();
    try {
      const info = await api('server', { address: f.addr.value });
      delete typed.addr;
      banner('');
      toast('Connected to ' + info.name + '.', 'ok');
    } catch (e) { view.serverErr = e.message; }
    view.busy = false;
    if (route === 'settings') redraw();
  },
};

// ------------------------------------------------------------------ events

document.addEventListener('click', e => {
  const t = e.target.closest('[data-open],[data-copy],[data-go],[data-act]');
  if (!t || t.disabled) return;
  const d = t.dataset;
  if (d.open) { e.preventDefault(); post({ t: 'open', url: d.open }); }
  else if (d.copy) post({ t: 'copy', text: d.copy });
  else if (d.go) { t.remove(); go(d.go); }
  else acts[d.act](t);
});

// Every form is handled here; the CSP forbids real submissions anyway.
document.addEventListener('submit', e => { e.preventDefault(); forms[e.target.dataset.form](e.target); });

main.addEventListener('input', e => { if ('keep' in e.target.dataset) typed[e.target.id] = e.target.value; });

main.addEventListener('change', async e => {
  const el = e.target, d = el.dataset;
  if (d.f) {
    B[d.f] = el.type === 'checkbox' ? el.checked : el.value;
    if (d.f === 'cat') B.sub = '';
    B.page = 1;
    show();
  } else if (d.set) {
    let v = el.type === 'checkbox' ? el.checked : el.value;
    if (d.set === 'checkMinutes') {
      delete typed.mins;
      v = Math.round(+v);
      if (!v) return redraw();  // the app ignores non-numbers; show the stored value again
    }
    if (d.set === 'theme') document.documentElement.dataset.theme = v;
    if (await run('settings', { [d.set]: v }) && d.set === 'theme') post({ t: 'theme' });
  } else if (d.tier) cartOp('cart.tier', { product: d.tier, tier: el.value });
  else if (el.name === 'tier') { view.tier = el.value; redraw(); }
});

window.addEventListener('hashchange', () => { parseHash(); show(true); });

if (bridge) bridge.addEventListener('message', e => {
  const m = e.data || {};
  switch (m.type || m.t) {  // the app's own posts use `t`, the controller's `type`
    case 'reply': onReply(m); break;
    case 'state': setState(m); break;
    case 'notice': toast(m.notice.title + (m.notice.text ? ' — ' + m.notice.text : ''), 'note', m.notice.go); break;
    case 'toast': toast(m.text, m.kind); break;
    case 'downloads':
      S.downloads = m.list || [];
      if (['downloads', 'library', 'updates'].includes(route)) redraw();
      break;
    case 'storeError': banner(m.message.replace(/^(?!Couldn't)/, "Couldn't reach the store: ")); break;
    case 'signedIn': go('library'); break;
    case 'delivered': if (route === 'library' || route === 'updates') show(); break;
    case 'go': go(m.page); break;
  }
});

parseHash();
show(true);
post({ t: 'ready' });
