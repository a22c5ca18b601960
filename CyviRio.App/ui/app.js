// Interface : parle au moteur par window.chrome.webview.
// Requête {type, id, payload} ; réponse {type, id, payload: {ok, data | error}} ;
// événement du moteur {type, payload} sans id.
// Chaque section s'enregistre par App.section({id, title, draw, load}), draw rendant
// ses éléments ; d'autres fichiers chargés après celui-ci peuvent en ajouter.
'use strict';

const App = (() => {
  const web = window.chrome && window.chrome.webview;
  const waiting = new Map();
  const listeners = {};
  const sections = [];
  const texts = { fr: {}, en: {} };
  let nextId = 1;
  let current = null;
  const app = { settings: {}, lang: 'fr' };

  // Commande au moteur : la promesse rend data, ou échoue avec le texte d'erreur.
  function send(type, payload) {
    if (!web) return Promise.reject(new Error(t('noHost')));
    const id = nextId++;
    return new Promise((resolve, reject) => {
      waiting.set(id, { resolve, reject });
      web.postMessage({ type, id, payload: payload === undefined ? {} : payload });
    });
  }

  function on(type, fn) {
    (listeners[type] = listeners[type] || []).push(fn);
  }

  if (web) {
    web.addEventListener('message', e => {
      const msg = e.data;
      if (!msg || typeof msg !== 'object') return;
      if (msg.id != null && waiting.has(msg.id)) {
        const w = waiting.get(msg.id);
        waiting.delete(msg.id);
        const p = msg.payload || {};
        if (p.ok) w.resolve(p.data);
        else w.reject(new Error(p.error || '?'));
        return;
      }
      for (const fn of listeners[msg.type] || []) fn(msg.payload);
    });
  }

  function addTexts(more) {
    for (const lang of ['fr', 'en']) Object.assign(texts[lang], more[lang] || {});
  }

  function t(key, fallback) {
    return texts[app.lang][key] ?? texts.fr[key] ?? fallback ?? key;
  }

  // fill('Il reste {time}', {time: '2 h'}) : les {clé} prises dans l'objet.
  function fill(text, values) {
    return String(text).replace(/\{(\w+)\}/g, (_, k) => values[k] ?? '');
  }

  // Texte d'un objet {fr, en} venu du moteur, sinon la valeur telle quelle.
  function pick(v) {
    return v && typeof v === 'object' && ('fr' in v || 'en' in v) ? (v[app.lang] ?? v.fr ?? '') : v;
  }

  // h('input', {type: 'checkbox', checked: true, onchange: fn}, ...enfants)
  function h(tag, attrs, ...kids) {
    const el = document.createElement(tag);
    for (const [k, v] of Object.entries(attrs || {})) {
      if (v == null) continue;
      if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
      else if (k in el) el[k] = v;
      else el.setAttribute(k, v);
    }
    return add(el, kids);
  }

  // Enfants : nœuds, textes et listes imbriquées ; null et false sont sautés.
  function add(el, kids) {
    for (const kid of [kids].flat(Infinity)) {
      if (kid == null || kid === false) continue;
      el.append(kid instanceof Node ? kid : String(kid));
    }
    return el;
  }

  function section(def) {
    def.el = h('section', { id: 'section-' + def.id, hidden: true });
    sections.push(def);
  }

  function draw(id) {
    for (const s of sections) {
      if (id && s.id !== id) continue;
      s.el.replaceChildren();
      add(s.el, s.draw());
    }
  }

  // Une section montrée est redessinée : elle reprend ce qui a changé ailleurs.
  function show(id) {
    current = id;
    for (const s of sections) s.el.hidden = s.id !== id;
    drawNav();
    if (id) draw(id);
  }

  function drawNav() {
    document.getElementById('nav').replaceChildren(...sections.map(s =>
      h('button', { className: s.id === current ? 'tab active' : 'tab', textContent: t(s.title), onclick: () => show(s.id) })));
  }

  function notice(text) {
    const el = document.getElementById('notice');
    el.textContent = text || '';
    el.hidden = !text;
  }

  // Réglages reçus du moteur : langue, couleurs, puis tout est redessiné.
  function applySettings(s) {
    if (!s || typeof s !== 'object') return;
    app.settings = s;
    app.lang = s.language === 'en' ? 'en' : 'fr';
    document.documentElement.lang = app.lang;
    const root = document.documentElement.style;
    if (s.accent) root.setProperty('--accent', s.accent);
    if (s.accentStrong) root.setProperty('--accent-strong', s.accentStrong);
    drawNav();
    draw();
  }

  async function start() {
    const main = document.getElementById('main');
    for (const s of sections) main.append(s.el);
    show(sections[0] && sections[0].id);
    draw();
    if (!web) { notice(t('noHost')); return; }
    try { applySettings(await send('getSettings')); } catch (e) { notice(e.message); }
    for (const s of sections) if (s.load) s.load();
  }

  document.addEventListener('DOMContentLoaded', start);

  return { app, send, on, t, fill, pick, h, addTexts, section, draw, notice, applySettings };
})();

// Mise à jour appliquée au dernier lancement : {version, from, notes: {fr, en}}.
App.on('updateApplied', p => p && App.notice(App.t('updated') + ' ' + p.version + (p.notes ? ' : ' + App.pick(p.notes) : '')));

App.addTexts({
  fr: {
    updated: 'Mis à jour en version', noHost: 'Pas de liaison avec le moteur.', remove: 'Supprimer', yes: 'oui', no: 'non',
    'tab.state': 'État', 'tab.profiles': 'Profils', 'tab.settings': 'Réglages',
  },
  en: {
    updated: 'Updated to version', noHost: 'No link to the engine.', remove: 'Delete', yes: 'yes', no: 'no',
    'tab.state': 'Status', 'tab.profiles': 'Profiles', 'tab.settings': 'Settings',
  },
});

