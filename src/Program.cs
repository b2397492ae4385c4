using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace GalbeMex {
    static class Program {
        public const int VERSION = 13;
        public const string BASE_URL = "http://203.0.113.10//";

        public static string GameDir;   // dossier du serveur (mods, servers.dat)
        public static string McDir;     // dossier .minecraft du launcher officiel
        public static string BaseUrl;

        static StreamWriter log;

        /// <summary>
        /// Exit code is 0 on success and 1 only when the --check run fails; the normal window path
        /// always returns 0.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            // --shot <fichier.png> [stade] : dessine le launcher dans une image,
            // sans l'afficher (sert aux contrôles visuels de l'équipe).
            // --shot <fichier.png> [stade] [film.json] : joue la scène d'anim.
            if (args.Length >= 2 && args[0] == "--shot") {
                // Stage argument "2" opens stage 3, "1" opens stage 2, and anything else or
                // nothing opens stage 1.
                using (var main = new MainForm(args.Length > 2 && args[2] == "2" ? 3
                                             : args.Length > 2 && args[2] == "1" ? 2 : 1)) {
                    using (var bmp = new System.Drawing.Bitmap(main.ClientSize.Width, main.ClientSize.Height)) {
                        main.CreateControl();
                        if (args.Length > 3) {
                            main.StartFilm(args[3]);
                            var deadline = DateTime.UtcNow.AddSeconds(4);
                            // The film gets four seconds of wall-clock time, pumping messages and
                            // repainting about every 30 ms. Its state is then written next to the
                            // image as a .txt file.
                            while (DateTime.UtcNow < deadline) {
                                Application.DoEvents();
                                main.Refresh();
                                System.Threading.Thread.Sleep(30);
                            }
                            File.WriteAllText(args[1] + ".txt", main.FilmState());
                        }
                        main.DrawToBitmap(bmp, new System.Drawing.Rectangle(System.Drawing.Point.Empty, main.ClientSize));
                        bmp.Save(args[1]);
                    }
                }
                return 0;
            }

            // HTTPS est refusé par .NET sans ce réglage explicite.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // An empty environment variable counts as unset, so the default folder is used.
            GameDir = Env("GALBEMEX_GAME_DIR", Path.Combine(appdata, ".galbemex"));
            McDir = Env("GALBEMEX_MC_DIR", Path.Combine(appdata, ".minecraft"));
            BaseUrl = Env("GALBEMEX_PACK_URL", BASE_URL);
            try {
                // A galbemex-url.txt beside the executable overrides both the environment variable
                // and the built-in address. An unreadable file leaves the previous value.
                string urlFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),
                                              "galbemex-url.txt");
                if (File.Exists(urlFile))
                    BaseUrl = File.ReadAllText(urlFile).Trim();
            } catch (Exception) {}
            if (!BaseUrl.EndsWith("/")) BaseUrl += "/";

            Directory.CreateDirectory(GameDir);
            // launcher.log d'abord, mais Windows peut réserver ce nom à un
            // processus fantôme pendant quelques secondes : on prend alors un
            // nom de secours, au lieu de mourir avant même d'ouvrir la fenêtre.
            try {
                // The log is truncated on every start. AutoFlush keeps the lines on disk if the
                // process dies.
                log = new StreamWriter(Path.Combine(GameDir, "launcher.log"), false,
                                       System.Text.Encoding.UTF8);
                log.AutoFlush = true;
            } catch (Exception) {
                try {
                    log = new StreamWriter(Path.Combine(GameDir, "launcher-suite.log"), false,
                                           System.Text.Encoding.UTF8);
                    log.AutoFlush = true;
                } catch (Exception) {}
            }
            // If both opens failed, log stays null and Log silently writes nothing.
            Log("Khôra launcher " + VERSION + " ; mises à jour : " + BaseUrl
                + " ; jeu : " + GameDir + " ; launcher officiel : " + McDir);

            // Reste d'une mise à jour du programme : Windows refuse de supprimer
            // un .exe en cours d'exécution, on le retire donc au démarrage.
            try {
                string stale = Application.ExecutablePath + ".old";
                if (File.Exists(stale)) File.Delete(stale);
            } catch (Exception) {}

            if (Array.IndexOf(args, "--check") >= 0) {
                // Mode console sans fenêtre : vérification de la chaîne de
                // mise à jour (sert aux essais automatiques).
                try {
                    // The check skips waiting for the Minecraft launcher, so it never blocks on
                    // someone closing it.
                    var u = new Updater { WaitForLauncherClosed = false,
                        Status = s => Log(s), Progress = p => {} };
                    u.Run();
                    Log("OK"); return 0;
                } catch (Exception e) { Log("ECHEC : " + e); return 1; }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }

        static string Env(string name, string otherwise) {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? otherwise : value;
        }

        /// <summary>
        /// Never throws: write errors are swallowed so logging cannot interrupt an update.
        /// </summary>
        public static void Log(string line) {
            try {
                if (log != null)
                    log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
            } catch (Exception) {}
        }
    }

    /// <summary>
    /// Thrown by SelfUpdate once the replacement executable has been started, to unwind the update
    /// in this process.
    /// </summary>
    internal class RestartException : Exception {
        public RestartException() : base("restart") { }
    }
}
