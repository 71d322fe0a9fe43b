using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace solratra
{
    // servidor SMTP real (aiosmtpd de Debian) en 127.0.0.1:25, cada mensaje queda como archivo en buzon/new
    public class Servidor : IDisposable
    {
        public string buzon = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private Process myproceso;

        public Servidor()
        {
            myproceso = Process.Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + buzon);
            // Polls until the port accepts a connection, at most 100 tries 100 ms apart (about 10
            // seconds); if it never opens, the constructor just returns.
            for (int contador = 0; contador < 100; contador++)
            {
                // The connection only probes readiness and is closed at once.
                try { new TcpClient("127.0.0.1", 25).Close(); return; }
                catch { System.Threading.Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            myproceso.Kill();
        }
    }

    public class WMAILTests : IClassFixture<Servidor>
    {
        private Servidor myservidor;

        public WMAILTests(Servidor servidor)
        {
            myservidor = servidor;
            // xUnit builds a new instance for each test, so Assert.Single and Assert.Empty count
            // only this test's messages.
            foreach (string archivo in Directory.GetFiles(Path.Combine(servidor.buzon, "new"))) File.Delete(archivo);
            // Relative paths such as uno.txt and twmail.conf resolve inside this new directory.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
        }

        private WMAIL Iniciar(string parametros)
        {
            WMAIL mymail = new WMAIL();
            mymail.myparameters = parametros;
            mymail.initmail();
            mymail.myto = "a@example.com";
            return mymail;
        }

        private string[] Recibidos()
        {
            string[] archivos = Directory.GetFiles(Path.Combine(myservidor.buzon, "new"));
            return Array.ConvertAll(archivos, File.ReadAllText);
        }

        [Fact]
        public void EnviaATodosConAnexosEnHtml()
        {
            File.WriteAllText("uno.txt", "uno");
            File.WriteAllText("dos.txt", "dos");
            // As the asserts show, the semicolon fields carry host, sender address, display name
            // and port.
            WMAIL mymail = Iniciar("127.0.0.1;me@example.com;Yo Mismo;;;25;false");
            mymail.myto = "a@example.com;b@example.com";
            mymail.mycc = "c@example.com";
            mymail.mybcc = "d@example.com";
            mymail.mysubject = "Prueba";
            mymail.mybody = "hola<br>mundo";
            mymail.myattach = "uno.txt;dos.txt";

            Assert.Equal("", mymail.EnviarCorreo());
            string mensaje = Assert.Single(Recibidos());
            Assert.Contains("From: \"Yo Mismo\" <me@example.com>", mensaje);
            Assert.Contains("To: a@example.com, b@example.com\n", mensaje);
            Assert.Contains("Cc: c@example.com\n", mensaje);
            // Bcc is absent from the headers and shows up only in the server's envelope list.
            Assert.Contains("X-RcptTo: a@example.com, b@example.com, c@example.com, d@example.com", mensaje);
            Assert.Contains("text/html", mensaje);
            Assert.Contains("filename=uno.txt", mensaje);
            Assert.Contains("filename=dos.txt", mensaje);
        }

        [Fact]
        public void DireccionesMalasSeInformanSinPerderLasDemas()
        {
            WMAIL mymail = Iniciar("127.0.0.1;me@example.com;Yo;;;25;false");
            // The leading empty entry is skipped; the bad addresses are reported with a "name: "
            // prefix while the good ones are still sent.
            mymail.myto = ";a@example.com;mala;b@example.com";
            mymail.mycc = "otra";
            string resultado = mymail.EnviarCorreo();
            Assert.StartsWith("mala: ", resultado);
            Assert.Contains("otra: ", resultado);
            Assert.Contains("X-RcptTo: a@example.com, b@example.com\n", Assert.Single(Recibidos()));
        }

        [Fact]
        public void GuardasNoEnvian()
        {
            Assert.StartsWith("No ha iniciado", new WMAIL().EnviarCorreo());
            WMAIL mymail = Iniciar("127.0.0.1;me@example.com;Yo;;;25;false");
            mymail.myto = "";
            Assert.Equal("No se han definido cuentas para envio del correo", mymail.EnviarCorreo());
            Assert.Empty(Recibidos());
        }

        [Fact]
        public void AsuntoCuerpoYNombrePorDefecto()
        {
            // An empty display name falls back to the address, and with no subject or body a
            // default subject and a plain-text body are used.
            Assert.Equal("", Iniciar("127.0.0.1;me@example.com;;;;25;false").EnviarCorreo());
            string mensaje = Assert.Single(Recibidos());
            Assert.Contains("Subject: Enviado desde", mensaje);
            Assert.Contains("text/plain", mensaje);
            Assert.Contains("From: \"me@example.com\" <me@example.com>", mensaje);
        }

        [Fact]
        public void ElArchivoDeConfiguracionManda()
        {
            Iniciar("127.0.0.1;me@example.com;Yo;;;25;false");
            // Port 2599 has no server, yet the send succeeds, so the settings saved by the first
            // Iniciar win over the second.
            Assert.Equal("", Iniciar("127.0.0.1;me@example.com;Yo;;;2599;false").EnviarCorreo());
            Assert.Single(Recibidos());
        }

        [Fact]
        public void SinPuertoUsaElPuerto25()
        {
            Assert.Equal("", Iniciar("127.0.0.1;me@example.com").EnviarCorreo());
            Assert.Single(Recibidos());
        }

        [Fact]
        public void ErroresSmtpComoTexto()
        {
            Assert.NotEqual("", Iniciar("127.0.0.1;me@example.com;Yo;;;2599;false").EnviarCorreo());
            // Removes the saved configuration, so the next Iniciar's parameters take effect.
            File.Delete(".\\twmail.conf");
            // A last field of true with the right port still returns an error, and nothing is
            // delivered.
            Assert.NotEqual("", Iniciar("127.0.0.1;me@example.com;Yo;;;25;true").EnviarCorreo());
            Assert.Empty(Recibidos());
        }
    }
}