// ----- État : marche/arrêt, profil actif, jeu au premier plan, manettes, licence, messages -----
(() => {
  const { h, t, pick } = App;
  let state = {};
  const known = ['enabled', 'activeProfile', 'foregroundExe', 'pads', 'licence', 'messages', 'conversion', 'loadErrors'];

  App.addTexts({
    fr: {
      'state.enabled': 'Remappage', 'state.on': 'actif', 'state.off': 'en pause', 'state.activeProfile': 'Profil actif',
      'state.foregroundExe': 'Programme au premier plan', 'state.pads': 'Manettes', 'state.licence': 'Licence',
      'state.messages': 'Messages', 'state.none': 'aucun',
    },
    en: {
      'state.enabled': 'Remapping', 'state.on': 'on', 'state.off': 'paused', 'state.activeProfile': 'Active profile',
      'state.foregroundExe': 'Program in front', 'state.pads': 'Controllers', 'state.licence': 'Licence',
      'state.messages': 'Messages', 'state.none': 'none',
    },
  });

  // Valeur lisible : texte {fr, en}, liste, objet « clé : valeur ».
  function text(v) {
    v = pick(v);
    if (v == null || v === '') return t('state.none');
    if (typeof v === 'boolean') return t(v ? 'yes' : 'no');
    if (Array.isArray(v)) return v.length ? v.map(text).join(' · ') : t('state.none');
    if (typeof v === 'object') return v.name ?? Object.entries(v).map(([k, x]) => k + ' : ' + text(x)).join(', ');
    return String(v);
  }

  // Un id de profil connu s'affiche par son nom.
  function profileName(v) {
    const p = typeof v === 'string' && (App.app.profiles || []).find(x => x.id === v);
    return p ? p.name : v;
  }

  function row(label, value) {
    return h('div', { className: 'row' }, h('span', { className: 'label', textContent: label }), h('span', { textContent: value }));
  }
  App.row = row;

  App.section({
    id: 'state',
    title: 'tab.state',
    draw() {
      const messages = [].concat(state.messages || [], state.conversion || [], state.loadErrors || []).map(pick).filter(Boolean);
      const licence = App.app.licence || state.licence;
      return [
        h('h2', { textContent: t('tab.state') }),
        row(t('state.enabled'), t(state.enabled ? 'state.on' : 'state.off')),
        row(t('state.activeProfile'), text(profileName(state.activeProfile))),
        row(t('state.foregroundExe'), text(state.foregroundExe)),
        row(t('state.pads'), text((App.app.pads || []).filter(p => p.connected))),
        row(t('state.licence'), licence && App.licenceText ? App.licenceText(licence) : text(licence)),
        Object.keys(state).filter(k => !known.includes(k)).map(k => row(k, text(state[k]))),
        messages.length ? h('div', { className: 'messages' }, h('h3', { textContent: t('state.messages') }),
          messages.map(m => h('p', { textContent: m }))) : null];
    },
    async load() {
      try { state = await App.send('getState') || {}; } catch (e) { App.notice(e.message); }
      App.app.pads = state.pads || [];
      App.draw('state');
      App.draw('pads');
    },
  });

  App.on('state', p => { Object.assign(state, p || {}); App.draw('state'); });
  App.on('padsChanged', p => { App.app.pads = (p && p.pads) || []; App.draw('state'); App.draw('pads'); });
})();

