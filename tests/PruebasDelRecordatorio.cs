using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ManualMusical.Pruebas
{
    // El recordatorio diario (shared/JOBS.md, 6, 19, 20 y 22).
    public class PruebasDelRecordatorio
    {
        static readonly string Hoy = DateTime.Now.ToString("yyyy-MM-dd");
        static readonly string Tarea = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "schtasks", "ManualMusical Recordatorio.xml");
        static readonly string Aviso = Ayuda.Datos("recordatorio-prueba.txt");

        // La tarea programada corre el programa con --recordatorio (aquí, la app de prueba).
        static string CorrerLaTarea()
        {
            File.Delete(Aviso);
            typeof(Programa).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--recordatorio", "--prueba" } });
            return File.Exists(Aviso) ? File.ReadAllText(Aviso) : null;
        }

        [Fact]
        public void ProgramaYBorraLaTareaDiaria()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                puente.recordatorio(true, 7, 30);
                // Otra prueba pudo dejar programada la tarea a otra hora.
                Assert.True(Ayuda.Esperar(() => File.Exists(Tarea) && File.ReadAllText(Tarea).Contains("T07:30:00</StartBoundary>")));
                string xml = File.ReadAllText(Tarea);
                Assert.Contains("<Command>" + Application.ExecutablePath + "</Command><Arguments>--recordatorio</Arguments>", xml);
                puente.recordatorio(false, 7, 30);
                Assert.True(Ayuda.Esperar(() => !File.Exists(Tarea)));
                puente.recordatorio(false, 25, 70);
                Assert.Contains("\"Hora\":23,\"Minuto\":59", File.ReadAllText(Ayuda.Datos("recordatorio.json")));
            }
        }

        [Fact]
        public void LaTareaAvisaConElTextoDeHoy()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                puente.recordatorio(true, 0, 0);
                puente.estadoDePractica("{\"ultima\":\"2000-01-01\",\"avisos\":{\"" + Hoy + "\":{\"titulo\":\"Escalas\",\"texto\":\"Diez minutos de escalas\"}}}");
                Assert.Equal("Escalas\nDiez minutos de escalas", CorrerLaTarea());
            }
        }

        [Fact]
        public void LaTareaAvisaSoloSiToca()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                puente.estadoDePractica("{\"ultima\":\"2000-01-01\"}");
                puente.recordatorio(true, 0, 0);
                Assert.Equal("Hora de practicar\nUnos minutos al día hacen la diferencia.", CorrerLaTarea());
                puente.recordatorio(false, 0, 0);
                Assert.Null(CorrerLaTarea());
                puente.recordatorio(true, 23, 59);
                if (DateTime.Now.ToString("HH:mm") != "23:59") Assert.Null(CorrerLaTarea());
                puente.recordatorio(true, 0, 0);
                puente.estadoDePractica("{\"ultima\":\"" + Hoy + "\"}");
                Assert.Null(CorrerLaTarea());
            }
        }

        [Fact]
        public void ProbarMuestraElAvisoAunqueHoySePractico()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                puente.estadoDePractica("{\"ultima\":\"" + Hoy + "\",\"avisos\":{\"" + Hoy + "\":{\"titulo\":\"Ritmo\",\"texto\":\"Palmas en negras\"}}}");
                puente.probarRecordatorio();
                Assert.True(Ayuda.Esperar(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Palmas en negras")));
            }
        }
    }
}
