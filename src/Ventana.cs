using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace ManualMusical
{
    /// Ventana nativa: aloja la app web en WebView2 y le sirve sus archivos locales.
    internal class Ventana : Form
    {
        static readonly Color Fondo = Color.FromArgb(9, 11, 16);
        readonly bool prueba;
        readonly Microsoft.Web.WebView2.WinForms.WebView2 web;
        CoreWebView2Environment entorno;
        bool pantallaCompleta;
        FormBorderStyle bordePrevio; FormWindowState estadoPrevio; Rectangle limitesPrevios;
        /// <summary>
        /// In test mode the form is shown without taking focus from whatever is active.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return prueba; } }

        public Ventana(bool prueba)
        {
            this.prueba = prueba;
            Text = "Manual Musical";
            Icon = Programa.Icono();
            BackColor = Fondo;
            StartPosition = FormStartPosition.Manual;
            Geometria.Restaurar(this, prueba);
            web = new Microsoft.Web.WebView2.WinForms.WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Fondo
            };
            Controls.Add(web);
            Load += async (s, e) => await Iniciar();
            // Full screen replaces Bounds with the screen, and a maximized or minimized window's
            // Bounds are not its normal size, so the saved rectangle comes from limitesPrevios or
            // RestoreBounds in those cases.
            FormClosing += (s, e) =>
            {
                if (!prueba)
                    Geometria.Guardar(this, pantallaCompleta ? limitesPrevios
                        : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds));
            };
        }

        async System.Threading.Tasks.Task Iniciar()
        {
            string args = "--autoplay-policy=no-user-gesture-required";
            // Test runs expose a debugging port and turn off native occlusion, which matters
            // because test full screen is placed far off screen.
            if (prueba) args += " --remote-debugging-port=9555 --disable-features=CalculateNativeWinOcclusion";
            try
            {
                // Test and normal runs use separate user data folders, so a test profile never
                // mixes with the real one.
                entorno = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Programa.Datos, prueba ? "WebView2-prueba" : "WebView2"),
                    new CoreWebView2EnvironmentOptions(args));
                await web.EnsureCoreWebView2Async(entorno);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // On any failure to start the engine the user may open the runtime download page,
                // and the form closes either way.
                if (MessageBox.Show(this, "Manual Musical necesita el componente WebView2 de Microsoft (el motor de Edge), que no está instalado en esta computadora.\n\n¿Abrir la página de descarga de Microsoft?",
                        "Manual Musical", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    AbrirEnNavegador("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }
            catch (Exception ex)
            {
                if (MessageBox.Show(this,
                        "No se pudo iniciar el motor de la aplicación (WebView2):\n" + ex.Message +
                        "\n\n¿Abrir la página de descarga del componente WebView2 para reinstalarlo?",
                        "Manual Musical", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    AbrirEnNavegador("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }

            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = prueba;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.UserAgent = core.Settings.UserAgent + " ManualMusicalWindows/" + Programa.Version;
            // The host object and the injected script are registered before the first Navigate, so
            // the start page already sees them.
            core.AddHostObjectToScript("puente", new Puente(this));
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Recurso("puente.js"));
            // Only URLs under Programa.Inicio reach ServirArchivo; it checks the host again before
            // answering.
            core.AddWebResourceRequestedFilter(Programa.Inicio + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += ServirArchivo;
            // Navigation away from the app's own pages is cancelled and handed to the system
            // browser, which only accepts http, https and mailto, so other schemes are simply
            // dropped.
            core.NavigationStarting += (s, e) => { if (!EsPropia(e.Uri)) { e.Cancel = true; AbrirEnNavegador(e.Uri); } };
            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                // Popups never open a second window: own URLs load in place, the rest go to the
                // browser.
                if (EsPropia(e.Uri)) core.Navigate(e.Uri);
                else AbrirEnNavegador(e.Uri);
            };
            core.PermissionRequested += (s, e) =>
            {
                // The microphone is the only permission granted, and only to own pages; every
                // other request is denied.
                e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone && EsPropia(e.Uri)
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            core.ContextMenuRequested += (s, e) =>
            {
                // Outside test mode the context menu is suppressed unless the click is on an
                // editable field or a selection.
                if (!prueba && !e.ContextMenuTarget.IsEditable && !e.ContextMenuTarget.HasSelection)
                    e.Handled = true;
            };
            core.DocumentTitleChanged += (s, e) => Text = TituloDeVentana(core.DocumentTitle);
            core.ContainsFullScreenElementChanged += (s, e) => PonerPantallaCompleta(core.ContainsFullScreenElement);
            core.Navigate(Programa.Inicio);
            if (!prueba) BuscarActualizacion();
        }

        /// <summary>
        /// The Inicio prefix is matched ignoring case; the about:, blob: and data: prefixes are
        /// case-sensitive.
        /// </summary>
        static bool EsPropia(string uri)
        {
            return uri.StartsWith(Programa.Inicio, StringComparison.OrdinalIgnoreCase) ||
                   uri.StartsWith("about:") || uri.StartsWith("blob:") || uri.StartsWith("data:");
        }

        static string TituloDeVentana(string titulo)
        {
            // An empty title or one starting with the host gives "Manual Musical"; "Escalas"
            // becomes "Escalas · Manual Musical"; a title already containing the name is kept.
            if (string.IsNullOrWhiteSpace(titulo) || titulo.StartsWith(Programa.Host)) return "Manual Musical";
            return titulo.Contains("Manual Musical") ? titulo : titulo + " · Manual Musical";
        }

        static string Recurso(string nombre)
        {
            // Resources are looked up as "ManualMusical." plus the given name, e.g.
            // "ManualMusical.puente.js".
            using (var s = typeof(Ventana).Assembly.GetManifestResourceStream("ManualMusical." + nombre))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        /// <summary>
        /// Keys are lower-case extensions without the dot; any extension not listed is served as
        /// application/octet-stream.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> Tipos =
            new System.Collections.Generic.Dictionary<string, string>
            {
                {"html","text/html; charset=utf-8"}, {"js","text/javascript; charset=utf-8"},
                {"mjs","text/javascript; charset=utf-8"}, {"css","text/css; charset=utf-8"},
                {"json","application/json; charset=utf-8"}, {"webmanifest","application/manifest+json"},
                {"svg","image/svg+xml"}, {"png","image/png"}, {"jpg","image/jpeg"}, {"jpeg","image/jpeg"},
                {"webp","image/webp"}, {"ico","image/x-icon"}, {"woff2","font/woff2"}, {"woff","font/woff"},
                {"ttf","font/ttf"}, {"txt","text/plain; charset=utf-8"}
            };

        void ServirArchivo(object remitente, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Host, Programa.Host, StringComparison.OrdinalIgnoreCase)) return;
            // Leaving Response unset for a URL whose host is not Programa.Host means this handler
            // gives no answer for it.
            string ruta = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            string ultimo = ruta.Substring(ruta.LastIndexOf('/') + 1);
            // "/api/temas" reads "api/temas.json"; an empty path or a last segment without a dot,
            // such as "/lecciones/escala", gets "index.html"; "/css/app.css" is read as is.
            string relativo = ruta.StartsWith("api/") ? ruta + ".json"
                : (ruta.Length == 0 || ultimo.IndexOf('.') < 0 ? "index.html" : ruta);
            // GetFullPath resolves "..", and the prefix test on the next line rejects any result
            // outside Programa.Www with a 404, as it does a missing file.
            string local = Path.GetFullPath(Path.Combine(Programa.Www, relativo.Replace('/', Path.DirectorySeparatorChar)));
            if (!local.StartsWith(Programa.Www + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(local))
            {
                e.Response = entorno.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
                return;
            }
            string ext = Path.GetExtension(local).TrimStart('.').ToLowerInvariant(), mime;
            if (!Tipos.TryGetValue(ext, out mime)) mime = "application/octet-stream";
            // The whole file is read into memory for each request.
            e.Response = entorno.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(local)), 200, "OK", "Content-Type: " + mime);
        }

        public static void AbrirEnNavegador(string uri)
        {
            if (!(uri.StartsWith("https://") || uri.StartsWith("http://") || uri.StartsWith("mailto:"))) return;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        /// <summary>
        /// Queues the action on the UI thread with BeginInvoke and returns at once; a disposed
        /// form, or an InvalidOperationException from BeginInvoke, makes the call a silent no-op.
        /// </summary>
        void Luego(Action accion)
        {
            if (IsDisposed) return;
            try { BeginInvoke(accion); } catch (InvalidOperationException) { }
        }

        public void TraerAlFrente()
        {
            Luego(() => { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Show(); Activate(); });
        }

        // Muestra un aviso dentro de la app web, con un enlace opcional.
        public void Avisar(string texto, string enlace = null)
        {
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The serializer turns both values into JavaScript literals, with quotes escaped and a
            // null link written as null; the guard skips pages that define no __avisoNativo.
            Luego(() => { if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync(
                "window.__avisoNativo && window.__avisoNativo(" + json.Serialize(texto) + ", " + json.Serialize(enlace) + ")"); });
        }

        // Informa a la app web si las notificaciones están permitidas.
        public void AvisarPermisoDeNotificaciones(bool permitidas)
        {
            Luego(() => { if (web.CoreWebView2 != null)
                web.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('manualmusical:notificaciones', { detail: " + (permitidas ? "true" : "false") + " }))"); });
        }

        [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint estado);
        /// <summary>
        /// Win32 execution-state flags: continuous plus system and display keeps both awake until
        /// changed, and continuous alone clears those requests.
        /// </summary>
        const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 1, ES_DISPLAY_REQUIRED = 2;
        public void MantenerPantalla(bool activa)
        {
            // Mantiene encendidos el equipo y la pantalla mientras haga falta:
            // liberar al terminar permite que vuelva a apagarse sola.
            Luego(() => SetThreadExecutionState(activa ? (ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED) : ES_CONTINUOUS));
        }

        public void PonerPantallaCompleta(bool activa)
        {
            Luego(() =>
            {
                // Repeated calls with the same value do nothing, so the saved state is not
                // overwritten by full-screen values.
                if (activa == pantallaCompleta) return;
                pantallaCompleta = activa;
                if (activa)
                {
                    estadoPrevio = WindowState;
                    bordePrevio = FormBorderStyle;
                    limitesPrevios = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    FormBorderStyle = FormBorderStyle.None;
                    // The state goes to Normal before Bounds is set, because Bounds set on a
                    // maximized window does not take effect; leaving restores border, then bounds,
                    // then state.
                    if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                    // Test mode uses a fixed 1920×1080 rectangle far to the left of any screen.
                    Bounds = prueba ? new Rectangle(-20000, 0, 1920, 1080) : Screen.FromControl(this).Bounds;
                }
                else
                {
                    FormBorderStyle = bordePrevio;
                    Bounds = limitesPrevios;
                    WindowState = estadoPrevio;
                }
            });
        }

        /// <summary>
        /// pantallaCompleta is read on the UI thread, when the queued action runs.
        /// </summary>
        public void AlternarPantallaCompleta() { Luego(() => PonerPantallaCompleta(!pantallaCompleta)); }

        public void Imprimir()
        {
            // Panel de impresión del navegador: guarda el escrito como PDF o lo manda a papel.
            Luego(() => { if (web.CoreWebView2 != null) web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); });
        }

        static string NombreSeguro(string nombre)
        {
            char[] invalidos = Path.GetInvalidFileNameChars();
            // Characters Windows forbids in file names become underscores, e.g. "Escala:
            // do/mayor.png" gives "Escala_ do_mayor.png"; null or blank gives "manual_musical".
            string n = new string((nombre ?? "").Select(c => invalidos.Contains(c) ? '_' : c).ToArray()).Trim();
            return n.Length == 0 ? "manual_musical" : n;
        }

        // Guarda el archivo donde elija el docente, con el panel del sistema.
        public void GuardarArchivo(string nombre, string tipo, string base64)
        {
            Luego(() =>
            {
                string archivo = NombreSeguro(nombre), ext = Path.GetExtension(archivo).TrimStart('.');
                bool esImagen = (tipo ?? "").StartsWith("image/");
                using (var dialogo = new SaveFileDialog())
                {
                    dialogo.FileName = archivo;
                    // Image types start in the Pictures folder, everything else in Documents.
                    dialogo.InitialDirectory = Environment.GetFolderPath(esImagen ? Environment.SpecialFolder.MyPictures : Environment.SpecialFolder.MyDocuments);
                    dialogo.Filter = (ext.Length > 0 ? ext.ToUpperInvariant() + "|*." + ext + "|" : "") + "Todos los archivos|*.*";
                    dialogo.OverwritePrompt = true;
                    if (dialogo.ShowDialog(this) != DialogResult.OK) return;
                    // Invalid base64 or a write failure is caught and reported to the page instead
                    // of the path.
                    try { File.WriteAllBytes(dialogo.FileName, Convert.FromBase64String(base64)); Avisar("Guardado en " + dialogo.FileName); }
                    catch (Exception) { Avisar("No se pudo guardar el archivo"); }
                }
            });
        }

        // "Compartir imagen": copia la imagen al portapapeles (y la deja guardada) para pegarla
        // con Ctrl+V en WhatsApp, un correo o un documento.
        public void CompartirArchivo(string nombre, string tipo, string base64)
        {
            Luego(() =>
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(base64);
                    // The file is written to Pictures\Manual Musical under the cleaned name,
                    // replacing any file of that name.
                    string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Manual Musical");
                    Directory.CreateDirectory(carpeta);
                    string ruta = Path.Combine(carpeta, NombreSeguro(nombre));
                    File.WriteAllBytes(ruta, bytes);
                    var datos = new DataObject();
                    // Only image types also get a bitmap on the clipboard; the file-drop entry is
                    // added for every type.
                    if ((tipo ?? "").StartsWith("image/"))
                    {
                        using (var mem = new MemoryStream(bytes)) using (var img = Image.FromStream(mem))
                            datos.SetImage(new Bitmap(img));   // copia: la imagen sobrevive al cerrar el stream
                    }
                    var lista = new System.Collections.Specialized.StringCollection();
                    lista.Add(ruta);
                    datos.SetFileDropList(lista);              // y el archivo mismo por si acaso
                    // The second argument keeps the clipboard data after the application exits.
                    Clipboard.SetDataObject(datos, true);
                    Avisar("Imagen copiada: pégala con Ctrl+V en WhatsApp, un correo o un documento. También quedó en Imágenes › Manual Musical.");
                }
                catch (Exception) { Avisar("No se pudo compartir la imagen"); }
            });
        }

        public void ProbarRecordatorio()
        {
            Luego(() => Recordatorio.Mostrar(this, true));
        }

        // Consulta la versión actual en segundo plano (no bloquea el arranque).
        void BuscarActualizacion()
        {
            // Runs on a thread-pool thread after a six-second delay; Avisar marshals its message
            // back to the UI thread.
            System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(6000);
                try
                {
                    // TLS 1.2 is added to the enabled protocols before the request.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    using (var cliente = new System.Net.WebClient())
                    {
                        cliente.Headers[System.Net.HttpRequestHeader.UserAgent] = "ManualMusicalWindows/" + Programa.Version;
                        string json = await cliente.DownloadStringTaskAsync("https://actualizaciones.example/descargas/version.json");
                        var datos = new System.Web.Script.Serialization.JavaScriptSerializer()
                            .Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                        var windows = datos["windows"] as System.Collections.Generic.Dictionary<string, object>;
                        string version = windows["version"] as string;
                        // A version that is not newer stops here, e.g. a remote "1.3" against a
                        // local "1.2.0" goes on, "1.2.0" does not.
                        if (version == null || new Version(version) <= new Version(Programa.Version)) return;
                        string marca = Path.Combine(Programa.Datos, "actualizacion-avisada.txt");
                        // The marker file remembers the last announced version, so each new
                        // version is announced once, even across restarts.
                        if (File.Exists(marca) && File.ReadAllText(marca).Trim() == version) return;
                        File.WriteAllText(marca, version);
                        Avisar("Hay una versión nueva de Manual Musical para Windows (" + version + ").",
                            "https://actualizaciones.example/descargar");
                    }
                }
                catch (Exception) { }
            });
        }
    }
}
