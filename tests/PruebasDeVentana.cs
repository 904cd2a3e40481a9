using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ManualMusical.Pruebas
{
    // Lo que la ventana hace por la página (shared/JOBS.md, 1 a 12).
    public class PruebasDeVentana
    {
        const string App = "https://app.manualmusical.example/";

        [Fact]
        public void ArrancaConLaAppYElPuente()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var core = Ayuda.Core(ventana);
                Assert.Contains("Manual Musical para Windows", Ayuda.Web(ventana).Text);
                Assert.IsType<Puente>(core.ObjetosDelAnfitrion["puente"]);
                Assert.Contains(core.ScriptsDeDocumento, s => s.Contains("hostObjects.sync.puente") && s.Contains("__avisoNativo"));
                Assert.Equal("Manual Musical", ventana.Text);
                Assert.True(Directory.Exists(Ayuda.Datos("WebView2-prueba")));
            }
        }

        [Fact]
        public void LaDePruebaQuedaFueraDePantallaSinGuardarGeometria()
        {
            File.Delete(Ayuda.Datos("ventana.txt"));
            using (var ventana = Ayuda.Abrir())
            {
                Assert.Equal(-20000, ventana.Bounds.X);
                Assert.True(Ayuda.Core(ventana).Settings.AreDevToolsEnabled);
                Assert.False(Ayuda.Core(ventana).AbrirMenuContextual(false, false));
                ventana.Close();
            }
            Assert.False(File.Exists(Ayuda.Datos("ventana.txt")));
        }

        [Fact]
        public void UnaSegundaInstanciaTraeAlFrenteLaPrimera()
        {
            var principal = typeof(Programa).Assembly.EntryPoint;
            var hilo = new Thread(() => principal.Invoke(null, new object[] { new[] { "--prueba" } }));
            hilo.Start();
            Ventana ventana = null;
            Assert.True(Ayuda.Esperar(() => (ventana = Application.OpenForms.OfType<Ventana>().FirstOrDefault()) != null));
            ventana.Invoke((Action)ventana.Hide);
            Assert.Equal(0, principal.Invoke(null, new object[] { new[] { "--prueba" } }));
            Assert.True(Ayuda.Esperar(() => (bool)ventana.Invoke((Func<bool>)(() => ventana.Visible))));
            ventana.Invoke((Action)ventana.Close);
            Assert.True(hilo.Join(5000));
        }

        [Fact]
        public void RestauraLaGeometriaSiCaeEnAlgunaPantalla()
        {
            var lugar = new Rectangle(40, 30, 700, 600);
            using (var ventana = Ayuda.Abrir(false))
            {
                ventana.Bounds = lugar;
                ventana.Close();
            }
            using (var ventana = new Ventana(false)) Assert.Equal(lugar, ventana.Bounds);

            File.WriteAllText(Ayuda.Datos("ventana.txt"), "-50000;0;700;600;0");
            var area = Screen.PrimaryScreen.WorkingArea;
            using (var ventana = new Ventana(false))
                Assert.Equal(new Point(area.Left + (area.Width - ventana.Width) / 2, area.Top + (area.Height - ventana.Height) / 2),
                    ventana.Location);
        }

        [Fact]
        public void AvisaUnaVersionNuevaUnaSolaVez()
        {
            string carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            ServidorDeActualizaciones.Atender(carpeta);
            File.Delete(Ayuda.Datos("actualizacion-avisada.txt"));
            // Que ninguna ventana normal anterior consulte en medio de esta prueba.
            Ayuda.Esperar(() => DateTime.Now > Ayuda.UltimaNormal.AddSeconds(8), 10000);
            Func<string, string> avisoCon = version =>
            {
                File.WriteAllText(Path.Combine(carpeta, "version.json"), "{\"windows\":{\"version\":\"" + version + "\"}}");
                return Ayuda.Salida(() => { using (var ventana = Ayuda.Abrir(false)) Ayuda.Esperar(() => false, 7500); }, 0);
            };

            string aviso = avisoCon("99.0.0");
            Assert.Contains("(99.0.0).\", \"https://actualizaciones.example/descargar\")", aviso);
            Assert.Equal("99.0.0", File.ReadAllText(Ayuda.Datos("actualizacion-avisada.txt")));
            Assert.DoesNotContain("versión nueva", avisoCon("99.0.0"));
            File.Delete(Ayuda.Datos("actualizacion-avisada.txt"));
            Assert.DoesNotContain("versión nueva", avisoCon(Programa.Version));
        }

        [Fact]
        public void SirveLosArchivosDeWww()
        {
            Directory.CreateDirectory(Path.Combine(Programa.Www, "api"));
            File.WriteAllText(Path.Combine(Programa.Www, "api", "lecciones.json"), "[\"Escalas\"]");
            File.WriteAllText(Path.Combine(Programa.Www, "..", "secreto.txt"), "secreto");
            using (var ventana = Ayuda.Abrir())
            {
                var core = Ayuda.Core(ventana);
                CoreWebView2WebResourceResponse respuesta = null;
                core.WebResourceRequested += (s, e) => respuesta = e.Response;
                Func<string, string> pedir = ruta =>
                {
                    core.Navigate(App + ruta);
                    return respuesta.StatusCode + " " + respuesta.Headers + " " + Ayuda.Web(ventana).Text;
                };

                Assert.StartsWith("200 Content-Type: text/html; charset=utf-8 Manual Musical para Windows", pedir("index.html"));
                Assert.StartsWith("200 Content-Type: text/html; charset=utf-8 Manual Musical para Windows", pedir("lecciones/escalas"));
                Assert.Equal("200 Content-Type: application/json; charset=utf-8 [\"Escalas\"]", pedir("api/lecciones"));
                Assert.StartsWith("404 Content-Type: text/plain", pedir("falta.png"));
                Assert.StartsWith("404 Content-Type: text/plain", pedir("..%2Fsecreto.txt"));
            }
        }

        [Fact]
        public void TituloDeLaVentanaSegunLaPagina()
        {
            File.WriteAllText(Path.Combine(Programa.Www, "leccion.html"), "<title>Lección 1</title>");
            File.WriteAllText(Path.Combine(Programa.Www, "acordes.html"), "<title>Acordes · Manual Musical</title>");
            using (var ventana = Ayuda.Abrir())
            {
                var core = Ayuda.Core(ventana);
                core.Navigate(App + "leccion.html");
                Assert.Equal("Lección 1 · Manual Musical", ventana.Text);
                core.Navigate(App + "acordes.html");
                Assert.Equal("Acordes · Manual Musical", ventana.Text);
                core.Navigate(App + "falta.png");
                Assert.Equal("Manual Musical", ventana.Text);
            }
        }

        [Fact]
        public void LosEnlacesDeAfueraNoSeAbrenEnLaVentana()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var core = Ayuda.Core(ventana);
                bool cancelada = false;
                core.NavigationStarting += (s, e) => cancelada = e.Cancel;
                core.Navigate("https://otro.example/");
                Assert.True(cancelada);
                core.PedirVentanaNueva("javascript:alert(1)");
                core.PedirVentanaNueva("mailto:docente@escuela.example");
                Assert.Equal("Manual Musical", core.DocumentTitle);
                core.PedirVentanaNueva(App + "falta.png");
                Assert.Equal("app.manualmusical.example/falta.png", core.DocumentTitle);
            }
        }

        [Fact]
        public void PermisosYMenuContextualDeUnaVentanaNormal()
        {
            using (var ventana = Ayuda.Abrir(false))
            {
                var core = Ayuda.Core(ventana);
                Assert.Equal(CoreWebView2PermissionState.Allow, core.PedirPermiso(App + "afinador", CoreWebView2PermissionKind.Microphone));
                Assert.Equal(CoreWebView2PermissionState.Deny, core.PedirPermiso("https://otro.example/", CoreWebView2PermissionKind.Microphone));
                Assert.Equal(CoreWebView2PermissionState.Deny, core.PedirPermiso(App, CoreWebView2PermissionKind.Camera));
                Assert.True(core.AbrirMenuContextual(false, false));
                Assert.False(core.AbrirMenuContextual(true, false));
                Assert.False(core.AbrirMenuContextual(false, true));
            }
        }

        [Fact]
        public void AvisarLlamaAlAvisoDeLaPagina()
        {
            using (var ventana = Ayuda.Abrir())
                Assert.Equal("ExecuteScriptAsync: window.__avisoNativo && window.__avisoNativo(\"Hay \\\"algo\\\" nuevo\", \"https://sitio.example/\")",
                    Ayuda.Salida(() => ventana.Avisar("Hay \"algo\" nuevo", "https://sitio.example/")).Trim());
        }
    }
}
