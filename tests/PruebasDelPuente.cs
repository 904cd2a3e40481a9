using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ManualMusical.Pruebas
{
    // El puente, como lo llama la página (shared/JOBS.md, 13 a 18, 21 y 23).
    public class PruebasDelPuente
    {
        static string Base64(string texto) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)); }

        [Fact]
        public void GuardaElArchivoDondeSeElige()
        {
            string destino = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // Quien usa la app contesta el panel de guardar con esa ruta.
            var respuesta = Process.Start(new ProcessStartInfo("sh", "-c \"id=$(timeout 20 xdotool search --sync --name '^Save As$' | head -1)"
                + " && xdotool windowfocus --sync $id type '" + destino + "' && xdotool key Return\"") { UseShellExecute = false });
            using (var ventana = Ayuda.Abrir())
            {
                string aviso = Ayuda.Salida(() =>
                {
                    Ayuda.Puente(ventana).guardarArchivo("notas.txt", "text/plain", Base64("do re mi"));
                    Ayuda.Esperar(() => File.Exists(destino), 20000);
                });
                Assert.Equal("do re mi", File.ReadAllText(destino));
                Assert.Contains("Guardado en " + destino, aviso);
            }
            respuesta.WaitForExit();
        }

        [Fact]
        public void CompartirDejaLaImagenEnElPortapapeles()
        {
            string imagen;
            using (var mapa = new Bitmap(12, 8)) using (var mem = new MemoryStream())
            {
                mapa.Save(mem, ImageFormat.Png);
                imagen = Convert.ToBase64String(mem.ToArray());
            }
            string ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Manual Musical", "acorde.png");
            using (var ventana = Ayuda.Abrir())
            {
                string aviso = Ayuda.Salida(() => Ayuda.Puente(ventana).compartirArchivo("acorde.png", "image/png", imagen));
                Assert.Contains("Imagen copiada", aviso);
                Assert.True(File.Exists(ruta));
                Assert.True(Clipboard.ContainsImage());
                Assert.Equal(ruta, Clipboard.GetFileDropList()[0]);
                Assert.Contains("No se pudo compartir la imagen",
                    Ayuda.Salida(() => Ayuda.Puente(ventana).compartirArchivo("otra.png", "image/png", "no es base64")));
            }
        }

        [Fact]
        public void PantallaCompletaYSuRegreso()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                var normal = ventana.Bounds;
                Action<Action, bool> probar = (accion, completa) =>
                {
                    accion();
                    Ayuda.Esperar(() => false, 200);
                    Assert.Equal(completa ? FormBorderStyle.None : FormBorderStyle.Sizable, ventana.FormBorderStyle);
                    Assert.Equal(completa ? new Rectangle(-20000, 0, 1920, 1080) : normal, ventana.Bounds);
                };
                probar(() => puente.orientacion("horizontal"), true);
                probar(() => puente.orientacion("vertical"), false);
                probar(puente.alternarPantallaCompleta, true);
                probar(puente.alternarPantallaCompleta, false);
                probar(() => Ayuda.Core(ventana).CambiarPantallaCompleta(true), true);
                probar(puente.salirDePantallaCompleta, false);
            }
        }

        [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint estado);

        [Fact]
        public void MantieneLaPantallaEncendidaYLaLibera()
        {
            Func<uint> estado = () => { uint actual = SetThreadExecutionState(0x80000000); SetThreadExecutionState(actual); return actual; };
            using (var ventana = Ayuda.Abrir())
            {
                Ayuda.Puente(ventana).pantallaEncendida(true);
                Ayuda.Esperar(() => false, 200);
                Assert.Equal(0x80000003u, estado());
                Ayuda.Puente(ventana).pantallaEncendida(false);
                Ayuda.Esperar(() => false, 200);
                Assert.Equal(0x80000000u, estado());
            }
        }

        [Fact]
        public void ImprimeDaLaVersionYNoVibra()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                Assert.Equal("ShowPrintUI: Browser", Ayuda.Salida(() => { puente.vibrar(200); puente.imprimir("Escalas"); }).Trim());
                Assert.Equal(typeof(Programa).Assembly.GetName().Version.ToString(3), puente.version());
            }
        }

        [Fact]
        public void NotificacionesSegunElRegistro()
        {
            const string Clave = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
            using (var ventana = Ayuda.Abrir())
            using (var clave = Registry.CurrentUser.CreateSubKey(Clave))
            {
                var puente = Ayuda.Puente(ventana);
                clave.SetValue("ToastEnabled", 0);
                Assert.False(puente.notificacionesPermitidas());
                Assert.Contains("detail: false", Ayuda.Salida(puente.pedirPermisoNotificaciones));
                clave.DeleteValue("ToastEnabled");
                Assert.True(puente.notificacionesPermitidas());
                Assert.Contains("detail: true", Ayuda.Salida(puente.pedirPermisoNotificaciones));
            }
        }
    }
}
