/*
 * Builds a throwaway test environment: a temporary root holding pack, game and launcher folders,
 * plus an HttpListener on a free loopback port that serves files from Pack on a background thread
 * and records each requested path. Tests fill the pack with Put and Manifest, then either run the
 * updater in this process through Run, which points Program's static settings at the sandbox, or
 * start a separate program through Start and Wait, which pass the same settings as environment
 * variables. Dispose closes the listener, which ends the serving loop, then deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Program.GameDir et les autres réglages sont statiques : un essai à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalbeMex.Tests {
    // Un essai : dossiers du paquet, du jeu et du launcher officiel dans un dossier
    // temporaire, le paquet servi sur 127.0.0.1 par HttpListener.
    sealed class Sandbox : IDisposable {
        public static readonly string Exe = typeof(Updater).Assembly.Location;
        /// <summary>
        /// Four directory levels above the folder of the test assembly, made absolute by
        /// GetFullPath.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(Sandbox).Assembly.Location), "..", "..", "..", ".."));
        public readonly string Root, Pack, Game, Mc;
        public string Url;
        /// <summary>
        /// Filled by the serving thread under a lock on the list itself; the paths are relative to
        /// the server root, such as "files/mods/a.jar".
        /// </summary>
        public readonly List<string> Requests = new List<string>();     // chemins demandés au serveur
        public readonly List<string> Statuses = new List<string>();
        /// <summary>
        /// Relative paths listed here are deleted after their first response, so a second request
        /// for them gets a 404.
        /// </summary>
        public readonly HashSet<string> Once = new HashSet<string>();   // servis une seule fois
        readonly HttpListener listener = new HttpListener();

        public Sandbox(string pack = null) {
            // The "N" format gives 32 hex digits with no hyphens, so each sandbox gets a folder of
            // its own.
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "khora-" + Guid.NewGuid().ToString("N"))).FullName;
            // A pack folder passed in is used as it is and is not under Root, so Dispose leaves it
            // in place.
            Pack = pack ?? Directory.CreateDirectory(Path.Combine(Root, "pack")).FullName;
            Game = Directory.CreateDirectory(Path.Combine(Root, "game")).FullName;
            Mc = Directory.CreateDirectory(Path.Combine(Root, "mc")).FullName;
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve() {
            while (true) {
                HttpListenerContext c;
                // Dispose closes the listener, which makes GetContext throw and ends this thread.
                try { c = listener.GetContext(); } catch (Exception) { return; }
                // The path is percent-decoded and its leading slash is removed; otherwise
                // Path.Combine would treat "/files/x.jar" as rooted and ignore Pack.
                string relative = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                string file = Path.Combine(Pack, relative);
                lock (Requests) Requests.Add(relative);
                if (File.Exists(file)) {
                    byte[] data = File.ReadAllBytes(file);
                    // The bytes were read before the delete, so this response is still complete.
                    if (Once.Contains(relative)) File.Delete(file);
                    c.Response.OutputStream.Write(data, 0, data.Length);
                } else {
                    c.Response.StatusCode = 404;
                }
                c.Response.Close();
            }
        }

        public static int FreePort() {
            // Port 0 lets the system choose a free loopback port; stopping the listener releases
            // it for the HttpListener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Sha256(byte[] data) {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static string Quote(string path) {
            return "\"" + path + "\"";
        }

        // Un fichier du paquet (sous files/), et son entrée dans le manifeste.
        public Dictionary<string, object> Put(string path, string content) {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(content);
            string file = Path.Combine(Pack, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            // The size is the UTF-8 byte count, not the character count: "déjà là" is 7 characters
            // but 10 bytes, since é and à take two bytes each.
            return new Dictionary<string, object> { { "path", path }, { "sha256", Sha256(data) }, { "size", data.Length } };
        }

        public void Manifest(object manifest) {
            File.WriteAllText(Path.Combine(Pack, "manifest.json"), new JavaScriptSerializer().Serialize(manifest));
        }

        // La chaîne de mise à jour, dans ce processus, comme --check la joint.
        public Updater Run() {
            // These settings are static, which is why the assembly disables parallel tests.
            Program.GameDir = Game;
            Program.McDir = Mc;
            Program.BaseUrl = Url;
            // Statuses collects every status message in order; progress reports are dropped.
            var u = new Updater { WaitForLauncherClosed = false, Status = Statuses.Add, Progress = p => {} };
            u.Run();
            return u;
        }

        // Un programme lancé avec les réglages de ce bac.
        public ProcessStartInfo Start(string file, string args) {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
            psi.EnvironmentVariables["GALBEMEX_GAME_DIR"] = Game;
            psi.EnvironmentVariables["GALBEMEX_MC_DIR"] = Mc;
            psi.EnvironmentVariables["GALBEMEX_PACK_URL"] = Url;
            return psi;
        }

        public static int Wait(ProcessStartInfo psi) {
            using (Process p = Process.Start(psi)) {
                // The limit is 120000 ms. Assert.Fail throws after the kill, so ExitCode is read
                // only from a process that has exited.
                if (!p.WaitForExit(120000)) {
                    p.Kill();
                    Assert.Fail(psi.FileName + " " + psi.Arguments + " : pas fini en 120 s");
                }
                return p.ExitCode;
            }
        }

        // Mono nomme ses processus « mono-sgen » : on les trouve par leur ligne de commande.
        public static void KillAll(string marker) {
            foreach (string dir in Directory.GetDirectories("/proc")) {
                int pid;
                // The current process is skipped so that the test runner is never killed, even
                // when its own command line contains the marker.
                if (!int.TryParse(Path.GetFileName(dir), out pid) || pid == Process.GetCurrentProcess().Id) continue;
                try {
                    // cmdline holds NUL-separated arguments, and Contains matches the marker
                    // anywhere in them. A process that exits during the scan makes the read or the
                    // kill throw, and that process is skipped.
                    if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(marker))
                        Process.GetProcessById(pid).Kill();
                } catch (Exception) {}
            }
        }

        public void Dispose() {
            listener.Close();
            // Deletion errors are ignored so that a failed cleanup does not fail the test.
            try { Directory.Delete(Root, true); } catch (Exception) {}
        }
    }
}
