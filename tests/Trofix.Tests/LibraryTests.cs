/*
 * Checks GameCatalog and Report against a fresh Sandbox. The catalog lists owned games that have
 * achievements, and an entry gains user data only after a GameSession load has written its
 * progress cache. Report.Run writes a line per game plus totals and returns 0, or 1 when it cannot
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CaldeVio.Core;
using Xunit;
using static CaldeVio.Tests.Sandbox;

namespace CaldeVio.Tests
{
    public class LibraryTests : IDisposable
    {
        private readonly Sandbox box = new Sandbox();

        public void Dispose() { box.Dispose(); }

        [Fact]
        public async Task Catalog_ListsOwnedGamesWithAchievementsThenUserProgress()
        {
            using var client = Connect(0);
            var catalog = new GameCatalog(client);
            var games = (await catalog.LoadAsync(null)).OrderBy(g => g.Id).ToList();
            Assert.Equal(new uint[] { 220200, 310400, 455000, 455010, 520300 }, games.Select(g => g.Id));
            Assert.Equal(new[] { "normal", "normal", "normal", "demo", "mod" }, games.Select(g => g.Type));
            Assert.Equal(new[] { 10, 4, 5, 2, 3 }, games.Select(g => g.Progress.Total));
            Assert.All(games, g => Assert.False(g.Progress.HasUserData));

            // Loading a session writes 310400's progress cache, which RefreshProgress then reads
            // into games[1].
            using (var game = Connect(310400)) Load(game, 310400);
            catalog.RefreshProgress(games[1]);
            Assert.True(games[1].Progress.HasUserData);
            Assert.Equal(new[] { 4, 4 }, new[] { games[1].Progress.Unlocked, games[1].Progress.Total });
            // Neither schema nor cache.
            var papel = catalog.Make(700100, "game");
            catalog.RefreshProgress(papel);
            Assert.Null(papel.Progress);
            // Owns can be true for an app the listing leaves out.
            Assert.True(catalog.Owns(220210));
            Assert.False(catalog.Owns(610000));
        }

        [Fact]
        public void Report_WritesGamesAndTotals()
        {
            using (var game = Connect(310400)) Load(game, 310400);
            string path = Path.Combine(box.Dir, "relatorio.txt");
            Assert.Equal(0, Report.Run(path));
            string text = File.ReadAllText(path);
            Assert.Equal(5, Regex.Matches(text, @"\(AppID \d+\): ").Count);
            // Percentages use a comma as the decimal separator, and a game without cached progress
            // shows "sem dados".
            Assert.Contains("Maré Baixa (AppID 310400): 4/4 (100,0%)", text);
            Assert.Contains("Circuito Noturno Demo (AppID 455010): sem dados", text);
            Assert.Contains("Jogos: 3 (1 com dados, 1 100% completos)", text);
            Assert.Contains("Conquistas: 4 de 4 (100,0%)", text);
            // Run returns 1 when the output folder does not exist or STEAM_PATH is unset.
            Assert.Equal(1, Report.Run(Path.Combine(box.Dir, "nenhuma", "r.txt")));
            Environment.SetEnvironmentVariable("STEAM_PATH", null);
            Assert.Equal(1, Report.Run(path));
        }
    }
}
