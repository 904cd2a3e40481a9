// Se agrega a cada documento: la página usa `puente` como en el Android,
// con los mismos métodos sincrónicos.
window.puente = chrome.webview.hostObjects.sync.puente;

// Ventana.Avisar: muestra un aviso unos segundos, con su enlace si lo hay.
window.__avisoNativo = function (texto, enlace) {
  var aviso = document.createElement('div');
  aviso.style.cssText = 'position:fixed;left:50%;bottom:24px;transform:translateX(-50%);z-index:2147483647;' +
    'max-width:90%;padding:12px 18px;border-radius:10px;background:#222;color:#fff;font:15px sans-serif';
  aviso.textContent = texto + ' ';
  if (enlace) {
    var a = document.createElement('a');
    a.href = enlace;
    a.textContent = 'Descargar';
    a.style.color = '#8cf';
    aviso.appendChild(a);
  }
  document.body.appendChild(aviso);
  setTimeout(function () { aviso.remove(); }, 8000);
};
