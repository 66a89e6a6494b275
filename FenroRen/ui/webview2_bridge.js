// The page's side of the reader's JSON bridge: call(method, ...args) posts {id, method, args}
// and resolves with the reply {id, ok, result|error} of the same id; {type:"event", event, data}
// messages go to the listeners registered with on(event, fn).
(function () {
  if (window.cymezo || !window.chrome || !window.chrome.webview) return;
  var nextId = 1, pending = {}, listeners = {};
  window.chrome.webview.addEventListener('message', function (e) {
    var msg = e.data;
    if (typeof msg === 'string') { try { msg = JSON.parse(msg); } catch (_) { return; } }
    if (!msg) return;
    if (msg.type === 'event') {
      (listeners[msg.event] || []).concat(listeners['*'] || []).forEach(function (fn) { fn(msg.data, msg.event); });
      return;
    }
    var p = pending[msg.id];
    if (!p) return;
    delete pending[msg.id];
    if (msg.ok) p.resolve(msg.result); else p.reject(new Error(msg.error || 'Request failed.'));
  });
  window.cymezo = {
    call: function (method) {
      var args = Array.prototype.slice.call(arguments, 1), id = nextId++;
      return new Promise(function (resolve, reject) {
        pending[id] = { resolve: resolve, reject: reject };
        window.chrome.webview.postMessage({ id: id, method: method, args: args });
      });
    },
    on: function (event, fn) { (listeners[event] = listeners[event] || []).push(fn); }
  };
})();