// ----- Profils : liste, édition (nom, jeux, liaisons), enregistrement différé -----
(() => {
  const { h, t, fill } = App;
  const SAVE_DELAY_MS = 1000;
  const KINDS = ['none', 'key', 'mouse', 'keys', 'macro', 'text'];
  const TRIGGERS = ['once', 'repeat', 'toggle'];
  const ANY_INPUT = { keys: true, pad: true, mouse: true, paddle: false };
  const OUTPUT = { keys: true, pad: false, mouse: true, paddle: false };
  const prof = { list: [], current: null, dirty: false, timer: 0, status: '', preview: null, takeGames: false };

  App.addTexts({
    fr: {
      'prof.new': 'Nouveau', 'prof.newName': 'Nom du nouveau profil', 'prof.duplicate': 'Dupliquer',
      'prof.makeDefault': 'Rendre par défaut', 'prof.default': 'par défaut', 'prof.name': 'Nom',
      'prof.games': 'Jeux liés (un .exe par ligne)', 'prof.keysEverywhere': 'Touches actives partout',
      'prof.bindings': 'Liaisons', 'prof.add': 'Ajouter une liaison', 'prof.input': 'Entrée', 'prof.labelCol': 'Nom affiché',
      'prof.action': 'Action', 'prof.passThrough': 'Laisser passer', 'prof.confirmDelete': 'Supprimer ce profil ?',
      'prof.modified': 'Modifié…', 'prof.saving': 'Enregistrement…', 'prof.saved': 'Enregistré',
      'prof.enter': 'Entrée à la fin', 'prof.outputs': 'Touches (séparées par des espaces)',
      'kind.none': 'Rien', 'kind.key': 'Touche', 'kind.mouse': 'Souris', 'kind.keys': 'Plusieurs touches',
      'kind.macro': 'Macro', 'kind.text': 'Texte',
      'trig.once': 'Une fois', 'trig.repeat': 'En boucle tant que tenue', 'trig.toggle': 'Marche/arrêt',
      'prof.repeatMs': 'Période en ms (0 : durée de la macro)', 'prof.releaseCancels': 'Relâcher coupe la macro',
      'cap.button': 'Capturer', 'cap.press': 'Appuyez…', 'cap.wait': 'Appuyez sur la touche ou le bouton voulu (Échap pour annuler)…',
      'prof.export': 'Exporter', 'prof.import': 'Importer…', 'prof.exported': 'Profil exporté dans',
      'imp.title': 'Importer « {name} »', 'imp.summary': '{bindings} liaison(s), {macros} macro(s).', 'imp.games': 'Jeux :',
      'imp.removed': 'Retiré pour votre sécurité', 'imp.removedMacros': 'Macros qui pressent la touche Windows :',
      'imp.removedBindings': 'Liaisons qui pressent la touche Windows :', 'imp.removedGames': 'Programmes système :',
      'imp.keysEverywhereRemoved': '« Touches actives partout » désactivé.', 'imp.macroDetails': 'Macros et leurs touches',
      'imp.more': '+ {n} autre(s)', 'imp.texts': 'Textes tapés', 'imp.enter': 'puis Entrée', 'imp.text': '{input} : « {text} »',
      'imp.dangers': 'Combinaisons Windows que ce profil peut presser', 'imp.d.macro': 'Macro « {name} »',
      'imp.d.binding': 'Liaison {name}', 'imp.d.combo': 'Combinaison « {name} »',
      'imp.conflicts': 'Jeux déjà liés à un autre profil', 'imp.takeGames': 'Lier ces jeux au profil importé',
      'imp.confirm': 'Importer', 'imp.cancel': 'Annuler',
      'combo.ctrlEsc': 'Ctrl+Échap', 'combo.ctrlShiftEsc': 'Ctrl+Maj+Échap', 'combo.altTab': 'Alt+Tab', 'combo.altEsc': 'Alt+Échap',
      'combo.altSpace': 'Alt+Espace', 'combo.altF4': 'Alt+F4', 'combo.shiftF10': 'Maj+F10', 'combo.menu': 'Touche Menu',
    },
    en: {
      'prof.new': 'New', 'prof.newName': 'New profile name', 'prof.duplicate': 'Duplicate',
      'prof.makeDefault': 'Make default', 'prof.default': 'default', 'prof.name': 'Name',
      'prof.games': 'Linked games (one .exe per line)', 'prof.keysEverywhere': 'Keys active everywhere',
      'prof.bindings': 'Bindings', 'prof.add': 'Add a binding', 'prof.input': 'Input', 'prof.labelCol': 'Shown name',
      'prof.action': 'Action', 'prof.passThrough': 'Pass through', 'prof.confirmDelete': 'Delete this profile?',
      'prof.modified': 'Modified…', 'prof.saving': 'Saving…', 'prof.saved': 'Saved',
      'prof.enter': 'Enter at the end', 'prof.outputs': 'Keys (separated by spaces)',
      'kind.none': 'Nothing', 'kind.key': 'Key', 'kind.mouse': 'Mouse', 'kind.keys': 'Several keys',
      'kind.macro': 'Macro', 'kind.text': 'Text',
      'trig.once': 'Once', 'trig.repeat': 'Repeat while held', 'trig.toggle': 'On/off',
      'prof.repeatMs': 'Period in ms (0: macro length)', 'prof.releaseCancels': 'Release stops the macro',
      'cap.button': 'Capture', 'cap.press': 'Press…', 'cap.wait': 'Press the key or button you want (Esc to cancel)…',
      'prof.export': 'Export', 'prof.import': 'Import…', 'prof.exported': 'Profile exported to',
      'imp.title': 'Import “{name}”', 'imp.summary': '{bindings} binding(s), {macros} macro(s).', 'imp.games': 'Games:',
      'imp.removed': 'Removed for your safety', 'imp.removedMacros': 'Macros pressing the Windows key:',
      'imp.removedBindings': 'Bindings pressing the Windows key:', 'imp.removedGames': 'System programs:',
      'imp.keysEverywhereRemoved': '“Keys active everywhere” switched off.', 'imp.macroDetails': 'Macros and their keys',
      'imp.more': '+ {n} more', 'imp.texts': 'Typed texts', 'imp.enter': 'then Enter', 'imp.text': '{input}: “{text}”',
      'imp.dangers': 'Windows combinations this profile can press', 'imp.d.macro': 'Macro “{name}”',
      'imp.d.binding': 'Binding {name}', 'imp.d.combo': 'Combination “{name}”',
      'imp.conflicts': 'Games already linked to another profile', 'imp.takeGames': 'Link these games to the imported profile',
      'imp.confirm': 'Import', 'imp.cancel': 'Cancel',
      'combo.ctrlEsc': 'Ctrl+Esc', 'combo.ctrlShiftEsc': 'Ctrl+Shift+Esc', 'combo.altTab': 'Alt+Tab', 'combo.altEsc': 'Alt+Esc',
      'combo.altSpace': 'Alt+Space', 'combo.altF4': 'Alt+F4', 'combo.shiftF10': 'Shift+F10', 'combo.menu': 'Menu key',
    },
  });

  function status(text) {
    prof.status = text;
    const el = document.getElementById('prof-status');
    if (el) el.textContent = text;
  }

  function fail(e) { status(e.message); }

  // Modification locale : enregistrée après un court délai sans autre modification.
  function changed() {
    prof.dirty = true;
    status(t('prof.modified'));
    clearTimeout(prof.timer);
    prof.timer = setTimeout(flush, SAVE_DELAY_MS);
  }

  async function flush() {
    clearTimeout(prof.timer);
    if (!prof.dirty || !prof.current) return;
    prof.dirty = false;
    status(t('prof.saving'));
    try {
      await App.send('saveProfile', prof.current);
      status(t('prof.saved'));
      await loadList();
    } catch (e) {
      prof.dirty = true;   // reprise à la prochaine modification ou à la fermeture
      fail(e);
    }
  }

  // Appelé par la fenêtre avant sa fermeture : le profil assemblé en attente, ou null.
  window.nebulaPendingSave = () => {
    if (!prof.dirty || !prof.current) return null;
    clearTimeout(prof.timer);
    prof.dirty = false;
    return prof.current;
  };

  // Le profil en cours d'édition, pour la section des macros.
  App.editing = { profile: () => prof.current, changed, flush };

  async function loadList() {
    prof.list = App.app.profiles = await App.send('listProfiles') || [];
    App.draw('state');   // le profil actif s'y affiche par son nom
    const mine = prof.current && prof.list.find(p => p.id === prof.current.id);
    if (prof.current && !mine) prof.current = null;
    if (mine) prof.current.isDefault = mine.isDefault;
    if (!prof.current && prof.list.length) await open((prof.list.find(p => p.isDefault) || prof.list[0]).id);
    else App.draw('profiles');
  }

  // getProfile rend le profil assemblé avec sa révision (à plat ou sous « profile »).
  async function open(id) {
    await flush();
    const data = await App.send('getProfile', { id });
    prof.current = data && typeof data.profile === 'object' ? data.profile : data;
    prof.dirty = false;
    status('');
    App.draw('profiles');
  }

  function idOf(data) {
    return data && (typeof data === 'string' ? data : data.id || (data.profile && data.profile.id));
  }

  async function run(type, payload) {
    try {
      await flush();
      const data = await App.send(type, payload);
      if (type === 'deleteProfile') { prof.current = null; prof.dirty = false; }
      await loadList();
      if (type === 'newProfile' || type === 'duplicateProfile') {
        const id = idOf(data);
        if (id && prof.list.some(p => p.id === id)) await open(id);
      }
    } catch (e) { fail(e); }
  }

  async function exportProfile() {
    try {
      await flush();
      const r = await App.send('exportProfile', { id: prof.current.id });
      if (r && r.saved) status(t('prof.exported') + ' ' + r.path);
    } catch (e) { fail(e); }
  }

  // null : la fenêtre d'ouverture a été annulée ; sinon l'aperçu, montré jusqu'à Importer ou Annuler.
  async function importProfile() {
    try {
      prof.preview = await App.send('importProfile') || null;
      prof.takeGames = false;
      status('');
      App.draw('profiles');
    } catch (e) { fail(e); }
  }

  async function confirmImport() {
    try {
      const p = await App.send('confirmImport', { takeGames: prof.takeGames });
      prof.preview = null;
      await loadList();
      if (p && p.id) await open(p.id);
    } catch (e) { fail(e); }
  }

  function drawPreview() {
    const v = prof.preview;
    if (!v) return null;
    const list = (title, items) => items.length ? [h('h3', { textContent: t(title) }), h('ul', {}, items.map(x => h('li', {}, x)))] : null;
    const line = (key, value) => value ? h('li', { textContent: t(key) + ' ' + value }) : null;
    const join = a => (a || []).join(', ');
    const combos = a => (a || []).map(c => t('combo.' + c, c)).join(', ');
    const removed = [line('imp.removedMacros', join(v.removedMacros)), line('imp.removedBindings', v.removedBindings || ''),
      line('imp.removedGames', join(v.removedGames)), v.keysEverywhereRemoved ? h('li', { textContent: t('imp.keysEverywhereRemoved') }) : null];
    return h('div', { className: 'preview' },
      h('h2', { textContent: fill(t('imp.title'), { name: v.name }) }),
      h('p', { textContent: fill(t('imp.summary'), v) + ((v.games || []).length ? ' ' + t('imp.games') + ' ' + join(v.games) : '') }),
      removed.some(Boolean) ? [h('h3', { textContent: t('imp.removed') }), h('ul', {}, removed)] : null,
      list('imp.dangers', (v.dangers || []).map(d => h('span', { className: 'warn',
        textContent: fill(t('imp.d.' + d.kind, d.kind), { name: d.name || d.label || d.input || '' }) + ' — ' + combos(d.combos) }))),
      list('imp.macroDetails', (v.macroDetails || []).map(m =>
        m.name + ' — ' + join(m.keys) + (m.more ? ' ' + fill(t('imp.more'), { n: m.more }) : ''))),
      list('imp.texts', (v.texts || []).map(x => fill(t('imp.text'), { input: x.label || x.input, text: x.text }) + (x.enter ? ' ' + t('imp.enter') : ''))),
      list('imp.conflicts', (v.conflicts || []).map(c => c.game + ' (' + c.ownerName + ')')),
      (v.conflicts || []).length ? h('label', { className: 'check' }, h('input', { type: 'checkbox', checked: prof.takeGames,
        onchange: e => { prof.takeGames = e.target.checked; } }), t('imp.takeGames')) : null,
      h('div', { className: 'buttons' },
        h('button', { textContent: t('imp.confirm'), onclick: confirmImport }),
        h('button', { textContent: t('imp.cancel'), onclick: () => { prof.preview = null; App.draw('profiles'); } })));
  }

  // Capture par le moteur : l'id de l'entrée pressée, ou null après Échap.
  function captureButton(kinds, set) {
    return h('button', { textContent: t('cap.button'), onclick: async e => {
      e.target.textContent = t('cap.press');
      status(t('cap.wait'));
      try {
        const id = await App.send('captureInput', kinds);
        status('');
        if (id) { set(id); changed(); }
      } catch (e) { fail(e); }
      App.draw('profiles');
    } });
  }

  function drawList() {
    const name = h('input', { type: 'text', placeholder: t('prof.newName') });
    const cur = prof.current;
    return h('div', { className: 'list' },
      prof.list.map(p => h('button', {
        className: cur && p.id === cur.id ? 'item active' : 'item',
        onclick: () => open(p.id).catch(fail),
      }, h('b', { textContent: p.name }), p.isDefault ? h('small', { textContent: ' · ' + t('prof.default') }) : null,
      (p.games || []).length ? h('small', { className: 'games', textContent: p.games.join(', ') }) : null)),
      h('div', { className: 'tools' },
        name,
        h('button', { textContent: t('prof.new'), onclick: () => run('newProfile', { name: name.value.trim() }) }),
        h('button', { textContent: t('prof.import'), onclick: importProfile }),
        cur ? [
          h('button', { textContent: t('prof.duplicate'), onclick: () => run('duplicateProfile', { id: cur.id }) }),
          h('button', { textContent: t('prof.export'), onclick: exportProfile }),
          h('button', { textContent: t('prof.makeDefault'), disabled: !!cur.isDefault,
            onclick: () => run('setDefaultProfile', { id: cur.id }) }),
          h('button', { className: 'danger', textContent: t('remove'),
            onclick: () => confirm(t('prof.confirmDelete')) && run('deleteProfile', { id: cur.id }) }),
        ] : null));
  }

  // Champs de l'action selon son genre ; changer de genre repart d'une action vide.
  function actionFields(b) {
    const a = b.action;
    const text = (key, extra) => h('input', Object.assign({ type: 'text', value: a[key] ?? '',
      oninput: e => { a[key] = e.target.value; changed(); } }, extra));
    switch (a.kind) {
      case 'key': case 'mouse':
        return [text('output', { placeholder: a.kind === 'key' ? 'key:1e' : 'mouse:Left' }),
          captureButton(OUTPUT, id => { a.output = id; a.kind = id.startsWith('mouse:') ? 'mouse' : 'key'; })];
      case 'keys':
        return h('input', { type: 'text', value: (a.outputs || []).join(' '), placeholder: t('prof.outputs'),
          oninput: e => { a.outputs = e.target.value.split(/[\s,]+/).filter(Boolean); changed(); } });
      case 'macro': {
        const macros = prof.current.macros || [];
        const trigger = (a.trigger || 'once').toLowerCase();
        return [
          macros.length ? h('select', { onchange: e => { a.macroId = e.target.value; changed(); } },
            macros.map(m => h('option', { value: m.id, textContent: m.name || m.id, selected: m.id === a.macroId })))
            : text('macroId', { placeholder: 'm-…' }),
          h('select', { onchange: e => { a.trigger = e.target.value; changed(); App.draw('profiles'); } },
            TRIGGERS.map(k => h('option', { value: k, textContent: t('trig.' + k), selected: k === trigger }))),
          trigger === 'repeat' ? h('input', { type: 'number', min: 0, step: 10, value: a.repeatMs ?? '', title: t('prof.repeatMs'),
            placeholder: 'ms', oninput: e => { a.repeatMs = e.target.value === '' ? null : Math.max(0, Math.round(+e.target.value)); changed(); } }) : null,
          h('label', {}, h('input', { type: 'checkbox', checked: !!a.releaseCancels,
            onchange: e => { a.releaseCancels = e.target.checked || null; changed(); } }), t('prof.releaseCancels'))];
      }
      case 'text':
        return [text('text'), h('label', {}, h('input', { type: 'checkbox', checked: !!a.enter,
          onchange: e => { a.enter = e.target.checked; changed(); } }), t('prof.enter'))];
      default:
        return null;
    }
  }

  function newAction(kind) {
    const macros = prof.current.macros || [];
    return {
      none: { kind }, key: { kind, output: '' }, mouse: { kind, output: '' }, keys: { kind, outputs: [] },
      macro: { kind, macroId: macros.length ? macros[0].id : '' }, text: { kind, text: '', enter: false },
    }[kind];
  }

  function bindingRow(b, i) {
    const p = prof.current;
    b.action = b.action || { kind: 'none' };
    return h('tr', {},
      h('td', { className: 'action' }, h('input', { type: 'text', value: b.input || '', placeholder: 'key:1e · mouse:Left · pad:A',
        oninput: e => { b.input = e.target.value.trim(); changed(); } }), captureButton(ANY_INPUT, id => { b.input = id; })),
      h('td', {}, h('input', { type: 'text', value: b.label || '',
        oninput: e => { b.label = e.target.value || null; changed(); } })),
      h('td', { className: 'action' },
        h('select', { onchange: e => { b.action = newAction(e.target.value); changed(); App.draw('profiles'); } },
          KINDS.map(k => h('option', { value: k, textContent: t('kind.' + k), selected: k === b.action.kind }))),
        actionFields(b)),
      h('td', {}, h('input', { type: 'checkbox', checked: !!b.passThrough,
        onchange: e => { b.passThrough = e.target.checked || null; changed(); } })),
      h('td', {}, h('button', { className: 'danger', textContent: '×', title: t('remove'),
        onclick: () => { p.bindings.splice(i, 1); changed(); App.draw('profiles'); } })));
  }

  function drawEditor() {
    const p = prof.current;
    if (!p) return null;
    p.games = p.games || [];
    p.bindings = p.bindings || [];
    return h('div', { className: 'editor' },
      h('label', { className: 'field' }, t('prof.name'), h('input', { type: 'text', value: p.name || '',
        oninput: e => { p.name = e.target.value; changed(); } })),
      h('label', { className: 'field' }, t('prof.games'), h('textarea', { rows: 3, value: p.games.join('\n'),
        oninput: e => { p.games = e.target.value.split('\n').map(s => s.trim()).filter(Boolean); changed(); } })),
      h('label', { className: 'check' }, h('input', { type: 'checkbox', checked: !!p.keysEverywhere,
        onchange: e => { p.keysEverywhere = e.target.checked; changed(); } }), t('prof.keysEverywhere')),
      h('h3', { textContent: t('prof.bindings') }),
      h('table', {},
        h('thead', {}, h('tr', {}, ['prof.input', 'prof.labelCol', 'prof.action', 'prof.passThrough', null]
          .map(k => h('th', { textContent: k ? t(k) : '' })))),
        h('tbody', {}, p.bindings.map(bindingRow))),
      h('button', { textContent: t('prof.add'), onclick: () => {
        p.bindings.push({ input: '', action: { kind: 'none' } });
        changed();
        App.draw('profiles');
      } }));
  }

  App.section({
    id: 'profiles',
    title: 'tab.profiles',
    draw() {
      return [h('h2', { textContent: t('tab.profiles') }),
        h('div', { className: 'split' }, drawList(), drawPreview() || drawEditor()),
        h('p', { id: 'prof-status', className: 'status', textContent: prof.status })];
    },
    load() { loadList().catch(fail); },
  });
})();

