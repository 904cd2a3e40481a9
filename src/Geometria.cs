/*
 * Saves and restores a window's bounds and maximized state in a semicolon-separated text file in
 * the program's data folder. Restaurar sets a DPI-scaled minimum size first. It then parks the
 * window off-screen in test mode, reuses the saved rectangle if it still touches a monitor, or
 * centers a default size on the primary screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ManualMusical
{
    static class Geometria
    {
        static string Archivo { get { return Path.Combine(Programa.Datos, "ventana.txt"); } }

        // Restaura la ultima posicion/tamano de la ventana.
        public static void Restaurar(Form ventana, bool prueba)
        {
            // The scale is the screen's DPI over 96, so at 144 DPI the factor is 1.5 and the
            // minimum size becomes 570x840.
            float factor; using (var g = Graphics.FromHwnd(IntPtr.Zero)) factor = g.DpiX / 96f;
            ventana.MinimumSize = new Size((int)(380 * factor), (int)(560 * factor));

            if (prueba)
            {
                ventana.Bounds = new Rectangle(-20000, 0, 1280, 800);
                return;
            }

            try
            {
                // Expects X;Y;Width;Height;flag. A missing file, a non-integer field or fewer than
                // five values throws, which falls through to the centered default.
                int[] vals = File.ReadAllText(Archivo).Split(';').Select(int.Parse).ToArray();
                var guardada = new Rectangle(vals[0], vals[1], vals[2], vals[3]);
                // Si el monitor donde se guardo ya no existe, se ignora para no abrir fuera de pantalla.
                if (Screen.AllScreens.Any(p => p.WorkingArea.IntersectsWith(guardada)))
                {
                    ventana.Bounds = guardada;
                    if (vals[4] == 1) ventana.WindowState = FormWindowState.Maximized;
                    return;
                }
            }
            catch (Exception) { /* sin archivo todavia o ilegible: ventana centrada inicial */ }

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The size is capped at 90% of the work area. For example, with factor 1 and a
            // 1366-wide area the width is min(1280, 1229) = 1229.
            int ancho = Math.Min((int)(1280 * factor), area.Width * 9 / 10);
            int alto = Math.Min((int)(820 * factor), area.Height * 9 / 10);
            ventana.Bounds = new Rectangle(area.Left + (area.Width - ancho) / 2,
                                           area.Top + (area.Height - alto) / 2, ancho, alto);
        }

        /// <summary>
        /// The caller supplies the rectangle rather than this reading ventana.Bounds, so the caller
        /// picks which bounds get stored.
        /// </summary>
        public static void Guardar(Form ventana, Rectangle limites)
        {
            try
            {
                int maximizada = ventana.WindowState == FormWindowState.Maximized ? 1 : 0;
                File.WriteAllText(Archivo, string.Join(";",
                    limites.X, limites.Y, limites.Width, limites.Height, maximizada));
            }
            catch (Exception) { /* mejor guardarlo mal que petar al cerrar */ }
        }
    }
}
