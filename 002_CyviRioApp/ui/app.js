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

  function show(id) {
    current = id;
    for (const s of sections) s.el.hidden = s.id !== id;
    drawNav();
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

  return { app, send, on, t, pick, h, addTexts, section, draw, notice, applySettings };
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
  const known = ['enabled', 'activeProfile', 'foregroundExe', 'pads', 'licence', 'messages'];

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

  App.section({
    id: 'state',
    title: 'tab.state',
    draw() {
      const messages = [].concat(state.messages || []).map(pick).filter(Boolean);
      return [
        h('h2', { textContent: t('tab.state') }),
        row(t('state.enabled'), t(state.enabled ? 'state.on' : 'state.off')),
        row(t('state.activeProfile'), text(profileName(state.activeProfile))),
        row(t('state.foregroundExe'), text(state.foregroundExe)),
        row(t('state.pads'), text(state.pads)),
        row(t('state.licence'), text(state.licence)),
        Object.keys(state).filter(k => !known.includes(k)).map(k => row(k, text(state[k]))),
        messages.length ? h('div', { className: 'messages' }, h('h3', { textContent: t('state.messages') }),
          messages.map(m => h('p', { textContent: m }))) : null];
    },
    async load() {
      try { state = await App.send('getState') || {}; } catch (e) { App.notice(e.message); }
      App.draw('state');
    },
  });

  App.on('state', p => { Object.assign(state, p || {}); App.draw('state'); });
})();

// ----- Profils : liste, édition (nom, jeux, liaisons), enregistrement différé -----
(() => {
  const { h, t } = App;
  const SAVE_DELAY_MS = 1000;
  const KINDS = ['none', 'key', 'mouse', 'keys', 'macro', 'text'];
  const prof = { list: [], current: null, dirty: false, timer: 0, status: '' };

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
        cur ? [
          h('button', { textContent: t('prof.duplicate'), onclick: () => run('duplicateProfile', { id: cur.id }) }),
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
        return text('output', { placeholder: a.kind === 'key' ? 'key:1e' : 'mouse:Left' });
      case 'keys':
        return h('input', { type: 'text', value: (a.outputs || []).join(' '), placeholder: t('prof.outputs'),
          oninput: e => { a.outputs = e.target.value.split(/[\s,]+/).filter(Boolean); changed(); } });
      case 'macro': {
        const macros = prof.current.macros || [];
        if (!macros.length) return text('macroId', { placeholder: 'm-…' });
        return h('select', { onchange: e => { a.macroId = e.target.value; changed(); } },
          macros.map(m => h('option', { value: m.id, textContent: m.name || m.id, selected: m.id === a.macroId })));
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
      h('td', {}, h('input', { type: 'text', value: b.input || '', placeholder: 'key:1e · mouse:Left · pad:A',
        oninput: e => { b.input = e.target.value.trim(); changed(); } })),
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
        h('div', { className: 'split' }, drawList(), drawEditor()),
        h('p', { id: 'prof-status', className: 'status', textContent: prof.status })];
    },
    load() { loadList().catch(fail); },
  });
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