// ----- Macros du profil ouvert : liste, enregistrement, test avec son rapport, suppression -----
(() => {
  const { h, t, fill } = App;
  const mac = { name: '', recording: false, events: [], log: null, runId: null, report: null, status: '' };

  App.addTexts({
    fr: {
      'tab.macros': 'Macros', 'mac.of': 'Profil « {name} »', 'mac.noProfile': "Ouvrez d'abord un profil.", 'mac.none': 'Aucune macro.',
      'mac.name': 'Nom', 'mac.tracks': 'Pistes', 'mac.length': 'Durée', 'mac.test': 'Tester', 'mac.record': 'Enregistrer une macro',
      'mac.start': 'Enregistrer', 'mac.stop': 'Arrêter', 'mac.stopAll': 'Arrêter toutes les macros', 'mac.recording': 'Enregistrement…',
      'mac.recorded': 'Macro « {name} » ajoutée.', 'mac.testing': 'Test de « {name} »…', 'mac.report': 'Test de « {name} »',
      'mac.interrupted': 'interrompu', 'mac.output': 'Sortie', 'mac.planned': 'Prévu (ms)', 'mac.actual': 'Réel (ms)', 'mac.gap': 'Écart (ms)',
      'mac.confirmDelete': 'Supprimer cette macro ?',
      'mac.used': 'Cette macro sert à {n} liaison(s) ({where}) : elles ne feront plus rien. Supprimer quand même ?',
    },
    en: {
      'tab.macros': 'Macros', 'mac.of': 'Profile “{name}”', 'mac.noProfile': 'Open a profile first.', 'mac.none': 'No macro.',
      'mac.name': 'Name', 'mac.tracks': 'Tracks', 'mac.length': 'Length', 'mac.test': 'Test', 'mac.record': 'Record a macro',
      'mac.start': 'Record', 'mac.stop': 'Stop', 'mac.stopAll': 'Stop all macros', 'mac.recording': 'Recording…',
      'mac.recorded': 'Macro “{name}” added.', 'mac.testing': 'Testing “{name}”…', 'mac.report': 'Test of “{name}”',
      'mac.interrupted': 'interrupted', 'mac.output': 'Output', 'mac.planned': 'Planned (ms)', 'mac.actual': 'Actual (ms)', 'mac.gap': 'Gap (ms)',
      'mac.confirmDelete': 'Delete this macro?',
      'mac.used': 'This macro is used by {n} binding(s) ({where}): they will do nothing. Delete anyway?',
    },
  });

  const editing = () => App.editing && App.editing.profile();
  const num = v => typeof v === 'number' ? (Math.round(v * 10) / 10).toLocaleString(App.app.lang) : '–';
  const length = m => Math.max(0, ...(m.tracks || []).flatMap(k => (k.segments || []).map(s => s.end)));
  const arrow = down => down ? ' ↓' : ' ↑';

  function say(text) { mac.status = text; App.draw('macros'); }

  async function record() {
    try {
      await App.send('startRecording', { name: mac.name.trim() });
      Object.assign(mac, { recording: true, events: [], status: t('mac.recording') });
    } catch (e) { mac.status = e.message; }
    App.draw('macros');
  }

  // La macro enregistrée rejoint le profil ouvert, enregistré avec ses autres modifications.
  async function stop() {
    try {
      const m = await App.send('stopRecording');
      mac.recording = false;
      mac.name = '';
      const p = editing();
      if (m && p) { (p.macros = p.macros || []).push(m); App.editing.changed(); }
      say(m ? fill(t('mac.recorded'), { name: m.name }) : '');
    } catch (e) { say(e.message); }
  }

  async function test(m) {
    try {
      const r = await App.send('testMacro', { macro: m });
      mac.runId = r && r.runId;
      mac.report = null;
      say(fill(t('mac.testing'), { name: m.name }));
    } catch (e) { say(e.message); }
  }

  // Les liaisons qui la lançaient ne font plus rien, comme le moteur le fera à l'enregistrement.
  async function remove(m) {
    try {
      await App.editing.flush();
      const u = await App.send('macroUsage', { id: m.id }) || {};
      const where = (u.profiles || []).map(x => x.name + ' : ' + x.count).join(', ');
      if (!confirm(u.bindings ? fill(t('mac.used'), { n: u.bindings, where }) : t('mac.confirmDelete'))) return;
      const p = editing();
      p.macros = (p.macros || []).filter(x => x !== m);
      for (const b of p.bindings || []) if (b.action && b.action.kind === 'macro' && b.action.macroId === m.id) b.action = { kind: 'none' };
      App.editing.changed();
      App.draw('macros');
    } catch (e) { say(e.message); }
  }

  function logLine(e) {
    return h('div', { textContent: num(e.ms) + ' ms  ' + e.input + arrow(e.down) });
  }

  function drawReport(r) {
    if (!r) return null;
    return [h('h3', { textContent: fill(t('mac.report'), { name: r.macroName || r.macroId }) + (r.interrupted ? ' · ' + t('mac.interrupted') : '') }),
      h('table', {},
        h('thead', {}, h('tr', {}, ['mac.output', 'mac.planned', 'mac.actual', 'mac.gap'].map(k => h('th', { textContent: t(k) })))),
        h('tbody', {}, (r.events || []).map(e => h('tr', {},
          h('td', { textContent: e.output + arrow(e.down) }), h('td', { textContent: num(e.plannedMs) }),
          h('td', { textContent: num(e.actualMs) }),
          h('td', { textContent: typeof e.actualMs === 'number' ? (e.actualMs >= e.plannedMs ? '+' : '') + num(e.actualMs - e.plannedMs) : '–' })))))];
  }

  App.section({
    id: 'macros',
    title: 'tab.macros',
    draw() {
      const p = editing();
      const macros = (p && p.macros) || [];
      mac.log = mac.recording ? h('div', { className: 'log' }, mac.events.map(logLine)) : null;
      return [h('h2', { textContent: t('tab.macros') }),
        h('p', { className: 'status', textContent: p ? fill(t('mac.of'), { name: p.name }) : t('mac.noProfile') }),
        p && !macros.length ? h('p', { textContent: t('mac.none') }) : null,
        macros.length ? h('table', {},
          h('thead', {}, h('tr', {}, ['mac.name', 'mac.tracks', 'mac.length', null].map(k => h('th', { textContent: k ? t(k) : '' })))),
          h('tbody', {}, macros.map(m => h('tr', {},
            h('td', { textContent: m.name || m.id }), h('td', { textContent: (m.tracks || []).length }),
            h('td', { textContent: num(length(m)) + ' ms' }),
            h('td', { className: 'action' }, h('button', { textContent: t('mac.test'), onclick: () => test(m) }),
              h('button', { className: 'danger', textContent: '×', title: t('remove'), onclick: () => remove(m) })))))) : null,
        h('h3', { textContent: t('mac.record') }),
        h('div', { className: 'buttons' },
          mac.recording ? h('button', { textContent: t('mac.stop'), onclick: stop }) : [
            h('input', { type: 'text', value: mac.name, placeholder: t('mac.name'), oninput: e => { mac.name = e.target.value; } }),
            h('button', { textContent: t('mac.start'), disabled: !p, onclick: record })],
          h('button', { className: 'danger', textContent: t('mac.stopAll'), onclick: () => App.send('stopMacros').catch(e => say(e.message)) })),
        mac.log,
        h('p', { className: 'status', textContent: mac.status }),
        drawReport(mac.report)];
    },
  });

  App.on('recordEvent', e => {
    if (!mac.recording || !e) return;
    mac.events.push(e);
    if (mac.log) { mac.log.append(logLine(e)); mac.log.scrollTop = mac.log.scrollHeight; }
  });

  // Rapport d'un test lancé ici (les exécutions en jeu ne s'affichent pas).
  App.on('macroRun', r => {
    if (!r || !(r.test || r.runId === mac.runId)) return;
    mac.report = r;
    say('');
  });
})();

