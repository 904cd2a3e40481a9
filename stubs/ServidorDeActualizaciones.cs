// Sustituto del servidor de actualizaciones (https://actualizaciones.example/), para pruebas y
// ensayos dentro del mismo proceso: registrado con WebRequest.RegisterPrefix, contesta
// GET /descargas/version.json con el version.json de la carpeta que se le da, y 404 a lo demás.
// No usa la red.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ManualMusical.Pruebas
{
    public class ServidorDeActualizaciones : IWebRequestCreate
    {
        static string carpeta;

        public static void Atender(string carpetaDeArchivos)
        {
            carpeta = carpetaDeArchivos;
            WebRequest.RegisterPrefix("https://actualizaciones.example/", new ServidorDeActualizaciones());
        }

        public WebRequest Create(Uri uri) { return new Pedido(uri); }

        class Pedido : WebRequest
        {
            readonly Uri uri;
            public Pedido(Uri uri) { this.uri = uri; Method = "GET"; Headers = new WebHeaderCollection(); }
            public override Uri RequestUri { get { return uri; } }
            public override string Method { get; set; }
            public override WebHeaderCollection Headers { get; set; }

            public override WebResponse GetResponse()
            {
                string archivo = Path.Combine(carpeta, "version.json");
                if (Method != "GET" || uri.AbsolutePath != "/descargas/version.json" || !File.Exists(archivo))
                    throw new WebException("404 Not Found", null, WebExceptionStatus.ProtocolError, null);
                return new Respuesta(uri, File.ReadAllBytes(archivo));
            }

            public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
            {
                var tarea = Task.Factory.StartNew(_ => GetResponse(), state);
                if (callback != null) tarea.ContinueWith(t => callback(t));
                return tarea;
            }

            public override WebResponse EndGetResponse(IAsyncResult asyncResult)
            {
                return ((Task<WebResponse>)asyncResult).GetAwaiter().GetResult();
            }
        }

        class Respuesta : WebResponse
        {
            readonly Uri uri;
            readonly byte[] cuerpo;
            public Respuesta(Uri uri, byte[] cuerpo) { this.uri = uri; this.cuerpo = cuerpo; }
            public override Uri ResponseUri { get { return uri; } }
            public override long ContentLength { get { return cuerpo.Length; } }
            public override string ContentType { get { return "application/json; charset=utf-8"; } }
            public override WebHeaderCollection Headers
            {
                get { return new WebHeaderCollection { { HttpResponseHeader.ContentType, ContentType } }; }
            }
            public override Stream GetResponseStream() { return new MemoryStream(cuerpo); }
        }
    }
}
