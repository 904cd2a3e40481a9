/*
 * Hosts a web page as a Windows desktop app and adds a daily practice reminder. Main either runs
 * the reminder pass and returns, or takes a named mutex so only one window runs; a second launch
 * signals the first through a named event and exits. Puente is the object the page script calls,
 * and it forwards each call to Ventana or Recordatorio. Recordatorio keeps the reminder settings
 * and a page-supplied JSON state in recordatorio.json under Datos. It registers a Task Scheduler
 * task that relaunches this executable with --recordatorio, and that run decides whether to show a
 * tray balloon.
 */
using System;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ManualMusical {
  static class Programa {
    // La página corre en un origen de verdad (www/), así la app no depende de rutas locales.
    public const string Host = "app.manualmusical.example";
    public const string Inicio = "https://app.manualmusical.example/";
    public const string Sitio = "https://sitio-oficial.example";
    public static readonly string Carpeta = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Www = Path.GetFullPath(Path.Combine(Carpeta, "www"));
    /// <summary>
    /// Per-user data folder; Main creates it before anything reads or writes recordatorio.json
    /// there.
    /// </summary>
    public static readonly string Datos = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ManualMusical");
    public static string Version {
      get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
    }

    public static Icon Icono(Size? tam = null) {
      using (var recurso = typeof(Programa).Assembly
                 .GetManifestResourceStream("ManualMusical.ManualMusical.ico"))
        return tam.HasValue ? new Icon(recurso, tam.Value) : new Icon(recurso);
    }

    /// <summary>
    /// Base name of the cross-process event; Main and Activar append the same suffix, so the test
    /// app and the normal app never signal each other.
    /// </summary>
    const string Activacion = "ManualMusical.Activar"; // manda avisar a la que ya está abierta

    [STAThread]
    static int Main(string[] args) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Directory.CreateDirectory(Datos);
      bool prueba = Array.IndexOf(args, "--prueba") >= 0;
      // El recordatorio diario también abre la app: avisa si hace falta y se va.
      if (Array.IndexOf(args, "--recordatorio") >= 0) return Recordatorio.DesdeLaTarea(prueba);
      string sufijo = prueba ? ".Prueba" : ""; // la versión de prueba es una app aparte
      bool mia;
      // With initiallyOwned true, mia is true only if this call created the mutex. The using block
      // keeps it held until Application.Run returns.
      using (var una = new Mutex(true, "ManualMusical.Instancia" + sufijo, out mia)) {
        if (!mia) { Activar(sufijo); return 0; } // ya está abierta: se la trae al frente
        // AutoReset: each Set releases the registered wait once, then the event resets itself.
        using (var activar = new EventWaitHandle(false, EventResetMode.AutoReset, Activacion + sufijo)) {
          // Otro proceso puede avisar en cualquier momento: el aviso llega al hilo de la ventana.
          var ventana = new Ventana(prueba);
          // Timeout -1 and executeOnlyOnce false mean the callback fires on a thread-pool thread
          // every time the event is set, for as long as the window runs.
          ThreadPool.RegisterWaitForSingleObject(activar,
            (estado, vencido) => { ventana.TraerAlFrente(); }, null, -1, false);
          Application.Run(ventana);
        }
      }
      return 0;
    }

    // Manda a avisar a la instancia en ejecución; true si la encontró.
    public static bool Activar(string sufijo = "") {
      try {
        using (var act = EventWaitHandle.OpenExisting(Activacion + sufijo)) act.Set();
        return true;
      } catch { return false; }
    }
  }

  // Lo que la página ve como objeto del anfitrión.
  // Los métodos se publican sin mayúscula inicial para coincidir con el Android.
  [ClassInterface(ClassInterfaceType.AutoDual)]
  [ComVisible(true)]
  public class Puente {
    private readonly Ventana ventana;
    internal Puente(Ventana ventana) { this.ventana = ventana; }

    public void guardarArchivo(string nombre, string tipo, string base64) { ventana.GuardarArchivo(nombre, tipo, base64); }
    public void vibrar(object patron) { /* la PC no vibra */ }
    public void pantallaEncendida(object activa) { ventana.MantenerPantalla(Convert.ToBoolean(activa)); }
    /// <summary>
    /// Only "horizontal" enters full screen; any other mode leaves it.
    /// </summary>
    public void orientacion(string modo) { ventana.PonerPantallaCompleta(modo == "horizontal"); }
    public void alternarPantallaCompleta() { ventana.AlternarPantallaCompleta(); }
    public void salirDePantallaCompleta() { ventana.PonerPantallaCompleta(false); }
    public void compartirArchivo(string nombre, string tipo, string base64) { ventana.CompartirArchivo(nombre, tipo, base64); }
    public string version() { return Programa.Version; }
    public void recordatorio(object activo, object hora, object minuto) { Recordatorio.GuardarAjuste(Convert.ToBoolean(activo), Convert.ToInt32(hora), Convert.ToInt32(minuto)); }
    public void estadoDePractica(string json) { Recordatorio.GuardarEstado(json); }
    public bool notificacionesPermitidas() { return Recordatorio.NotificacionesPermitidas(); }
    /// <summary>
    /// Requests nothing; it only reports the current registry-based state back to the window.
    /// </summary>
    public void pedirPermisoNotificaciones() { ventana.AvisarPermisoDeNotificaciones(Recordatorio.NotificacionesPermitidas()); }
    public void probarRecordatorio() { ventana.ProbarRecordatorio(); }
    public void imprimir(string titulo) { ventana.Imprimir(); }
  }

  // Avisos diarios: una tarea del Programador de Windows abre la app; si toca,
  // aparece un globito neutro de la app.
  internal static class Recordatorio {
    const string Tarea = "ManualMusical Recordatorio";
    static string Archivo { get { return Path.Combine(Programa.Datos, "recordatorio.json"); } }
    /// <summary>
    /// Shape of recordatorio.json. A fresh instance is inactive at 19:00 with empty state "{}".
    /// </summary>
    public class Ajuste {
      public bool Activo { get; set; }
      public int Hora { get; set; }
      public int Minuto { get; set; }
      public string Estado { get; set; }
      public Ajuste() { Hora = 19; Estado = "{}"; }
    }
    /// <summary>
    /// Local date as yyyy-MM-dd, matched against "ultima" and the keys under "avisos" in the page
    /// state.
    /// </summary>
    static string Hoy() { return DateTime.Now.ToString("yyyy-MM-dd"); }

    /// <summary>
    /// A missing, unreadable or malformed file yields defaults, so callers never get null.
    /// </summary>
    static Ajuste Leer() {
      try { return new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<Ajuste>(File.ReadAllText(Archivo, System.Text.Encoding.UTF8)) ?? new Ajuste(); }
      catch { return new Ajuste(); }
    }
    /// <summary>
    /// A failed write is ignored.
    /// </summary>
    static void Escribir(Ajuste ajuste) {
      try { File.WriteAllText(Archivo,
              new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ajuste),
              System.Text.Encoding.UTF8); }
      catch { }
    }

    public static void GuardarAjuste(bool activo, int hora, int minuto) {
      var ajuste = Leer();
      // Compares the stored values with the unclamped input, and counts a missing file as a
      // change, so the first save always schedules.
      bool cambio = ajuste.Activo != activo || ajuste.Hora != hora || ajuste.Minuto != minuto
        || !File.Exists(Archivo);
      ajuste.Activo = activo;
      ajuste.Hora = Math.Max(0, Math.Min(23, hora));
      ajuste.Minuto = Math.Max(0, Math.Min(59, minuto));
      Escribir(ajuste);
      // Programar tarda: siempre en segundo plano.
      System.Threading.Tasks.Task.Run(() => {
        // Even without a change, an active reminder is re-registered when the /Query exit code is
        // nonzero, including -1 when schtasks could not run.
        if (cambio || (ajuste.Activo && Schtasks("/Query /TN \"" + Tarea + "\"") != 0)) Programar(ajuste);
      });
    }

    public static void GuardarEstado(string json) {
      var ajuste = Leer();
      // Only Estado is replaced; the other settings read from the file are written back as they
      // were.
      ajuste.Estado = json ?? "{}";
      Escribir(ajuste);
    }

    // La tarea invoca esta misma app con --recordatorio a la hora elegida, mientras Windows
    // está abierto; si esa hora se perdió (PC apagada), corre apenas se pueda.
    static void Programar(Ajuste ajuste) {
      if (!ajuste.Activo) { Schtasks("/Delete /F /TN \"" + Tarea + "\""); return; }
      // StartBoundary is today at the chosen local time, with no offset, for example hour 7 and
      // minute 5 give ...T07:05:00.
      string inicio = DateTime.Today.AddHours(ajuste.Hora).AddMinutes(ajuste.Minuto)
        .ToString("yyyy-MM-dd'T'HH:mm:ss");
      // Daily calendar trigger running as the interactive user at least privilege.
      // StartWhenAvailable catches up missed runs, IgnoreNew skips overlapping ones, and each run
      // is limited to five minutes. The executable path is XML-escaped.
      string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
        + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
        + "  <RegistrationInfo><Description>Recordatorio diario de práctica de Manual Musical: avisa"
        + " solo si ese día todavía no practicaste.</Description></RegistrationInfo>\n"
        + "  <Triggers><CalendarTrigger><StartBoundary>" + inicio + "</StartBoundary><Enabled>true</Enabled>"
        + "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger></Triggers>\n"
        + "  <Principals><Principal id=\"Autor\"><LogonType>InteractiveToken</LogonType>"
        + "<RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\n"
        + "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>"
        + "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
        + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>"
        + "<StartWhenAvailable>true</StartWhenAvailable>"
        + "<ExecutionTimeLimit>PT5M</ExecutionTimeLimit><Enabled>true</Enabled></Settings>\n"
        + "  <Actions Context=\"Autor\"><Exec><Command>"
        + System.Security.SecurityElement.Escape(Application.ExecutablePath)
        + "</Command><Arguments>--recordatorio</Arguments></Exec></Actions>\n"
        + "</Task>\n";
      // Written as UTF-16 to match the XML declaration, and deleted in finally even when schtasks
      // fails.
      string archivo = Path.Combine(Path.GetTempPath(), "ManualMusical-recordatorio.xml");
      try {
        File.WriteAllText(archivo, xml, System.Text.Encoding.Unicode);
        Schtasks("/Create /F /TN \"" + Tarea + "\" /XML \"" + archivo + "\"");
      } finally {
        try { File.Delete(archivo); } catch { }
      }
    }

    /// <summary>
    /// Returns schtasks' exit code, or -1 if it could not start. If it is still running after 15
    /// seconds, reading ExitCode throws, and that also yields -1.
    /// </summary>
    static int Schtasks(string argumentos) {
      try {
        var info = new System.Diagnostics.ProcessStartInfo("schtasks.exe", argumentos) {
          UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = System.Diagnostics.Process.Start(info)) {
          p.StandardOutput.ReadToEnd();
          p.StandardError.ReadToEnd();
          p.WaitForExit(15000);
          return p.ExitCode;
        }
      } catch { return -1; }
    }

    /// <summary>
    /// False only when ToastEnabled exists and is 0. A missing value defaults to 1, a missing key
    /// gives null, and any error counts as allowed.
    /// </summary>
    public static bool NotificacionesPermitidas() {
      try {
        object v = Microsoft.Win32.Registry.GetValue(
          @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications",
          "ToastEnabled", 1);
        return v == null || Convert.ToInt32(v) != 0;
      } catch { return true; }
    }

    // La frase del día: si hoy ya se practicó, no hay aviso.
    static bool TextosDeHoy(Ajuste ajuste, bool prueba, out string titulo, out string texto) {
      titulo = "Hora de practicar";
      texto = "Unos minutos al día hacen la diferencia.";
      Dictionary<string, object> estado;
      try {
        estado = new System.Web.Script.Serialization.JavaScriptSerializer()
          .Deserialize<Dictionary<string, object>>(ajuste.Estado ?? "{}")
          ?? new Dictionary<string, object>();
      } catch { estado = new Dictionary<string, object>(); }
      string hoy = Hoy();
      object ultima;
      // prueba skips this check; otherwise a matching "ultima" means today was already practiced.
      if (!prueba && estado.TryGetValue("ultima", out ultima) && ultima as string == hoy) return false;
      object avisos;
      Dictionary<string, object> porFecha = estado.TryGetValue("avisos", out avisos)
        ? avisos as Dictionary<string, object> : null;
      // The serializer turns nested JSON objects into Dictionary<string, object>. Any other shape
      // gives null, and the defaults stay.
      object deHoy; Dictionary<string, object> mensaje = (porFecha != null && porFecha.TryGetValue(hoy, out deHoy))
        ? deHoy as Dictionary<string, object> : null;
      if (mensaje != null) {
        object t;
        if (mensaje.TryGetValue("titulo", out t) && !string.IsNullOrWhiteSpace(t as string)) titulo = (string)t;
        if (mensaje.TryGetValue("texto", out t) && !string.IsNullOrWhiteSpace(t as string)) texto = (string)t;
      }
      return true;
    }

    // Modo puntual: pasada la hora elegida, si lo de hoy no estaba practicado, avisa y la app se cierra.
    public static int DesdeLaTarea(bool prueba) {
      var ajuste = Leer();
      if (!ajuste.Activo) return 0;
      var ahora = DateTime.Now;
      // Compares minutes since midnight: at 18:59 with a 19:00 setting, 1139 < 1140, so it
      // returns. A catch-up run later in the day passes.
      if (ahora.Hour * 60 + ahora.Minute < ajuste.Hora * 60 + ajuste.Minuto) return 0;
      string titulo, texto;
      // Always called with false, so a day already practiced suppresses the balloon in test mode
      // too.
      if (!TextosDeHoy(ajuste, false, out titulo, out texto)) return 0;
      // Test mode writes title and text to a file instead of showing a balloon.
      if (prueba) { File.WriteAllText(Path.Combine(Programa.Datos, "recordatorio-prueba.txt"),
                      titulo + "\n" + texto, System.Text.Encoding.UTF8); return 0; }
      using (var icono = CrearIcono()) {
        bool abierto = false;
        // abierto makes the close handler do nothing once a click has been handled.
        icono.BalloonTipClicked += (s, e) => { abierto = true; Abrir(); Application.Exit(); };
        icono.BalloonTipClosed += (s, e) => { if (!abierto) Application.Exit(); };
        icono.ShowBalloonTip(15000, titulo, texto, ToolTipIcon.None);
        // Fallback so the windowless message loop below always ends.
        var vence = new System.Windows.Forms.Timer { Interval = 30000 }; // por si nunca se cierra ningún globito
        vence.Tick += (s, e) => Application.Exit();
        vence.Start();
        // Runs a message loop without a form until one of the handlers calls Exit.
        Application.Run();
        icono.Visible = false;
      }
      return 0;
    }

    // Sugerencia durante el uso normal: aviso neutro de la app, no alarma.
    public static void Mostrar(Ventana ventana, bool prueba) {
      string titulo, texto;
      // The result is ignored, so the balloon shows even if today is practiced. In that case,
      // unless prueba is set, the default texts are used.
      TextosDeHoy(Leer(), prueba, out titulo, out texto);
      var icono = CrearIcono();
      icono.BalloonTipClicked += (s, e) => ventana.TraerAlFrente();
      icono.ShowBalloonTip(15000, titulo, texto, ToolTipIcon.None);
      // A Forms timer ticks on the calling thread's message loop; after 20 seconds it disposes
      // itself and removes the tray icon.
      var espera = new System.Windows.Forms.Timer { Interval = 20000 };
      espera.Tick += (s, e) => { espera.Dispose(); icono.Visible = false; icono.Dispose(); };
      espera.Start();
    }
    static NotifyIcon CrearIcono() {
      // The icon must be visible for ShowBalloonTip to display anything.
      return new NotifyIcon { Icon = Programa.Icono(System.Windows.Forms.SystemInformation.SmallIconSize),
                              Text = "Manual Musical", Visible = true };
    }
    static void Abrir() {
      // Signals the normal instance only, with no test suffix. When none answers, a new process is
      // started through the shell.
      if (Programa.Activar("")) return; // la ventana ya está abierta: al frente
      try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath) {
              UseShellExecute = true }); } catch { }
    }
  }
}