// ----- Testeur de manette : liste des manettes et entrées en direct -----
(() => {
  const { h, t } = App;
  // Bits des boutons XInput, dans l'ordre affiché.
  const BUTTONS = [['A', 0x1000], ['B', 0x2000], ['X', 0x4000], ['Y', 0x8000], ['LB', 0x100], ['RB', 0x200],
    ['Back', 0x20], ['Start', 0x10], ['Guide', 0x400], ['LS', 0x40], ['RS', 0x80], ['↑', 1], ['↓', 2], ['←', 4], ['→', 8]];
  let frame = null;
  let live = null;

  App.addTexts({
    fr: {
      'tab.pads': 'Testeur de manette', 'pad.slot': 'Emplacement', 'pad.name': 'Manette', 'pad.kind': 'Type', 'pad.battery': 'Batterie',
      'pad.connected': 'Branchée', 'pad.none': 'Aucune manette détectée.', 'pad.live': 'En direct', 'pad.wait': 'En attente des entrées…',
      'pad.noPad': 'Aucune manette branchée.', 'pad.left': 'Stick gauche', 'pad.right': 'Stick droit', 'pad.keys': 'Touches enfoncées :',
      'bat.wired': 'filaire', 'bat.unknown': 'inconnue', 'bat.full': 'pleine', 'bat.medium': 'moyenne', 'bat.low': 'faible', 'bat.empty': 'vide',
    },
    en: {
      'tab.pads': 'Controller tester', 'pad.slot': 'Slot', 'pad.name': 'Controller', 'pad.kind': 'Type', 'pad.battery': 'Battery',
      'pad.connected': 'Connected', 'pad.none': 'No controller found.', 'pad.live': 'Live', 'pad.wait': 'Waiting for input…',
      'pad.noPad': 'No controller connected.', 'pad.left': 'Left stick', 'pad.right': 'Right stick', 'pad.keys': 'Keys down:',
      'bat.wired': 'wired', 'bat.unknown': 'unknown', 'bat.full': 'full', 'bat.medium': 'medium', 'bat.low': 'low', 'bat.empty': 'empty',
    },
  });

  const meter = (label, v) => h('div', { className: 'meter' }, h('span', { textContent: label }),
    h('div', { className: 'bar' }, h('i', { style: 'width:' + (v || 0) / 2.55 + '%' })), h('small', { textContent: v || 0 }));

  // Point du stick : -32768 à 32767 sur chaque axe, le haut en y positif.
  const stick = (label, x, y) => h('div', { className: 'stick-box' },
    h('div', { className: 'stick' }, h('i', { style: `left:${50 + (x || 0) / 655.36}%;top:${50 - (y || 0) / 655.36}%` })),
    h('small', { textContent: label + ' ' + (x || 0) + ', ' + (y || 0) }));

  function drawLive() {
    const f = frame;
    return h('div', { className: 'live' }, !f ? h('p', { className: 'status', textContent: t('pad.wait') }) : [
      f.slot >= 0 ? [
        h('div', { className: 'chips' }, BUTTONS.map(([name, bit]) => h('span', { className: f.buttons & bit ? 'chip on' : 'chip', textContent: name }))),
        meter('LT', f.lt), meter('RT', f.rt),
        h('div', { className: 'sticks' }, stick(t('pad.left'), f.lx, f.ly), stick(t('pad.right'), f.rx, f.ry)),
      ] : h('p', { className: 'status', textContent: t('pad.noPad') }),
      h('p', {}, t('pad.keys') + ' ', (f.keys || []).length ? f.keys.join(' ') : t('state.none'))]);
  }

  App.section({
    id: 'pads',
    title: 'tab.pads',
    draw() {
      const pads = App.app.pads || [];
      live = drawLive();
      return [h('h2', { textContent: t('tab.pads') }),
        pads.length ? h('table', {},
          h('thead', {}, h('tr', {}, ['pad.slot', 'pad.name', 'pad.kind', 'pad.battery', 'pad.connected'].map(k => h('th', { textContent: t(k) })))),
          h('tbody', {}, pads.map(p => h('tr', {}, h('td', { textContent: p.slot }), h('td', { textContent: p.name || '' }),
            h('td', { textContent: p.kind || '' }), h('td', { textContent: p.battery ? t('bat.' + p.battery, p.battery) : '' }),
            h('td', { textContent: t(p.connected ? 'yes' : 'no') })))))
          : h('p', { textContent: t('pad.none') }),
        h('h3', { textContent: t('pad.live') }), live];
    },
  });

  // Seule la partie en direct est refaite à chaque image.
  App.on('inputFrame', f => {
    frame = f;
    if (!live || !live.isConnected || live.closest('section').hidden) return;
    const next = drawLive();
    live.replaceWith(next);
    live = next;
  });
})();

