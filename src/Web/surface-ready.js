// Page readiness relay: the shell arms it with the navigation's ticket, and it answers
// {type:"surfaceReady", ticket} once the page has signalled real content (draveria:surface-ready).
(function () {
  if (!window.chrome || !window.chrome.webview) return;
  var signalled = false;
  var armed = null;
  var send = function () {
    if (!signalled || armed === null) return;
    window.chrome.webview.postMessage(JSON.stringify({ type: 'surfaceReady', ticket: armed }));
    armed = null;
  };
  window.addEventListener('draveria:surface-ready', function () { signalled = true; send(); });
  window.__draveriaArmSurface = function (ticket) { armed = String(ticket); send(); };
})();
