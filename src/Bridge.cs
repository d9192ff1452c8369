/*
 * Builds the script that gives a page a window.FShell object, where each method POSTs JSON to a
 * /__shell/ route with the token in an X-Shell-Token header. The script also sends F11 to the
 * fullscreen route and, when an update is pending, can roll it back.
 */
namespace AlneRo;

/// <summary>Ponte exposta ao JavaScript (window.FShell).</summary>
internal static class Bridge
{
	/// <summary>
	/// When pendente is true, the script calls the rollback route and reloads the page unless
	/// ready() is called within 20000 ms.
	/// </summary>
	public static string Script(string token, bool pendente)
	{
		// __TOKEN__ and __PENDING__ are placeholders filled below; applyUpdate reloads only when
		// the reply has a truthy ok.
		string modelo = """
(function () {
  var T = '__TOKEN__';
  var pronto = false;
  function chamar(rota, corpo) {
    return fetch('/__shell/' + rota, {
      method: 'POST',
      headers: { 'X-Shell-Token': T, 'Content-Type': 'application/json' },
      body: JSON.stringify(corpo || {})
    }).then(function (r) { return r.json(); });
  }
  window.FShell = {
    platform: 'windows',
    info: function () { return chamar('info'); },
    checkUpdate: function () { return chamar('check'); },
    applyUpdate: function () {
      return chamar('apply').then(function (r) { if (r && r.ok) location.reload(); return r; });
    },
    shellUpdate: function () { return chamar('shellupdate'); },
    setOrientation: function (modo) { return chamar('orientation', { mode: modo }); },
    openExternal: function (url) { return chamar('open', { url: url }); },
    toggleFullscreen: function () { return chamar('fullscreen'); },
    browserCmd: function (acao, args) { var a = args || {}; a.action = acao; return chamar('browser', a); },
    captureFrame: function (a) { return chamar('capture', a || {}); },
    progress: function () { return chamar('progress'); },
    ready: function () { pronto = true; return chamar('ready'); }
  };
  document.addEventListener('keydown', function (e) {
    if (e.key === 'F11' && !e.repeat) { e.preventDefault(); chamar('fullscreen'); }
  }, true);
  if (__PENDING__) {
    setTimeout(function () {
      if (!pronto) chamar('rollback').then(function () { location.reload(); });
    }, 20000);
  }
})();
""";
		// The token lands inside T's quoted literal, and __PENDING__ becomes a JavaScript boolean
		// literal.
		return modelo.Replace("__TOKEN__", token).Replace("__PENDING__", pendente ? "true" : "false");
	}
}
