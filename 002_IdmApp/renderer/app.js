// The dashboard: renders the host's snapshot (sent every second) and wires each control to its
// bridge method, showing what comes back in the status line.
(function () {
  'use strict';
  var GB = 1073741824, MB = 1048576;
  var snap = null, refill = true, listsKey = '', icons = {}, picked = null;

  function $(id) { return document.getElementById(id); }
  function text(id, v) { $(id).textContent = v; }
  function esc(s) { return String(s == null ? '' : s).replace(/[&<>"]/g, function (c) { return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]; }); }
  function bytes(b) {
    b = b || 0;
    if (b >= GB) return (b / GB).toFixed(b >= 10 * GB ? 1 : 2) + ' GB';
    return (b / MB).toFixed(b >= 100 * MB ? 0 : 1) + ' MB';
  }
  function speed(bps, unit) {
    if (unit === 'mbs') return (bps / MB).toFixed(1) + ' MB/s';
    if (unit === 'kbs') return (bps * 8 / 1000).toFixed(0) + ' Kbps';
    return (bps * 8 / 1e6).toFixed(1) + ' Mbps';
  }
  function duration(sec) { return Math.floor(sec / 3600) + ' h ' + Math.floor(sec % 3600 / 60) + ' min'; }
  function num(id) { var v = parseFloat($(id).value); return isNaN(v) ? 0 : v; }
  function numbers(id) { return $(id).value.split(',').map(function (s) { return parseFloat(s); }).filter(function (v) { return !isNaN(v); }); }
  function isoDay(d) { return new Date(d.getTime() - d.getTimezoneOffset() * 60000).toISOString().slice(0, 10); }

  function status(msg, cls) { var s = $('status'); s.textContent = msg; s.className = cls || 'muted'; }

  // Calls a bridge method and shows what came back.
  function call(method) {
    var args = Array.prototype.slice.call(arguments);
    status(method + '…');
    return idm.call.apply(null, args).then(function (r) {
      var shown = r !== null && typeof r === 'object' ? JSON.stringify(r) : String(r);
      status(method + ': ' + (shown.length > 160 ? shown.slice(0, 160) + '…' : shown), r === false ? 'warn' : 'ok');
      refill = true;
      return r;
    }, function (e) { status(method + ' failed: ' + e.message, 'bad'); throw e; });
  }
  function on(id, fn) { $(id).addEventListener('click', function (ev) { ev.preventDefault(); fn(); }); }

  // ------------------------------------------------------------------ rendering
  function render(s) {
    snap = s;
    var st = s.settings, unit = st.speedUnit, c = s.cycle, t = s.today, cap = s.capture;
    text('mode', s.mode);
    text('elevated', s.elevated ? 'yes' : 'no');
    text('down', speed(s.speed.downBps, unit));
    text('up', speed(s.speed.upBps, unit));
    text('session', bytes(s.session.in) + ' in / ' + bytes(s.session.out) + ' out');
    $('integrity').style.display = s.integrity.ok ? 'none' : 'block';
    text('integrity', 'Application files do not match the installed build: ' + s.integrity.modified.join(', '));

    text('cycleDates', c.startIso + ' – ' + c.endIso + ' (' + c.days + ' days)');
    text('cycleDaysLeft', c.daysLeft + ' days left');
    text('cycleUsed', bytes(c.totalIn + c.totalOut) + ' of ' + (c.quotaBytes ? bytes(c.quotaBytes) : 'no quota'));
    $('cycleBar').style.width = c.pct + '%';
    text('cycleRemaining', bytes(c.remainingBytes));
    text('cyclePct', c.pct.toFixed(1) + ' % used');
    text('cycleFree', bytes(c.freeBytes));

    text('todayUsed', bytes(t.usedBytes) + ' on ' + t.date);
    $('todayBar').style.width = t.pct + '%';
    text('todayCap', t.dailyCapBytes ? bytes(t.dailyCapBytes) : 'none');
    text('todayPct', t.pct.toFixed(1) + ' % of cap');
    text('todayFree', bytes(t.freeBytes));

    text('blocked', s.blocked.active ? 'BLOCKED: ' + s.blocked.reason + ' limit since ' + new Date(s.blocked.since).toLocaleString()
      : s.saver.applied && s.saver.applied !== 'off' ? 'enforcing (' + s.saver.applied + ')' : 'open');
    text('paused', s.pausedUntil > s.now ? 'paused until ' + new Date(s.pausedUntil).toLocaleTimeString() : '');
    text('firewallOk', s.firewallLastOK ? 'OK' : 'NOT APPLIED');
    $('firewallOk').className = s.firewallLastOK ? 'ok' : 'bad';
    text('engine', s.enforcement.engine);
    text('wfpReady', s.enforcement.wfpReady ? 'ready' : 'missing');
    text('firewallError', s.firewallError || '');
    text('wfpError', s.enforcement.wfpError ? 'WFP: ' + s.enforcement.wfpError : '');

    text('savedBytes', bytes(s.saved.savedBytes));
    text('enforceTime', duration(s.saved.enforceSec));
    text('capture', cap.active ? 'running ' + cap.sec + ' s: ' + bytes(cap.in) + ' in / ' + bytes(cap.out) + ' out'
      : cap.done ? 'last: ' + cap.sec + ' s, ' + bytes(cap.in) + ' in / ' + bytes(cap.out) + ' out' : 'idle');
    drawHistory(s.history);
    $('bursts').innerHTML = s.bursts.length ? s.bursts.map(function (b) {
      return esc(new Date(b.ts).toLocaleTimeString() + '  ' + b.name + ': ' + b.mb + ' MB in a minute');
    }).join('<br>') : 'none';
    text('version', s.version);
    $('disclaimer').style.display = s.disclaimerShown ? 'none' : 'flex';

    document.querySelectorAll('[data-setting]').forEach(function (box) { box.checked = !!st[box.dataset.setting]; });
    $('autostart').checked = !!st.autostart;
    if (refill) fillInputs(st, c);
    renderLists(s);
  }

  // Form fields follow the settings after load and after each change, not while the user types.
  function fillInputs(st, c) {
    refill = false;
    $('speedUnit').value = st.speedUnit;
    $('quotaGb').value = +(st.quotaBytes / GB).toFixed(2);
    $('dailyCapGb').value = +(st.dailyCapBytes / GB).toFixed(2);
    $('cycleDays').value = String(st.cycleDays);
    $('customDays').value = st.customDays;
    $('anchorIso').value = c.startIso;
    $('thresholdsPct').value = st.thresholdsPct.join(', ');
    $('warnGbLeft').value = st.warnBytesLeft.map(function (b) { return +(b / GB).toFixed(2); }).join(', ');
    $('burstEnabled').checked = st.burst.enabled;
    $('burstMb').value = st.burst.perMinMB;
    $('burstCooldown').value = st.burst.cooldownMin;
    $('throttleEnabled').checked = st.throttle.enabled;
    $('throttlePct').value = st.throttle.ratePct;
    $('freeEnabled').checked = st.freeWindow.enabled;
    $('freeStart').value = st.freeWindow.start;
    $('freeEnd').value = st.freeWindow.end;
  }

  function drawHistory(h) {
    var max = 1;
    h.forEach(function (p) { max = Math.max(max, p.in, p.out); });
    function line(key) { return h.map(function (p, i) { return (180 - h.length + i) + ',' + (70 - 68 * p[key] / max).toFixed(1); }).join(' '); }
    $('histIn').setAttribute('points', line('in'));
    $('histOut').setAttribute('points', line('out'));
  }

  function exemptEntry(path, name) {
    return snap.appsList.filter(function (a) { return path ? a.path && a.path.toLowerCase() === path.toLowerCase() : !a.path && a.name === name; })[0];
  }

  function renderLists(s) {
    var key = JSON.stringify([s.apps, s.appsList, s.settings.blockedApps]);
    if (key === listsKey) return;
    listsKey = key;
    $('apps').innerHTML = s.apps.map(function (a, i) {
      return '<tr><td><img data-icon="' + esc(a.path || '') + '" alt=""></td><td title="' + esc(a.path || '') + '">' + esc(a.name) +
        '</td><td>' + bytes(a.cycleTotal) + '</td><td>' + bytes(a.todayTotal) + '</td><td><input type="checkbox" data-exempt="' + i + '"' +
        (a.exempt ? ' checked' : '') + '></td><td>' + (a.path ? '<button data-block="' + i + '">Block</button>' : '') + '</td></tr>';
    }).join('') || '<tr><td class="muted">No app traffic metered yet.</td></tr>';
    $('exempts').innerHTML = s.appsList.map(function (a) {
      return '<tr><td>' + esc(a.name) + '</td><td class="muted">' + esc(a.path || '') + '</td><td><label><input type="checkbox" data-toggle="' + esc(a.id) + '"' +
        (a.exempt ? ' checked' : '') + '> exempt</label></td><td><button data-remove="' + esc(a.id) + '">Remove</button></td></tr>';
    }).join('') || '<tr><td class="muted">None.</td></tr>';
    $('blockedApps').innerHTML = s.settings.blockedApps.map(function (b) {
      return '<tr><td>' + esc(b.name) + '</td><td class="muted">' + esc(b.path) + '</td><td><button data-unblock="' + esc(b.id) + '">Unblock</button></td></tr>';
    }).join('') || '<tr><td class="muted">None.</td></tr>';
    document.querySelectorAll('img[data-icon]').forEach(function (img) {
      var p = img.dataset.icon;
      if (!p) return;
      if (!(p in icons)) icons[p] = idm.call('getIcon', p).catch(function () { return null; });
      icons[p].then(function (url) { if (url) img.src = url; });
    });
  }

  // ------------------------------------------------------------------ controls
  on('setQuota', function () { call('setQuota', Math.round(num('quotaGb') * GB)); });
  on('setCycle', function () {
    var days = $('cycleDays').value;
    call('setCycle', { cycleDays: days === 'custom' ? 'custom' : parseInt(days, 10), customDays: Math.max(1, num('customDays')), anchorIso: $('anchorIso').value || null });
  });
  on('resetCycle', function () { if (confirm('Reset this cycle\'s usage to zero?')) call('resetCycle'); });
  on('setDailyCap', function () { call('setDailyCap', Math.round(num('dailyCapGb') * GB)); });
  document.querySelectorAll('[data-setting]').forEach(function (box) {
    box.addEventListener('change', function () { var patch = {}; patch[box.dataset.setting] = box.checked; call('setSettings', patch); });
  });
  $('speedUnit').addEventListener('change', function () { call('setSettings', { speedUnit: $('speedUnit').value }); });
  on('setThresholds', function () { call('setSettings', { thresholdsPct: numbers('thresholdsPct').map(Math.round) }); });
  on('setWarnLeft', function () { call('setSettings', { warnBytesLeft: numbers('warnGbLeft').map(function (g) { return Math.round(g * GB); }) }); });
  on('setFreeWindow', function () { call('setSettings', { freeWindow: { enabled: $('freeEnabled').checked, start: $('freeStart').value, end: $('freeEnd').value } }); });
  on('listAdapters', function () {
    call('listAdapters').then(function (list) {
      var chosen = snap ? snap.settings.adapters : [];
      $('adapters').innerHTML = list.map(function (a) {
        return '<option value="' + esc(a.Name) + '"' + (chosen.indexOf(a.Name) >= 0 ? ' selected' : '') + '>' + esc(a.Name + ' – ' + a.InterfaceDescription + ' (' + a.Status + ', ' + a.LinkSpeed + ')') + '</option>';
      }).join('');
    });
  });
  on('setAdapters', function () {
    call('setSettings', { adapters: Array.prototype.map.call($('adapters').selectedOptions, function (o) { return o.value; }) });
  });
  on('setBurst', function () { call('setBurst', { enabled: $('burstEnabled').checked, perMinMB: Math.round(num('burstMb')), cooldownMin: Math.round(num('burstCooldown')) }); });
  on('setThrottle', function () { call('setThrottle', { enabled: $('throttleEnabled').checked, ratePct: Math.round(num('throttlePct')) }); });
  on('resetThrottle', function () { call('resetThrottle'); });
  on('captureStart', function () { call('captureStart'); });
  on('captureStop', function () { call('captureStop'); });
  on('resetSavedMeter', function () { call('resetSavedMeter'); });
  on('pauseBlocking', function () { call('pauseBlocking', Math.round(num('pauseMin'))); });
  on('resumeBlocking', function () { call('resumeBlocking'); });
  on('releaseNow', function () { call('releaseNow'); });
  $('autostart').addEventListener('change', function () { call('setAutostart', $('autostart').checked); });
  on('dismissDisclaimer', function () { call('dismissDisclaimer').then(function () { $('disclaimer').style.display = 'none'; }); });

  // App lists: exempt, block, unblock, remove.
  document.addEventListener('change', function (ev) {
    var d = ev.target.dataset;
    if (d.exempt != null) {
      var a = snap.apps[+d.exempt], entry = exemptEntry(a.path, a.name);
      if (entry) call('toggleExempt', entry.id, ev.target.checked);
      else call('addExemptApp', { name: a.name, path: a.path });
    } else if (d.toggle != null) call('toggleExempt', d.toggle, ev.target.checked);
  });
  document.addEventListener('click', function (ev) {
    var d = ev.target.dataset;
    if (d.block != null) { var a = snap.apps[+d.block]; call('blockApp', { name: a.name, path: a.path }); }
    else if (d.unblock != null) call('unblockApp', d.unblock);
    else if (d.remove != null) call('removeExemptApp', d.remove);
    else if (d.external) { ev.preventDefault(); call('openExternal', d.external); }
    else if (d.legal) {
      call('getLegal', d.legal).then(function (r) {
        $('legal').style.display = 'block';
        $('legal').textContent = r.ok ? r.title + '\n\n' + r.text : r.error;
      });
    }
  });
  function pick(p) { picked = p; text('picked', p ? p.name + (p.path ? ' (' + p.path + ')' : '') : ''); }
  on('browseExe', function () { call('browseExe').then(function (r) { if (r) pick(r); }); });
  on('listProcesses', function () {
    call('listProcesses').then(function (list) {
      $('processes').innerHTML = '<option value="">choose…</option>' + list.map(function (p, i) {
        return '<option value="' + i + '">' + esc(p.name + (p.path ? ' – ' + p.path : '')) + '</option>';
      }).join('');
      $('processes').onchange = function () { pick(list[+$('processes').value] || null); };
    });
  });
  on('exemptPicked', function () { if (picked) call('addExemptApp', { name: picked.name, path: picked.path }); });
  on('blockPicked', function () { if (picked && picked.path) call('blockApp', { name: picked.name, path: picked.path }); });

  // History for a date range.
  on('getRange', function () {
    var from = $('rangeFrom').value, to = $('rangeTo').value;
    call('getRangeUsage', from, to).then(function (r) {
      text('rangeResult', r.noData ? 'No data in this range.' : bytes(r.in) + ' in / ' + bytes(r.out) + ' out on ' + r.daysWithData + ' day(s); saved ' +
        bytes(r.savedBytes) + ' over ' + duration(r.enforceSec) + '. Top apps: ' + r.apps.map(function (a) { return a.name + ' ' + bytes(a.total); }).join(', '));
      return idm.call('getDailyStatus', from, to);
    }).then(function (days) {
      $('rangeDays').innerHTML = Object.keys(days).sort().map(function (k) {
        return '<tr><td>' + esc(k) + '</td><td>' + bytes(days[k].t) + '</td><td class="muted">' + duration(days[k].es) + ' enforced</td></tr>';
      }).join('');
    });
  });

  // Diagnostics, with a Fix button per issue.
  function showDiag(r) {
    text('diagSummary', r.ok ? 'No problems found.' : r.issues.length + ' problem(s) found.');
    $('diagIssues').innerHTML = r.issues.map(function (i) {
      return '<tr><td class="' + (i.severity === 'low' ? 'warn' : 'bad') + '">' + esc(i.severity) + '</td><td><b>' + esc(i.title) + '</b><br><span class="muted">' + esc(i.detail) +
        '</span></td><td>' + (i.fix ? '<button data-fix="' + esc(i.id) + '">' + esc(i.fix) + '</button>' : '') + '</td></tr>';
    }).join('');
  }
  on('diagnose', function () { call('diagnose').then(showDiag); });
  $('diagIssues').addEventListener('click', function (ev) {
    var id = ev.target.dataset.fix;
    if (!id) return;
    call('fixIssue', id).then(function (r) {
      showDiag(r.after);
      text('diagSummary', (r.fixed ? 'Fixed: ' : 'Not fixed: ') + r.note);
    });
  });

  window.addEventListener('error', function (e) { idm.call('logDebug', e.message + ' at ' + e.filename + ':' + e.lineno).catch(function () { }); });

  var today = new Date();
  $('rangeTo').value = isoDay(today);
  $('rangeFrom').value = isoDay(new Date(today.getTime() - 6 * 86400000));
  idm.onUpdate(render);
  idm.call('getSnapshot').then(function (s) { render(s); status('Connected.'); }, function (e) { status(e.message, 'bad'); });
})();
