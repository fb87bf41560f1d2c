/*
 * Runs the worker's sync and unlock-all jobs inside a sandbox that is created per test and
 * disposed afterwards. It checks each job's counts, the achievement lines written to the sandbox
 * file, the reloaded progress cache, and the error reported for a second app id.
 */
using System;
using CaldeVio.Core;
using Xunit;

namespace CaldeVio.Tests
{
    /// <summary>
    /// The library's batch jobs, each a child Trofix.exe that inherits STEAM_PATH and XDG_CONFIG_HOME.
    /// </summary>
    public class WorkerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a fresh sandbox.
        /// </summary>
        private readonly Sandbox box = new Sandbox();

        public void Dispose() { box.Dispose(); }

        [Fact]
        public void Worker_SyncsThenUnlocksAllInChildProcess()
        {
            var sync = Worker.RunSync(220200);
            Assert.Null(sync.Error);
            Assert.Equal(new[] { 4, 0 }, new[] { sync.Unlocked, sync.Rejected });
            Assert.Equal(4, GameProgress.Load(220200).Unlocked);

            var all = Worker.RunUnlockAll(220200);
            Assert.Null(all.Error);
            // Three more unlocks on top of the four from sync give the cached total of 7 checked
            // below.
            Assert.Equal(new[] { 3, 1 }, new[] { all.Unlocked, all.Rejected });
            Assert.Equal("Vidro Quebrado", all.RejectedSample);
            string file = box.StandIn(220200);
            foreach (string id in new[] { "VITRAL_COMPLETO", "SEGREDO_DO_PORAO", "ABISMO_EXPLORADO" })
                Assert.Contains("ach ACH_" + id + " 1 ", file);
            Assert.Contains("ach ACH_CUPULA_ALCANCADA 0 ", file);
            Assert.Contains("ach ACH_SEM_SOMBRA 0 ", file);
            // The child reloads after storing, so the cache is current.
            Assert.Equal(7, GameProgress.Load(220200).Unlocked);

            var unowned = Worker.RunSync(610000);
            Assert.Contains("não entregou", unowned.Error);
        }
    }
}
