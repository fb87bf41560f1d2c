/*
 * Chooses a run mode from the command line: a headless unlock-all or sync for a numeric AppID, a
 * report run, or the windowed app. Headless and report modes return before visual styles and crash
 * handlers are set up. The windowed path checks the Steam install first, then starts a Steam
 * client for the requested AppID, where 0 means none. It shows the library form when the AppID is
 * 0 and a single game form otherwise, and disposes the client when that form's message loop ends.
 * CurrentAppId is shared state that Crash reads to label a report.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using SAM.API;
using CaldeVio.Core;
using CaldeVio.UI;

namespace CaldeVio
{
    internal static class Program
    {
        /// <summary>
        /// Set before each headless run and before client start-up; Crash reports 0 as the library
        /// and any other value as a game AppID.
        /// </summary>
        public static uint CurrentAppId;

        [STAThread]
        private static int Main(string[] args)
        {
            // Runs ahead of every mode, including the headless ones.
            Paths.Ensure();

            // A non-numeric id does not stop startup: "--unlock-all abc" fails TryParse and falls
            // through to the windowed app, where it opens the library.
            if (args.Length >= 2 && args[0] == "--unlock-all"
                && uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var fastId))
            {
                CurrentAppId = fastId;
                return Worker.UnlockAllHeadless(fastId);
            }

            if (args.Length >= 1 && args[0] == "--report")
            {
                // The second argument is optional; a bare "--report" passes null.
                return Report.Run(args.Length >= 2 ? args[1] : null);
            }

            if (args.Length >= 2 && args[0] == "--sync" && uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var syncId))
            {
                CurrentAppId = syncId;
                return Worker.SyncHeadless(syncId);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // UI-thread and non-UI-thread exceptions both reach Crash; a non-Exception
            // ExceptionObject becomes null, which Crash tolerates through ex?.Message.
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);

            // Para o usuário conferir que o botão de relato funciona mesmo sem nenhum erro.
            if (args.Length >= 1 && args[0] == "--testar-relato")
            {
                Crash(new InvalidOperationException("Teste do botão de relato (pode fechar esta issue)."));
                return 0;
            }

            string steam = Steam.GetInstallPath();
            if (string.IsNullOrEmpty(steam))
            {
                Dialog.Show(null, "Steam não encontrada", "Não achei a instalação da Steam neste computador. Instale e entre na sua conta antes de usar o Trofix.", error: true);
                return 1;
            }
            // Both paths are made absolute and stripped of trailing backslashes, then compared
            // case-insensitively, so "C:\Steam\" and "c:\steam" count as the same folder.
            if (string.Equals(Path.GetFullPath(steam).TrimEnd('\\'), Path.GetFullPath(Application.StartupPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Dialog.Show(null, "Pasta errada",
                    "Não rode o Trofix de dentro da pasta da Steam. Mova o programa para outra pasta.",
                    error: true);
                return 1;
            }

            uint initialId = 0;
            if (args.Length >= 2 && args[0] == "--game")
            {
                // A failed parse leaves initialId at 0, so "--game xyz" opens the library instead.
                uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out initialId);
            }
            CurrentAppId = initialId;

            using (var client = new Client())
            {
                try
                {
                    client.Initialize(initialId);
                }
                catch (ClientInitializeException exception)
                {
                    string msg = "A Steam precisa estar aberta e com a sua conta conectada.";
                    // The shared-library hint is added only when a specific game was requested; an
                    // AppID mismatch replaces the whole message.
                    if (exception.Failure == ClientInitializeFailure.ConnectToGlobalUser && initialId != 0)
                    {
                        msg += "\nSe o jogo é da Biblioteca Compartilhada, ele pode estar bloqueado enquanto o dono estiver jogando.";
                    }
                    if (exception.Failure == ClientInitializeFailure.AppIdMismatch)
                    {
                        msg = "A Steam não aceitou abrir este jogo (AppID diferente do esperado).";
                    }
                    Dialog.Show(null, "Não consegui conectar a Steam", msg + $"\n({exception.Message})", error: true);
                    return 1;
                }
                catch (DllNotFoundException)
                {
                    Dialog.Show(null, "Steam incompleta", "Não consegui carregar o steamclient.dll da sua instalação da Steam.", error: true);
                    return 1;
                }

                // Reached only after Initialize succeeded; every error branch above returns 1.
                ImageCache.Init();

                if (initialId == 0)
                {
                    Application.Run(new LibraryForm(new GameCatalog(client)));
                }
                else
                {
                    Application.Run(new GameForm(new GameSession(client, initialId)));
                }
            }
            return 0;
        }

        /// <summary>
        /// Reentrancy guard: Crash shows dialogs that pump messages, so a second exception raised
        /// meanwhile returns at once instead of stacking another report.
        /// </summary>
        private static bool travou;

        /// <summary>
        /// Último recurso: grava o erro em disco e oferece mandar o relato para a Selsavan.
        /// </summary>
        private static void Crash(Exception ex)
        {
            // Cleared at the end so a later, separate failure is reported again.
            if (travou) return;
            travou = true;

            string log = Path.Combine(Paths.AppData, "erros.log");
            try
            {
                // ex's ToString includes the stack trace; a logging failure is swallowed so the
                // user is still offered a report.
                File.AppendAllText(log, DateTime.Now.ToString("s") + "  " + ex + Environment.NewLine + Environment.NewLine);
            }
            catch { }

            string jogo = CurrentAppId == 0 ? "biblioteca" : "jogo AppID " + CurrentAppId;
            string msg = "Algo deu errado: " + (ex?.Message ?? "erro desconhecido")
                       + "\n\nVocê pode mandar este erro para a Selsavan corrigir. Vão só a versão do Trofix, a versão do Windows e os detalhes técnicos do erro, nada da sua conta Steam.";
            bool enviar;
            try
            {
                // If the custom dialog itself throws, a plain yes/no MessageBox asks the same
                // question.
                enviar = Dialog.Ask(null, "O Trofix encontrou um erro", msg, ok: "Enviar para a Selsavan", cancel: "Fechar", kind: NorrivoWindow.Btn.Primary);
            }
            catch
            {
                enviar = MessageBox.Show(msg + "\n\nEnviar agora?", "Trofix", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes;
            }

            if (enviar)
            {
                int numero = Relato.Enviar(ex, jogo);
                // A positive number means the report was received and is shown to the user;
                // otherwise the text points to the local log file.
                string res = numero > 0
                    ? "Recebido! O relato chegou para a Selsavan (número " + numero + "). Obrigado por ajudar a melhorar o Trofix."
                    : "Não consegui enviar agora (sem internet?). O erro ficou salvo em " + log + ".";
                try { Dialog.Show(null, numero > 0 ? "Relato enviado" : "Não foi possível enviar", res, error: numero == 0); }
                catch { MessageBox.Show(res, "Trofix"); }
            }
            travou = false;
        }
    }
}
