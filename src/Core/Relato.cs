using System;
using System.Net;
using System.Text;

namespace CaldeVio.Core
{
    /// <summary>
    /// Sends a crash report to the address in TROFIX_RELATO_URL; the service answers the
    /// report's number.
    /// </summary>
    internal static class Relato
    {
        /// <summary>
        /// The report's number, or 0 when it could not be sent.
        /// </summary>
        public static int Enviar(Exception ex, string jogo)
        {
            string url = Environment.GetEnvironmentVariable("TROFIX_RELATO_URL");
            if (string.IsNullOrEmpty(url)) return 0;
            string body = "Trofix " + typeof(Relato).Assembly.GetName().Version + "\n"
                        + "Sistema: " + Environment.OSVersion + "\n"
                        + "Onde: " + jogo + "\n\n"
                        + (ex?.ToString() ?? "erro desconhecido") + "\n";
            try
            {
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    web.Headers[HttpRequestHeader.ContentType] = "text/plain; charset=utf-8";
                    return int.TryParse(web.UploadString(url, body).Trim(), out int n) && n > 0 ? n : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
