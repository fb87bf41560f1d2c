using System;
using System.IO;
using System.Linq;
using CaldeVio.Core;
using SAM.API;
using Xunit;

// Environment variables are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldeVio.Tests
{
    /// <summary>
    /// A fresh copy of stubs/steam (STEAM_PATH) and a fresh AppData (XDG_CONFIG_HOME) for one test.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "trofix-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string RunConfig = Path.Combine(Root, "config");
        public static readonly string Images;

        public readonly string Dir, Steam;

        static Sandbox()
        {
            // ImageCache fixes its folder on first use, so it is used first here.
            Directory.CreateDirectory(RunConfig);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", RunConfig);
            ImageCache.Init();
            Images = Path.Combine(Paths.AppData, "imagens");
            // xunit may run the tests in an AppDomain of their own, unloaded before the process ends.
            EventHandler clean = (s, e) => { if (Directory.Exists(Root)) Directory.Delete(Root, true); };
            AppDomain.CurrentDomain.DomainUnload += clean;
            AppDomain.CurrentDomain.ProcessExit += clean;
        }

        public Sandbox()
        {
            Dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Steam = Path.Combine(Dir, "steam");
            // The runner may shadow-copy the assembly, so the walk starts at the output folder.
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs", "steam"))) repo = Path.GetDirectoryName(repo);
            string from = Path.Combine(repo, "stubs", "steam");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Steam + f.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("STEAM_PATH", Steam);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STEAM_PATH", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", RunConfig);
            Directory.Delete(Dir, true);
        }

        public string StandIn(uint id)
        {
            return File.ReadAllText(Path.Combine(Steam, "standin", id + ".txt"));
        }

        public static Client Connect(uint id)
        {
            var client = new Client();
            client.Initialize(id);
            return client;
        }

        /// <summary>
        /// A session loaded as the game window does, percentages included.
        /// </summary>
        public static GameSession Load(Client client, uint id)
        {
            var s = new GameSession(client, id);
            Reload(s);
            return s;
        }

        public static void Reload(GameSession s)
        {
            s.Refresh();
            for (int i = 0; s.Loading && i < 50; i++) s.Client.RunCallbacks(false);
            Assert.False(s.Loading);
            s.Client.RunCallbacks(false);
        }

        public static Achievement Ach(GameSession s, string id)
        {
            return s.Achievements.Single(a => a.Def.Id == id);
        }

        public static string[] Ids(GameSession s, Func<Achievement, bool> which)
        {
            return s.Achievements.Where(which).Select(a => a.Def.Id.Substring(4)).ToArray();
        }
    }
}
