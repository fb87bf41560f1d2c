using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SAM.API;

namespace CaldeVio.Core
{
    /// <summary>
    /// --report [file]: the library's progress as plain text, game by game and in total.
    /// </summary>
    internal static class Report
    {
        /// <summary>
        /// pt-BR uses a decimal comma: 1.0 prints as "100,0%".
        /// </summary>
        private static readonly CultureInfo BR = CultureInfo.GetCultureInfo("pt-BR");

        public static int Run(string path)
        {
            var sb = new StringBuilder();
            try
            {
                using (var client = new Client())
                {
                    client.Initialize(0);
                    // Progress comes from each game's cache, so only games loaded before show user
                    // data.
                    var games = new GameCatalog(client).LoadAsync(null).Result;
                    sb.AppendLine("Trofix - progresso em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", BR));
                    sb.AppendLine();
                    foreach (var gm in GameCatalog.Sort(games, "name"))
                    {
                        var p = gm.Progress;
                        sb.AppendLine(gm.Name + " (AppID " + gm.Id + "): " + (p != null && p.HasUserData
                            ? p.Unlocked + "/" + p.Total + " (" + Pct(p.Percent) + ")" : "sem dados"));
                    }
                    // Demos and mods are listed above but left out of the totals: five games
                    // listed give "Jogos: 3" in the tests.
                    var st = LibraryStats.From(games.Where(g => g.Type == "normal"));
                    sb.AppendLine();
                    sb.AppendLine("Jogos: " + st.Games + " (" + st.GamesWithData + " com dados, " + st.Perfect + " 100% completos)");
                    sb.AppendLine("Conquistas: " + st.Unlocked + " de " + st.Total + " (" + Pct(st.Percent) + ")");
                    sb.AppendLine("Dá pra liberar: " + st.Unlockable + " · protegidas: " + st.Protected + " · de DLC: " + st.DlcLocked);
                }
            }
            catch (ClientInitializeException ex)
            {
                Console.Error.WriteLine("Não consegui conectar a Steam: " + ex.Message);
                return 1;
            }

            if (path == null)
            {
                // UTF-8 without a byte-order mark, so accented names print as written.
                Console.OutputEncoding = new UTF8Encoding(false);
                Console.Write(sb.ToString());
                return 0;
            }
            try
            {
                // A missing folder throws DirectoryNotFoundException, an IOException, and the run
                // returns 1.
                File.WriteAllText(path, sb.ToString());
                return 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Não consegui gravar " + path + ": " + ex.Message);
                return 1;
            }
        }

        private static string Pct(float f)
        {
            // 0.4 gives "40,0%".
            return (f * 100).ToString("0.0", BR) + "%";
        }
    }
}
