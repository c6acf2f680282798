using System;

namespace AlriLio
{
    // The native <-> page half of the setup wizard: the page calls these methods.
    static class Bridge
    {
        /// <summary>
        /// What the page gets as window.setup. One object, promise based, because the native side
        /// (WebView2) is asynchronous and the page must not block.
        /// </summary>
        public const string Script = @"
(function () {
  var pend = {}, n = 0, prog = [], close = [];
  chrome.webview.addEventListener('message', function (e) {
    var m = e.data;
    if (m.t === 'r') { var f = pend[m.id]; delete pend[m.id]; if (f) f(m.v); }
    else if (m.t === 'progress') prog.forEach(function (f) { f(m.v); });
    else if (m.t === 'close') close.forEach(function (f) { f(); });
  });
  function call(name) {
    var args = Array.prototype.slice.call(arguments, 1);
    return new Promise(function (res) { var id = ++n; pend[id] = res; chrome.webview.postMessage({ id: id, name: name, args: args }); });
  }
  window.setup = {
    info: function () { return call('info'); }, check: function (k) { return call('check', String(k).slice(0, 40)); }, install: function () { return call('install'); },
    cancel: function () { return call('cancel'); }, closeApp: function () { return call('closeApp'); }, chooseFolder: function () { return call('chooseFolder'); },
    uninstall: function () { return call('uninstall'); }, finish: function (o) { return call('finish', o); }, copyDetails: function () { return call('copyDetails'); },
    openLogs: function () { return call('openLogs'); }, uninstallApp: function () { return call('uninstallApp'); }, quit: function () { return call('quit'); }, cancelQuit: function () { return call('cancelQuit'); },
    minimise: function () { call('minimise'); }, openMelrilor: function () { call('openMelrilor'); }, ready: function () { call('ready'); },
    onProgress: function (cb) { prog.push(cb); }, onCloseRequest: function (cb) { close.push(cb); }
  };
  document.addEventListener('mousedown', function (e) {
    var t = e.target;
    if (e.button === 0 && t && t.closest && t.closest('.bar') && !t.closest('button')) call('drag');
  });
})();";
    }
}
