// The desktop bridge: window.draveriaDesktop lets the workspace page talk to the shell. Each call posts
// one JSON message through WebView2; the shell acts only on messages from the app's own origin.
(function () {
  if (!window.chrome || !window.chrome.webview || window.draveriaDesktop) return;
  var post = function (message) { window.chrome.webview.postMessage(JSON.stringify(message)); };
  var pageTheme = function () {
    var root = document.documentElement;
    var theme = root && root.dataset ? root.dataset.appTheme : null;
    if (theme === 'dark' || theme === 'light') return theme;
    return root && root.classList.contains('dark') ? 'dark' : 'light';
  };
  window.draveriaDesktop = Object.freeze({
    notify: function (n) { n = n || {}; post({ type: 'notify', title: n.title, body: n.body, href: n.href }); },
    openExternal: function (url) { post({ type: 'openExternal', url: url }); },
    sessionExpired: function () { post({ type: 'sessionExpired' }); },
    signedOut: function () { post({ type: 'signedOut' }); },
    theme: function (theme) { post({ type: 'theme', theme: theme }); }
  });
  var ready = function () { post({ type: 'ready', theme: pageTheme() }); };
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', ready, { once: true });
  else ready();
})();