// ----- Licence : essai, fin, activation et transfert -----
(() => {
  const { h, t, fill } = App;
  const lic = { data: null, key: '', outcome: null, busy: false, told: false, shown: null };

  App.addTexts({
    fr: {
      'tab.licence': 'Licence', 'lic.status': 'Statut', 'lic.left': 'Temps restant', 'lic.expires': 'Expire le', 'lic.reason': 'Raison',
      'lic.s.off': 'Non vérifiée', 'lic.s.trial': "Période d'essai", 'lic.s.licensed': 'Licence activée', 'lic.s.ended': 'Essai terminé',
      'lic.s.clockBack': "L'horloge du PC a été reculée : remettez-la à l'heure.",
      'lic.r.moved': 'La licence a été transférée sur un autre PC.', 'lic.r.revoked': 'La licence a été révoquée.',
      'lic.blocked': "Le remappage est arrêté jusqu'à l'activation d'une licence.", 'lic.stopped': 'remappage arrêté',
      'lic.trialNotice': "Période d'essai : il reste {time}. Activez une licence dans l'onglet Licence.",
      'lic.key': 'Clé de licence', 'lic.activate': 'Activer', 'lic.transfer': 'Transférer la licence sur ce PC',
      'lic.o.activated': 'Licence activée. Merci !', 'lic.o.badFormat': "Cette clé n'a pas le bon format.",
      'lic.o.notReady': "L'activation n'est pas disponible dans cette version.", 'lic.o.unknownKey': 'Clé inconnue.',
      'lic.o.activeElsewhere': 'Cette clé est déjà active sur un autre PC : {pc}. Vous pouvez la transférer sur celui-ci.',
      'lic.o.tooSoon': 'Cette licence a été transférée récemment : prochain transfert possible le {date}.',
      'lic.o.revoked': 'Cette clé a été révoquée.', 'lic.o.offline': 'Pas de connexion au service de licence. Réessayez plus tard.',
      'lic.o.serviceError': 'Le service de licence a répondu par une erreur. Réessayez plus tard.',
    },
    en: {
      'tab.licence': 'Licence', 'lic.status': 'Status', 'lic.left': 'Time left', 'lic.expires': 'Expires on', 'lic.reason': 'Reason',
      'lic.s.off': 'Not checked', 'lic.s.trial': 'Trial period', 'lic.s.licensed': 'Licence activated', 'lic.s.ended': 'Trial ended',
      'lic.s.clockBack': "The PC's clock was moved back: set it to the right time.",
      'lic.r.moved': 'The licence was moved to another PC.', 'lic.r.revoked': 'The licence was revoked.',
      'lic.blocked': 'Remapping is stopped until a licence is activated.', 'lic.stopped': 'remapping stopped',
      'lic.trialNotice': 'Trial period: {time} left. Activate a licence in the Licence tab.',
      'lic.key': 'Licence key', 'lic.activate': 'Activate', 'lic.transfer': 'Move the licence to this PC',
      'lic.o.activated': 'Licence activated. Thank you!', 'lic.o.badFormat': 'This key is not in the right format.',
      'lic.o.notReady': 'Activation is not available in this version.', 'lic.o.unknownKey': 'Unknown key.',
      'lic.o.activeElsewhere': 'This key is already active on another PC: {pc}. You can move it to this one.',
      'lic.o.tooSoon': 'This licence was moved recently: next move possible on {date}.',
      'lic.o.revoked': 'This key was revoked.', 'lic.o.offline': 'No connection to the licence service. Try again later.',
      'lic.o.serviceError': 'The licence service answered with an error. Try again later.',
    },
  });

  const left = ms => {
    const m = Math.max(0, Math.floor((ms || 0) / 60000));
    return Math.floor(m / 60) + ' h ' + String(m % 60).padStart(2, '0') + ' min';
  };
  const date = iso => iso ? new Date(iso).toLocaleString(App.app.lang, { dateStyle: 'long', timeStyle: 'short' }) : '?';

  // Résumé d'une ligne, repris par la section État.
  App.licenceText = l => t('lic.s.' + l.status, l.status) + (l.status === 'trial' ? ' · ' + left(l.remainingMs) : '')
    + (l.blocked ? ' · ' + t('lic.stopped') : '');

  // Bloqué : bandeau tant que ça dure. Essai pas encore signalé : bandeau, puis licenceNotified ;
  // il reste affiché pendant l'essai.
  function update(l) {
    if (!l || typeof l !== 'object') return;
    lic.data = App.app.licence = l;
    if (l.blocked) {
      App.notice(t('lic.blocked'));
      lic.shown = 'blocked';
    } else if (lic.shown === 'blocked' || (lic.shown === 'trial' && l.status !== 'trial')) {
      App.notice('');
      lic.shown = null;
    }
    if (!l.blocked && l.status === 'trial' && !l.notified && !lic.told) {
      lic.told = true;
      lic.shown = 'trial';
      App.notice(fill(t('lic.trialNotice'), { time: left(l.remainingMs) }));
      App.send('licenceNotified').then(update, () => {});
    }
    App.draw('licence');
    App.draw('state');
  }

  async function activate(transfer) {
    lic.busy = true;
    App.draw('licence');
    try {
      const r = await App.send('activateLicence', { key: lic.key.trim(), transfer });
      lic.outcome = r.outcome || null;
      if (lic.outcome && lic.outcome.kind === 'activated') lic.key = '';
      update(r);
    } catch (e) { lic.outcome = { error: e.message }; }
    lic.busy = false;
    App.draw('licence');
  }

  function drawOutcome(o) {
    if (!o) return null;
    const ok = o.kind === 'activated';
    const text = o.error || fill(t('lic.o.' + o.kind, o.kind), { pc: o.otherPc || '?', date: date(o.transferAllowedAt) });
    return [h('p', { className: ok ? 'status' : 'status error', textContent: text }),
      o.kind === 'activeElsewhere' ? h('button', { textContent: t('lic.transfer'), disabled: lic.busy, onclick: () => activate(true) }) : null];
  }

  App.section({
    id: 'licence',
    title: 'tab.licence',
    draw() {
      const l = lic.data;
      if (!l) return h('h2', { textContent: t('tab.licence') });
      const row = App.row;
      return [h('h2', { textContent: t('tab.licence') }),
        row(t('lic.status'), t('lic.s.' + l.status, l.status)),
        l.status === 'trial' ? row(t('lic.left'), left(l.remainingMs)) : null,
        l.expires ? row(t('lic.expires'), date(l.expires)) : null,
        l.reason ? row(t('lic.reason'), t('lic.r.' + l.reason, l.reason)) : null,
        l.status === 'licensed' ? null : [
          h('label', { className: 'field' }, t('lic.key'), h('input', { type: 'text', value: lic.key, placeholder: 'XXXX-XXXX-XXXX-XXXX',
            oninput: e => { lic.key = e.target.value; } })),
          h('button', { textContent: t('lic.activate'), disabled: lic.busy, onclick: () => activate(false) })],
        drawOutcome(lic.outcome)];
    },
    async load() {
      try { update(await App.send('getLicence')); } catch (e) { App.notice(e.message); }
    },
  });

  App.on('licence', update);
})();

