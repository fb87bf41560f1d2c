/*
 * Checks Relato.Enviar and ImageCache.Get. Enviar posts a report to TROFIX_RELATO_URL and returns
 * the number the server answers, or 0 when the URL is unset or unreachable. Get finds a picture by
 * key in Sandbox.Images. Dispose clears the variable so later tests see it unset.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CaldeVio.Core;
using Xunit;

namespace CaldeVio.Tests
{
    /// <summary>
    /// The crash report and the picture cache.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        public void Dispose() { Environment.SetEnvironmentVariable("TROFIX_RELATO_URL", null); }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read and released, so nothing
        /// listens there until a test starts a listener.
        /// </summary>
        private static string FreeUrl()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public async Task Relato_PostsReportAndReturnsNumber()
        {
            string url = FreeUrl();
            using var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // Serves one request on a background task: it reads the UTF-8 body, answers the text
            // 7, and returns the body for the checks below.
            var body = Task.Run(() =>
            {
                var ctx = http.GetContext();
                string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] reply = Encoding.ASCII.GetBytes("7");
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
                return text;
            });
            Environment.SetEnvironmentVariable("TROFIX_RELATO_URL", url);
            Assert.Equal(7, Relato.Enviar(new InvalidOperationException("Falhou a conexão"), "jogo AppID 220200"));
            // Waits at most ten seconds, so a request that never arrived fails the test rather
            // than hanging it.
            Assert.Same(body, await Task.WhenAny(body, Task.Delay(10000)));
            Assert.Contains("jogo AppID 220200", await body);
            Assert.Contains("Falhou a conexão", await body);
        }

        [Fact]
        public void Relato_ReturnsZeroWhenUnsetOrUnreachable()
        {
            Environment.SetEnvironmentVariable("TROFIX_RELATO_URL", null);
            Assert.Equal(0, Relato.Enviar(new Exception("x"), "biblioteca"));
            // With no listener at this free URL the post fails, and Enviar returns 0.
            Environment.SetEnvironmentVariable("TROFIX_RELATO_URL", FreeUrl());
            Assert.Equal(0, Relato.Enviar(new Exception("x"), "biblioteca"));
        }

        [Fact]
        public void ImageCache_ReturnsPicturePlacedUnderItsKey()
        {
            // Reading Sandbox.Images runs Sandbox's static setup, which initializes ImageCache
            // first; the file header_123 is what the key header:123 finds.
            using (var bmp = new Bitmap(3, 2)) bmp.Save(Path.Combine(Sandbox.Images, "header_123"), ImageFormat.Png);
            Assert.Equal(new Size(3, 2), ImageCache.Get("header:123").Size);
        }
    }
}
