// Call layer over window.chrome.webview (the WebView2 host): idm.call(method, ...args) posts
// {id, method, args} and returns a promise that the host's {id, ok, result} / {id, ok: false, error}
// reply settles; {type: "update", snap} messages go to the idm.onUpdate listeners.
(function () {
  'use strict';
  var webview = window.chrome && window.chrome.webview;
  var pending = {};
  var nextId = 1;
  var listeners = [];

  if (webview) {
    webview.addEventListener('message', function (ev) {
      var msg = ev.data;
      if (!msg) return;
      if (msg.type === 'update') {
        listeners.forEach(function (fn) { fn(msg.snap); });
        return;
      }
      var p = msg.id != null && pending[msg.id];
      if (!p) return;
      delete pending[msg.id];
      if (msg.ok) p.resolve(msg.result);
      else p.reject(new Error(msg.error || 'bridge error'));
    });
  }

  window.idm = {
    call: function (method) {
      var args = Array.prototype.slice.call(arguments, 1);
      return new Promise(function (resolve, reject) {
        if (!webview) { reject(new Error('The WebView2 bridge is not available.')); return; }
        var id = nextId++;
        pending[id] = { resolve: resolve, reject: reject };
        webview.postMessage({ id: id, method: method, args: args });
      });
    },
    onUpdate: function (fn) { listeners.push(fn); }
  };
})();
