using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using SAM.API;

namespace CaldeVio.Core
{
    /// <summary>
    /// Steam ties a process to one AppID, so each game is handled by a child process of this
    /// same program. The child prints "OK unlocked rejected" (then up to three rejected names) or
    /// "ERRO message" and exits 0 or 1.
    /// </summary>
    internal static class Worker
    {
        internal class Result
        {
            public string Error;
            public int Unlocked, Rejected;
            public string RejectedSample;
        }

        private static ProcessStartInfo Child(string args)
        {
            // The child is this same program. UseShellExecute must be false for Run to redirect
            // its output.
            return new ProcessStartInfo(typeof(Worker).Assembly.Location, args) { UseShellExecute = false };
        }

        public static void OpenGame(uint id)
        {
            // Disposing releases only the handle; the child keeps running.
            Process.Start(Child("--game " + id)).Dispose();
        }

        public static Result RunUnlockAll(uint id) { return Run("--unlock-all " + id); }

        public static Result RunSync(uint id) { return Run("--sync " + id); }

        private static Result Run(string args)
        {
            var r = new Result();
            var psi = Child(args);
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.CreateNoWindow = true;
            try
            {
                using (var p = Process.Start(psi))
                {
                    // Output is read while waiting, so a child that fills the pipe cannot block
                    // and stall WaitForExit.
                    var output = p.StandardOutput.ReadToEndAsync();
                    // 120000 ms is the 2 minutes in the message.
                    if (!p.WaitForExit(120000))
                    {
                        p.Kill();
                        r.Error = "O jogo não respondeu em 2 minutos.";
                        return r;
                    }
                    // Trim drops the "\r" of "\r\n" line endings.
                    string[] lines = output.Result.Split('\n').Select(l => l.Trim()).ToArray();
                    int ok = Array.FindIndex(lines, l => l.StartsWith("OK "));
                    string erro = lines.FirstOrDefault(l => l.StartsWith("ERRO"));
                    // An OK line is not enough; a non-zero exit code still counts as failure.
                    if (ok < 0 || p.ExitCode != 0)
                    {
                        // Substring(4) drops "ERRO"; Trim drops the space after it.
                        r.Error = erro != null ? erro.Substring(4).Trim() : "O processo do jogo terminou sem resposta (código " + p.ExitCode + ").";
                        return r;
                    }
                    // "OK 7 2" gives Unlocked 7 and Rejected 2, and the next line holds up to
                    // three names. A malformed line throws, and the catch below turns that into
                    // Error.
                    string[] n = lines[ok].Split(' ');
                    r.Unlocked = int.Parse(n[1]);
                    r.Rejected = int.Parse(n[2]);
                    if (r.Rejected > 0 && ok + 1 < lines.Length) r.RejectedSample = lines[ok + 1];
                }
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
            }
            return r;
        }

        /// <summary>
        /// Child side of RunUnlockAll: marks and stores every achievement that can be unlocked.
        /// </summary>
        public static int UnlockAllHeadless(uint id)
        {
            return Headless(id, (client, session) =>
            {
                session.MarkAllUnlockable(true);
                string err = session.Store(out int unlocked, out _);
                if (err != null) return Fail(err);
                Console.WriteLine("OK " + unlocked + " " + session.Rejected.Count);
                if (session.Rejected.Count > 0) Console.WriteLine(string.Join(", ", session.Rejected.Take(3).Select(a => a.Def.Name)));
                // Read again, so the progress cache holds what was stored.
                Load(client, session);
                return 0;
            });
        }

        /// <summary>
        /// Child side of RunSync: loading the game writes its progress cache.
        /// </summary>
        public static int SyncHeadless(uint id)
        {
            return Headless(id, (client, session) =>
            {
                // Sync changes nothing, so Rejected is always 0.
                Console.WriteLine("OK " + session.Unlocked + " 0");
                return 0;
            });
        }

        private static int Headless(uint id, Func<Client, GameSession, int> then)
        {
            // Matches the UTF-8 the parent decodes, so accented messages arrive intact.
            Console.OutputEncoding = new UTF8Encoding(false);
            try
            {
                using (var client = new Client())
                {
                    // The child binds to this game's AppID, which is why each game needs its own
                    // process.
                    client.Initialize(id);
                    var session = new GameSession(client, id);
                    Load(client, session);
                    // A load that failed or timed out is reported before the job runs.
                    return session.Error != null ? Fail(session.Error) : then(client, session);
                }
            }
            catch (ClientInitializeException ex)
            {
                return Fail("Não consegui conectar a Steam: " + ex.Message);
            }
        }

        private static void Load(Client client, GameSession session)
        {
            session.Refresh();
            // Runs callbacks every 20 ms until a reply arrives, or until Poll ends the wait after
            // 10 seconds.
            while (session.Loading)
            {
                Thread.Sleep(20);
                client.RunCallbacks(false);
                session.Poll();
            }
        }

        private static int Fail(string message)
        {
            // Kept on one line, since the parent reads the message from the line that starts with
            // ERRO.
            Console.WriteLine("ERRO " + message.Replace('\n', ' '));
            return 1;
        }
    }
}
