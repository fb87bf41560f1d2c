using System;
using System.IO;
using System.Linq;
using CaldeVio.Core;
using SAM.Game.Stats;
using Xunit;
using static CaldeVio.Tests.Sandbox;

namespace CaldeVio.Tests
{
    /// <summary>
    /// The game window's jobs, on the sample game 220200 unless said otherwise.
    /// </summary>
    public class GameSessionTests : IDisposable
    {
        /// <summary>
        /// A field initializer runs for each new instance, so every test gets its own STEAM_PATH
        /// and XDG_CONFIG_HOME before its body runs.
        /// </summary>
        private readonly Sandbox box = new Sandbox();

        public void Dispose() { box.Dispose(); }

        [Fact]
        public void Load_ReadsStateStatsAndPercentsAndWritesProgressCache()
        {
            using var client = Connect(220200);
            var s = Load(client, 220200);
            Assert.Null(s.Error);
            Assert.Equal("Lanternas de Vidro", s.Name);
            Assert.Equal(new[] { 10, 4, 4 }, new[] { s.Total, s.Unlocked, s.UnlockableLocked });
            Assert.Equal(new[] { "SEM_SOMBRA", "RECORDE_ONLINE" }, Ids(s, a => a.IsProtected));
            Assert.Equal(new[] { "CUPULA_ALCANCADA" }, Ids(s, a => a.DlcMissing));
            Assert.Equal("Lanternas de Vidro - Abismo", Ach(s, "ACH_ABISMO_EXPLORADO").Def.DlcName);
            Assert.Equal("Lanternas de Vidro - Cúpula", Ach(s, "ACH_CUPULA_ALCANCADA").Def.DlcName);
            // Portuguese over English, English alone, a plain string; no description.
            Assert.Equal("Primeira Chama", Ach(s, "ACH_PRIMEIRA_CHAMA").Def.Name);
            Assert.Equal("Stained Glass", Ach(s, "ACH_VITRAL_COMPLETO").Def.Name);
            Assert.Equal("Silêncio Absoluto", Ach(s, "ACH_SILENCIO").Def.Name);
            Assert.True(Ach(s, "ACH_SEGREDO_DO_PORAO").Def.IsHidden);
            Assert.Null(Ach(s, "ACH_SEGREDO_DO_PORAO").Def.Description);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1741986453).LocalDateTime, Ach(s, "ACH_PRIMEIRA_CHAMA").UnlockTime);
            Assert.Null(Ach(s, "ACH_VITRAL_COMPLETO").UnlockTime);
            Assert.True(s.PercentagesReady);
            Assert.Equal(80.4f, Ach(s, "ACH_PRIMEIRA_CHAMA").Percent);
            Assert.Equal(-1f, Ach(s, "ACH_SEGREDO_DO_PORAO").Percent);
            // Values compare as boxed objects, so each one must also match in type: 12.75f only
            // equals a float.
            Assert.Equal(new object[] { 37, 12.75f, 9, 15400 }, s.Stats.Select(x => x.Value));
            Assert.True(s.Stats[2].IsIncrementOnly);
            Assert.Equal(2, s.Stats[3].Permission);
            // Loading writes this exact cache text, and GameProgress.Load reads it back as user
            // data whose LastUnlock is ACH_SILENCIO's unlock time.
            Assert.Equal("10 4 4 1 1 1764540197", File.ReadAllText(Path.Combine(Paths.AppData, "progresso", "220200.txt")));
            var p = GameProgress.Load(220200);
            Assert.True(p.HasUserData);
            Assert.Equal(Ach(s, "ACH_SILENCIO").UnlockTime, p.LastUnlock);
        }

        [Fact]
        public void Store_WritesChangesAndRejectsRefused()
        {
            using (var client = Connect(220200))
            {
                var s = Load(client, 220200);
                Ach(s, "ACH_VITRAL_COMPLETO").Target = true;
                Ach(s, "ACH_PRIMEIRA_CHAMA").Target = false;
                Ach(s, "ACH_VIDRO_QUEBRADO").Target = true;
                ((IntStatInfo)s.Stats[0]).IntValue = 50;
                ((FloatStatInfo)s.Stats[1]).FloatValue = 20.5f;
                Assert.Null(s.Store(out int achievements, out int stats));
                Assert.Equal(new[] { 2, 2 }, new[] { achievements, stats });
                Assert.Equal("ACH_VIDRO_QUEBRADO", Assert.Single(s.Rejected).Def.Id);
            }
            string file = box.StandIn(220200);
            // Unlocking stamps the current time, so only a nonzero time is matched; relocking
            // writes 0, and the refused line is unchanged.
            Assert.Matches(@"\nach ACH_VITRAL_COMPLETO 1 [1-9]\d* 35\n", file);
            Assert.Contains("\nach ACH_PRIMEIRA_CHAMA 0 0 80.4\n", file);
            Assert.Contains("\nach ACH_VIDRO_QUEBRADO 0 0 60.5 refuse\n", file);
            Assert.Contains("\nstat lanternas_acesas 50\nstat distancia_km 20.5\n", file);

            // A new client and session reread the file, so these checks prove the changes
            // persisted.
            using (var client = Connect(220200))
            {
                var s = Load(client, 220200);
                Assert.True(Ach(s, "ACH_VITRAL_COMPLETO").Achieved);
                Assert.NotNull(Ach(s, "ACH_VITRAL_COMPLETO").UnlockTime);
                Assert.False(Ach(s, "ACH_PRIMEIRA_CHAMA").Achieved);
                Assert.Equal(new object[] { 50, 20.5f }, s.Stats.Take(2).Select(x => x.Value));
                Assert.Equal(0, s.Pending);
            }
        }

        [Fact]
        public void MarkAllUnlockable_SkipsBlockedAndDiscardUndoes()
        {
            using var client = Connect(220200);
            var s = Load(client, 220200);
            // Only locked achievements that are not protected and not missing DLC are marked, so
            // the three ids blocked in the load test stay clean.
            s.MarkAllUnlockable(true);
            Assert.Equal(new[] { "VITRAL_COMPLETO", "SEGREDO_DO_PORAO", "ABISMO_EXPLORADO", "VIDRO_QUEBRADO" }, Ids(s, a => a.Dirty));
            // The four marked above are clean again because Target equals Achieved; only three of
            // the four unlocked achievements are marked.
            s.MarkAllUnlockable(false);
            Assert.Equal(new[] { "PRIMEIRA_CHAMA", "GUARDIAO_DO_FAROL", "SILENCIO" }, Ids(s, a => a.Dirty));
            ((IntStatInfo)s.Stats[0]).IntValue = 99;
            ((FloatStatInfo)s.Stats[1]).FloatValue = 1;
            // Three dirty achievements plus two changed stats.
            Assert.Equal(5, s.Pending);
            s.Discard();
            Assert.Equal(0, s.Pending);
            Assert.All(s.Achievements, a => Assert.Equal(a.Achieved, a.Target));
            Assert.Equal(new object[] { 37, 12.75f }, s.Stats.Take(2).Select(x => x.Value));
        }

        [Fact]
        public void ResetAll_ZeroesStatsThenLocksAchievements()
        {
            using var client = Connect(220200);
            var s = Load(client, 220200);
            // ResetAll writes through at once, so Reload shows the file: with false, stats are
            // zeroed but the four unlocks stay.
            Assert.True(s.ResetAll(false));
            Reload(s);
            Assert.Equal(new object[] { 0, 0f, 0, 0 }, s.Stats.Select(x => x.Value));
            Assert.Equal(4, s.Unlocked);
            Assert.True(s.ResetAll(true));
            Reload(s);
            Assert.Equal(0, s.Unlocked);
        }

        [Fact]
        public void Load_UnownedGameFailsAndGameWithoutSchemaIsEmpty()
        {
            // catalog.Owns(610000) is false, so loading reports an error and writes no progress
            // cache.
            using (var client = Connect(610000))
            {
                var s = Load(client, 610000);
                Assert.NotNull(s.Error);
                Assert.Empty(s.Achievements);
                Assert.Null(GameProgress.Load(610000));
            }
            // An app without a schema loads without error, and its cache has a total of 0 and no
            // last unlock.
            using (var client = Connect(700100))
            {
                var s = Load(client, 700100);
                Assert.Null(s.Error);
                Assert.Empty(s.Achievements);
                Assert.Empty(s.Stats);
                var p = GameProgress.Load(700100);
                Assert.Equal(0, p.Total);
                Assert.Null(p.LastUnlock);
            }
        }
    }
}
