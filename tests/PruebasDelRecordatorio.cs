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

        // Programar corre en segundo plano: se espera a que la tarea quede como se pidió
        // (y sin el XML temporal), para que no se cruce con la llamada siguiente.
        static void Recordatorio(Puente puente, bool activo, int hora, int minuto, string inicio)
        {
            string temporal = Path.Combine(Path.GetTempPath(), "ManualMusical-recordatorio.xml");
            puente.recordatorio(activo, hora, minuto);
            Assert.True(Ayuda.Esperar(() => !File.Exists(temporal) && (activo
                ? File.Exists(Tarea) && File.ReadAllText(Tarea).Contains("T" + inicio + ":00</StartBoundary>")
                : !File.Exists(Tarea))));
        }

        [Fact]
        public void ProgramaYBorraLaTareaDiaria()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                Recordatorio(puente, true, 7, 30, "07:30");
                string xml = File.ReadAllText(Tarea);
                Assert.Contains("<Command>" + Application.ExecutablePath + "</Command><Arguments>--recordatorio</Arguments>", xml);
                Recordatorio(puente, false, 7, 30, null);
                Recordatorio(puente, true, 25, 70, "23:59");
                Assert.Contains("\"Hora\":23,\"Minuto\":59", File.ReadAllText(Ayuda.Datos("recordatorio.json")));
            }
        }

        [Fact]
        public void LaTareaAvisaConElTextoDeHoy()
        {
            using (var ventana = Ayuda.Abrir())
            {
                var puente = Ayuda.Puente(ventana);
                Recordatorio(puente, true, 0, 0, "00:00");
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
                Recordatorio(puente, true, 0, 0, "00:00");
                Assert.Equal("Hora de practicar\nUnos minutos al día hacen la diferencia.", CorrerLaTarea());
                Recordatorio(puente, false, 0, 0, null);
                Assert.Null(CorrerLaTarea());
                Recordatorio(puente, true, 23, 59, "23:59");
                if (DateTime.Now.ToString("HH:mm") != "23:59") Assert.Null(CorrerLaTarea());
                Recordatorio(puente, true, 0, 0, "00:00");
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
                // Mostrar quita su icono a los 20 s: si quedara, Mono lo cerraría al salir y se caería.
                Ayuda.Esperar(() => false, 20500);
            }
        }
    }
}