// ----- Réglages : chaque modification part seule (setSettings partiel) -----
(() => {
  const { h, t } = App;
  // [clé, genre, valeurs ou bornes] ; une chaîne seule ouvre un groupe.
  const FIELDS = [
    'set.general',
    ['language', 'select', ['fr', 'en']],
    ['theme', 'select', ['violet', 'raspberry', 'coral', 'glacier', 'mint', 'amber']],
    ['toggleHotkey', 'text'],
    ['startWithWindows', 'bool'], ['startMinimized', 'bool'], ['onlyInLinkedGame', 'bool'], ['autoUpdate', 'bool'],
    'set.pads',
    ['padStyle', 'select', ['auto', 'xbox', 'playstation']],
    ['deadzone', 'int', 0, 32767], ['triggerThreshold', 'int', 0, 255], ['pollHz', 'select', [250, 500, 1000]],
    'set.overlay',
    ['overlayHotkey', 'text'],
    ['overlayMode', 'select', ['pad', 'padSimple', 'sticks', 'keyboardMouse']],
    ['overlayStyle', 'select', ['sober', 'sticker', 'neon', 'tournament']],
    ['overlayStick', 'select', ['left', 'right']], ['overlaySimpleSticks', 'select', ['both', 'left']],
    ['overlaySize', 'int', 50, 300], ['overlayOpacity', 'int', 10, 100],
    ['overlayDeadzone', 'num', 0, 1], ['overlayDodgeDeadzone', 'num', 0, 1], ['overlayAdvanced', 'bool'],
  ];
  let error = '';

  App.addTexts({
    fr: {
      'set.general': 'Général', 'set.pads': 'Manettes', 'set.overlay': 'Overlay en jeu', 'set.reset': 'Valeurs par défaut',
      'set.language': 'Langue', 'set.theme': 'Thème', 'set.toggleHotkey': 'Raccourci marche/arrêt',
      'set.startWithWindows': 'Lancer avec Windows', 'set.startMinimized': 'Démarrer réduit',
      'set.onlyInLinkedGame': 'Seulement dans un jeu lié', 'set.autoUpdate': 'Mises à jour automatiques',
      'set.padStyle': 'Type de manette', 'set.deadzone': 'Zone morte des sticks', 'set.triggerThreshold': 'Seuil des gâchettes',
      'set.pollHz': 'Fréquence de lecture (Hz)', 'set.overlayHotkey': "Raccourci de l'overlay", 'set.overlayMode': 'Affichage',
      'set.overlayStyle': 'Style', 'set.overlayStick': 'Stick', 'set.overlaySimpleSticks': 'Sticks (manette simple)',
      'set.overlaySize': 'Taille (%)', 'set.overlayOpacity': 'Opacité (%)', 'set.overlayDeadzone': 'Zone morte (0 à 1)',
      'set.overlayDodgeDeadzone': 'Zone morte des esquives (0 à 1)', 'set.overlayAdvanced': 'Options avancées',
      'opt.fr': 'Français', 'opt.en': 'English', 'opt.violet': 'Violet', 'opt.raspberry': 'Framboise', 'opt.coral': 'Corail',
      'opt.glacier': 'Glacier', 'opt.mint': 'Menthe', 'opt.amber': 'Ambre', 'opt.auto': 'Automatique',
      'opt.pad': 'Manette', 'opt.padSimple': 'Manette simple', 'opt.sticks': 'Sticks', 'opt.keyboardMouse': 'Clavier et souris',
      'opt.sober': 'Sobre', 'opt.sticker': 'Sticker', 'opt.neon': 'Néon', 'opt.tournament': 'Tournoi',
      'opt.left': 'Gauche', 'opt.right': 'Droit', 'opt.both': 'Les deux',
    },
    en: {
      'set.general': 'General', 'set.pads': 'Controllers', 'set.overlay': 'In-game overlay', 'set.reset': 'Default values',
      'set.language': 'Language', 'set.theme': 'Theme', 'set.toggleHotkey': 'On/off shortcut',
      'set.startWithWindows': 'Start with Windows', 'set.startMinimized': 'Start minimized',
      'set.onlyInLinkedGame': 'Only in a linked game', 'set.autoUpdate': 'Automatic updates',
      'set.padStyle': 'Controller type', 'set.deadzone': 'Stick dead zone', 'set.triggerThreshold': 'Trigger threshold',
      'set.pollHz': 'Polling rate (Hz)', 'set.overlayHotkey': 'Overlay shortcut', 'set.overlayMode': 'Display',
      'set.overlayStyle': 'Style', 'set.overlayStick': 'Stick', 'set.overlaySimpleSticks': 'Sticks (simple controller)',
      'set.overlaySize': 'Size (%)', 'set.overlayOpacity': 'Opacity (%)', 'set.overlayDeadzone': 'Dead zone (0 to 1)',
      'set.overlayDodgeDeadzone': 'Dodge dead zone (0 to 1)', 'set.overlayAdvanced': 'Advanced options',
      'opt.fr': 'Français', 'opt.en': 'English', 'opt.violet': 'Violet', 'opt.raspberry': 'Raspberry', 'opt.coral': 'Coral',
      'opt.glacier': 'Glacier', 'opt.mint': 'Mint', 'opt.amber': 'Amber', 'opt.auto': 'Automatic',
      'opt.pad': 'Controller', 'opt.padSimple': 'Simple controller', 'opt.sticks': 'Sticks', 'opt.keyboardMouse': 'Keyboard and mouse',
      'opt.sober': 'Sober', 'opt.sticker': 'Sticker', 'opt.neon': 'Neon', 'opt.tournament': 'Tournament',
      'opt.left': 'Left', 'opt.right': 'Right', 'opt.both': 'Both',
    },
  });

  // Réponse : les réglages nettoyés par le moteur, ou une erreur et les valeurs d'avant.
  async function push(partial) {
    try {
      error = '';
      App.applySettings(await App.send(partial ? 'setSettings' : 'resetSettings', partial || undefined));
    } catch (e) {
      error = e.message;
      App.draw('settings');
    }
  }

  function input(key, kind, a, b) {
    const value = App.app.settings[key];
    const set = v => push({ [key]: v });
    switch (kind) {
      case 'bool':
        return h('input', { type: 'checkbox', checked: !!value, onchange: e => set(e.target.checked) });
      case 'select':
        return h('select', { onchange: e => set(typeof a[0] === 'number' ? Number(e.target.value) : e.target.value) },
          a.map(v => h('option', { value: v, textContent: t('opt.' + v, String(v)), selected: v === value })));
      case 'text':
        return h('input', { type: 'text', value: value ?? '', onchange: e => set(e.target.value.trim()) });
      default:
        return h('input', { type: 'number', min: a, max: b, step: kind === 'int' ? 1 : 0.01, value: value ?? '',
          onchange: e => e.target.value !== '' && set(Number(e.target.value)) });
    }
  }

  App.section({
    id: 'settings',
    title: 'tab.settings',
    draw() {
      return [h('h2', { textContent: t('tab.settings') }),
        FIELDS.map(f => typeof f === 'string' ? h('h3', { textContent: t(f) })
          : h('label', { className: f[1] === 'bool' ? 'check' : 'field' },
            f[1] === 'bool' ? [input(...f), t('set.' + f[0])] : [t('set.' + f[0]), input(...f)])),
        h('button', { textContent: t('set.reset'), onclick: () => push(null) }),
        error ? h('p', { className: 'status error', textContent: error }) : null];
    },
  });
})();
