// The overlay's page: talks to its host only through window.chrome.webview, posting strings of JSON
// and reading host messages as objects from event.data.
(function () {
  var $ = function (id) { return document.getElementById(id); };
  var state = { settings: {}, baseUrl: '', mode: 'full', timers: [], alerted: {} };
  var pending = {}, nextId = 0, refreshTimer = null, lastMiniSize = '';
  var alertSound = $('alert-sound');

  function post(message) { window.chrome.webview.postMessage(JSON.stringify(message)); }

  // Service calls go through the host, which adds the token; replies are matched by id.
  function api(method, path) {
    var id = String(++nextId);
    post({ type: 'api', id: id, method: method, path: path });
    return new Promise(function (resolve) { pending[id] = resolve; });
  }

  function setSignedIn(on) {
    $('signed-in').hidden = !on;
    $('signed-out').hidden = on;
    $('login').hidden = false;
    $('login-cancel').hidden = true;
    clearInterval(refreshTimer);
    state.timers = [];
    render();
    if (on) {
      loadGuilds();
      refreshTimer = setInterval(loadTimers, 30000);
    }
  }

  function loadGuilds() {
    api('GET', '/api/app/guilds').then(function (reply) {
      if (reply.status === 401) return setSignedIn(false);
      if (reply.status !== 200) return;
      var select = $('guild');
      select.length = 1;
      JSON.parse(reply.body).forEach(function (guild) { select.add(new Option(guild.name, guild.id)); });
      select.value = state.settings.guildId || '';
      if (select.selectedIndex < 0) select.value = '';
      loadTimers();
    });
  }

  function loadTimers() {
    var guildId = $('guild').value;
    if (!guildId) { state.timers = []; return render(); }
    api('GET', '/api/app/guilds/' + encodeURIComponent(guildId) + '/timers').then(function (reply) {
      if (reply.status === 401) return setSignedIn(false);
      if (reply.status === 200) { state.timers = JSON.parse(reply.body); render(); }
    });
  }

  function countdown(ms) {
    if (ms <= 0) return '젠!';
    var s = Math.floor(ms / 1000), h = Math.floor(s / 3600), m = Math.floor(s / 60) % 60;
    return (h ? h + ':' : '') + (h && m < 10 ? '0' : '') + m + ':' + ('0' + s % 60).slice(-2);
  }

  function row(timer, now) {
    var li = document.createElement('li'), left = timer.nextAt - now, s = state.settings;
    var alertMs = s.alertMinutes * 60000, key = timer.name + '@' + timer.nextAt;
    if (left > 0 && left <= alertMs) {
      li.className = 'alert';
      if (!state.alerted[key]) {
        state.alerted[key] = true;
        if (s.sound) { alertSound.currentTime = 0; alertSound.play().catch(function () {}); }
      }
    }
    var parts = [['name', timer.name], ['count', countdown(left)]];
    if (s.showActor && timer.actor) parts.push(['extra', timer.actor]);
    if (s.showLoot && timer.loot) parts.push(['extra', timer.loot]);
    parts.forEach(function (part) {
      var span = document.createElement('span');
      span.className = part[0];
      span.textContent = part[1];
      li.appendChild(span);
    });
    return li;
  }

  function render() {
    var now = Date.now(), list = $('timers'), mini = $('mini-timers');
    list.textContent = '';
    mini.textContent = '';
    state.timers.forEach(function (timer) { list.appendChild(row(timer, now)); });
    var count = state.settings.miniCount;
    if (!count) count = Math.max(1, Math.floor((window.innerHeight - 8) / 22));
    state.timers.slice(0, count).forEach(function (timer) { mini.appendChild(row(timer, now)); });
    if (!mini.firstChild) mini.innerHTML = '<li>' + ($('signed-in').hidden ? '로그인 필요' : '보스 없음') + '</li>';
    if (state.mode === 'mini') {
      var box = $('mini').getBoundingClientRect(), size = Math.ceil(box.width + 4) + 'x' + Math.ceil(box.height + 4);
      if (size !== lastMiniSize) {
        lastMiniSize = size;
        post({ type: 'mini-size', width: box.width + 4, height: box.height + 4, dpr: window.devicePixelRatio });
      }
    }
  }

  function applyMode(mode) {
    state.mode = mode;
    lastMiniSize = '';
    document.body.classList.toggle('mini', mode === 'mini');
    render();
  }

  function applySettings() {
    var s = state.settings;
    ['opacity', 'miniCount', 'alertMinutes'].forEach(function (key) { $(key).value = s[key]; });
    ['sound', 'showActor', 'showLoot', 'fullTopMost', 'miniLocked'].forEach(function (key) { $(key).checked = s[key]; });
    document.body.style.setProperty('--opacity', s.opacity);
    document.body.classList.toggle('locked', !!s.miniLocked);
    render();
  }

  var handlers = {
    init: function (m) {
      state.settings = m.settings;
      state.baseUrl = m.baseUrl;
      $('version').textContent = 'v' + m.version;
      $('hotkey-note').hidden = m.hotkeysOk;
      applySettings();
      applyMode(m.mode);
      setSignedIn(m.loggedIn);
    },
    api: function (m) {
      var resolve = pending[m.id];
      delete pending[m.id];
      if (resolve) resolve(m);
    },
    'login-ok': function () { $('login-status').textContent = ''; setSignedIn(true); },
    'login-fail': function (m) {
      $('login').hidden = false;
      $('login-cancel').hidden = true;
      $('login-status').textContent = m.cancelled ? '로그인을 취소했습니다.' : '로그인하지 못했습니다. 다시 시도해 주세요.';
    },
    mode: function (m) { applyMode(m.mode); },
    lock: function (m) { state.settings.miniLocked = m.locked; applySettings(); },
    'update-available': function (m) {
      $('update').hidden = false;
      $('update-text').textContent = '새 버전 ' + m.version + '이 있습니다.';
      $('update-install').disabled = false;
    },
    'update-installing': function (m) {
      $('update-text').textContent = m.version + ' 설치 중…';
      $('update-install').disabled = true;
    },
    'update-failed': function (m) {
      $('update-text').textContent = m.message;
      $('update-install').disabled = false;
    }
  };

  window.chrome.webview.addEventListener('message', function (e) {
    var handler = handlers[e.data.type];
    if (handler) handler(e.data);
  });

  $('login').onclick = function () {
    $('login').hidden = true;
    $('login-cancel').hidden = false;
    $('login-status').textContent = '브라우저에서 로그인을 마쳐 주세요…';
    post({ type: 'login' });
  };
  $('login-cancel').onclick = function () { post({ type: 'login-cancel' }); };
  $('logout').onclick = function () { post({ type: 'logout' }); setSignedIn(false); };
  $('home').onclick = function (e) { e.preventDefault(); post({ type: 'open', url: state.baseUrl + '/' }); };
  $('update-install').onclick = function () { post({ type: 'update-install' }); };
  $('close').onclick = function () { post({ type: 'close' }); };
  $('to-mini').onclick = function () { post({ type: 'mode', mode: 'mini' }); };
  $('to-full').onclick = function () { post({ type: 'mode', mode: 'full' }); };
  $('guild').onchange = function () {
    state.settings.guildId = this.value;
    post({ type: 'setting', key: 'guildId', value: this.value });
    loadTimers();
  };

  function setting(key, value) {
    state.settings[key] = value;
    post({ type: 'setting', key: key, value: value });
    applySettings();
  }
  ['opacity', 'miniCount', 'alertMinutes'].forEach(function (key) {
    $(key).onchange = function () { setting(key, Number(this.value)); };
  });
  ['sound', 'showActor', 'showLoot', 'fullTopMost', 'miniLocked'].forEach(function (key) {
    $(key).onchange = function () { setting(key, this.checked); };
  });

  function startDrag(e) {
    if (e.button === 0 && e.target.tagName !== 'BUTTON') post({ type: 'drag' });
  }
  $('bar').onmousedown = startDrag;
  $('mini').onmousedown = startDrag;
  Array.prototype.forEach.call(document.querySelectorAll('.grip'), function (grip) {
    grip.onmousedown = function (e) {
      if (e.button === 0) { e.preventDefault(); post({ type: 'resize', edge: grip.dataset.edge }); }
    };
  });

  setInterval(render, 1000);
  window.addEventListener('resize', render);
  post({ type: 'ready' });
})();
