// Stand-in for the WebView2 renderer: window.chrome.webview for a page shown by chromium from the
// loopback server of CoreWebView2.cs. postMessage goes to /__webview/post (in order, once the event
// stream is open), web messages arrive on /__webview/events as "message" events, and links or
// window.open to another place ask /__webview/open first (NavigationStarting / NewWindowRequested).
(function () {
  var target = document.createElement('span'), queue = [], open = false, chain = Promise.resolve();
  var source = location.pathname + location.search;
  function send(json) {
    chain = chain.then(function () {
      return fetch('/__webview/post?source=' + encodeURIComponent(source), { method: 'POST', body: json }).catch(function () {});
    });
  }
  var events = new EventSource('/__webview/events');
  events.onopen = function () { open = true; queue.splice(0).forEach(send); };
  events.addEventListener('message', function (e) {
    target.dispatchEvent(new MessageEvent('message', { data: JSON.parse(e.data) }));
  });
  events.addEventListener('navigate', function (e) { location.href = JSON.parse(e.data).navigate; });
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (message) { var json = JSON.stringify(message); if (open) send(json); else queue.push(json); },
    addEventListener: function (type, listener, options) { target.addEventListener(type, listener, options); },
    removeEventListener: function (type, listener, options) { target.removeEventListener(type, listener, options); }
  };
  var openWindow = window.open;
  function ask(uri, newWindow) {
    fetch('/__webview/open?newWindow=' + (newWindow ? 1 : 0), { method: 'POST', body: uri })
      .then(function (r) { return r.text(); })
      .then(function (allowed) { if (allowed !== '1') return; if (newWindow) openWindow.call(window, uri); else location.href = uri; });
  }
  window.open = function (url) { ask(new URL(url || 'about:blank', location.href).href, true); return null; };
  document.addEventListener('click', function (e) {
    var link = e.target.closest && e.target.closest('a[href]');
    var newWindow = link && (link.target === '_blank' || e.ctrlKey || e.shiftKey || e.metaKey);
    if (!link || (!newWindow && link.origin === location.origin)) return;
    e.preventDefault();
    ask(link.href, newWindow);
  }, true);
})();
