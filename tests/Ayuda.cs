using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Las ventanas y la carpeta de datos son compartidas: las pruebas corren de a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManualMusical.Pruebas
{
    // Abre la ventana como el programa y deja correr su hilo, como lo haría Application.Run.
    static class Ayuda
    {
        // Cuándo se abrió la última ventana normal: su consulta de versión sale 6 s después.
        public static DateTime UltimaNormal = DateTime.MinValue;

        public static Ventana Abrir(bool prueba = true)
        {
            if (!prueba) UltimaNormal = DateTime.Now;
            var ventana = new Ventana(prueba);
            ventana.Show();
            Assert.True(Esperar(() => Core(ventana) != null));
            return ventana;
        }

        public static WebView2 Web(Form ventana) { return ventana.Controls.OfType<WebView2>().Single(); }
        public static CoreWebView2 Core(Form ventana) { return Web(ventana).CoreWebView2; }
        public static Puente Puente(Form ventana) { return (Puente)Core(ventana).ObjetosDelAnfitrion["puente"]; }

        public static bool Esperar(Func<bool> condicion, int milisegundos = 5000)
        {
            var fin = DateTime.Now.AddMilliseconds(milisegundos);
            while (!condicion())
            {
                if (DateTime.Now > fin) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // Lo que el sustituto de WebView2 escribe (los scripts pedidos) mientras corre la acción.
        public static string Salida(Action accion, int milisegundos = 300)
        {
            var salida = new StringWriter();
            var previa = Console.Out;
            Console.SetOut(salida);
            try { accion(); Esperar(() => false, milisegundos); }
            finally { Console.SetOut(previa); }
            return salida.ToString();
        }

        public static string Datos(string nombre) { return Path.Combine(Programa.Datos, nombre); }
    }
}
