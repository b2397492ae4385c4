using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GalbeMex.Tests {
    // Chaque mode du programme, lancé comme par un utilisateur : l'exe construit, sous Mono.
    public class JobTests {
        const string Fabric = "fabric-loader-0.16.9-1.21.1";   // celui de stubs/pack

        static void AssertPackInstalled(Sandbox box) {
            Assert.True(File.Exists(Path.Combine(box.Game, "mods", "khora-exemple.jar")));
            Assert.True(File.Exists(Path.Combine(box.Mc, "versions", Fabric, Fabric + ".json")));
            string profiles = File.ReadAllText(Path.Combine(box.Mc, "launcher_profiles.json"));
            Assert.Contains("\"lastVersionId\":\"" + Fabric + "\"", profiles);
            // Only the -Xmx amount may vary, from 3 to 8 GB; -Xms stays at 1G.
            Assert.Matches("\"javaArgs\":\"-Xmx[3-8]G -Xms1G\"", profiles);
            Assert.Contains("127.0.0.1:25565", File.ReadAllText(Path.Combine(box.Game, "servers.dat")));
        }

        [Fact]
        public void CheckInstallsThePack() {
            using (var box = new Sandbox(Path.Combine(Sandbox.Repo, "stubs", "pack"))) {
                Assert.Equal(0, Sandbox.Wait(box.Start("mono", Sandbox.Quote(Sandbox.Exe) + " --check")));
                AssertPackInstalled(box);
                // After a successful check, the last line of the log ends in " OK".
                Assert.EndsWith(" OK", File.ReadAllText(Path.Combine(box.Game, "launcher.log")).TrimEnd());
            }
        }

        [Fact]
        public void ShotDrawsTheWindow() {
            using (var box = new Sandbox()) {
                string png = Path.Combine(box.Root, "fenetre.png");
                Assert.Equal(0, Sandbox.Wait(box.Start("mono", Sandbox.Quote(Sandbox.Exe) + " --shot " + Sandbox.Quote(png) + " 1")));
                using (Image image = Image.FromFile(png))
                    Assert.Equal(new Size(480, 270), image.Size);
            }
        }

        // stubs/start.sh : paquet remplaçant, puis la fenêtre, qui ouvre le launcher remplaçant et se ferme.
        [Fact]
        public void WindowUpdatesThenOpensTheLauncher() {
            using (var box = new Sandbox()) {
                // Launcher processes already running are noted so that only those this test
                // started are checked and killed.
                var before = Process.GetProcessesByName("Minecraft").Select(p => p.Id).ToList();
                var psi = box.Start("bash", Sandbox.Quote(Path.Combine(Sandbox.Repo, "stubs", "start.sh")));
                // start.sh gets its own free port through PORT.
                psi.EnvironmentVariables["PORT"] = Sandbox.FreePort().ToString();
                try {
                    Assert.Equal(0, Sandbox.Wait(psi));
                    AssertPackInstalled(box);
                    Assert.Contains(Process.GetProcessesByName("Minecraft"), p => !before.Contains(p.Id));
                } finally {
                    foreach (Process p in Process.GetProcessesByName("Minecraft").Where(p => !before.Contains(p.Id)))
                        p.Kill();
                }
            }
        }

        // Sur une copie de l'exe : un nouveau programme abîmé est refusé, puis un bon le remplace.
        [Fact]
        public void SelfUpdateReplacesTheExe() {
            using (var box = new Sandbox()) {
                string app = Path.Combine(box.Root, "app", "KhoraLauncher.exe"), old = app + ".old";
                Directory.CreateDirectory(Path.GetDirectoryName(app));
                File.Copy(Sandbox.Exe, app);
                byte[] original = File.ReadAllBytes(app);
                // Le nouveau programme : le launcher, avec des octets en plus pour le reconnaître.
                byte[] fresh = original.Concat(new byte[16]).ToArray();
                File.WriteAllBytes(Path.Combine(box.Pack, "KhoraLauncher.exe"), fresh);

                // A version one above the running one makes this an update. The announced hash
                // does not match fresh, so the download must be refused.
                box.Manifest(new { pack = "t", launcher = new { version = Program.VERSION + 1, sha256 = new string('0', 64) } });
                // A refusal gives exit code 1, leaves the exe untouched and leaves no .old behind.
                Assert.Equal(1, Sandbox.Wait(box.Start("mono", Sandbox.Quote(app) + " --check")));
                Assert.Contains("Le nouveau programme reçu est abîmé", File.ReadAllText(Path.Combine(box.Game, "launcher.log")));
                Assert.Equal(original, File.ReadAllBytes(app));
                Assert.False(File.Exists(old));

                // Le nouveau démarre hors ligne (manifeste servi une fois) et s'arrête,
                // fenêtre ouverte, faute de launcher officiel.
                box.Manifest(new { pack = "t", launcher = new { version = Program.VERSION + 1, sha256 = Sandbox.Sha256(fresh) } });
                box.Once.Add("manifest.json");
                Directory.Delete(box.Mc);
                try {
                    using (Process first = Process.Start(box.Start("mono", Sandbox.Quote(app)))) {
                        bool sawOld = false;
                        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                        // The .old exists only between the swap and the next start, so it is
                        // polled every 5 ms. The loop ends once the first process has exited, the
                        // .old was seen and is gone again, or after 60 s.
                        while (!(first.HasExited && sawOld && !File.Exists(old)) && DateTime.UtcNow < deadline) {
                            sawOld |= File.Exists(old);
                            Thread.Sleep(5);
                        }
                        Assert.True(first.HasExited);
                        Assert.Equal(0, first.ExitCode);
                        Assert.True(sawOld, "l'ancien programme n'a pas été gardé en .old");
                    }
                    Assert.False(File.Exists(old), "le démarrage suivant n'a pas retiré le .old");
                    Assert.Equal(fresh, File.ReadAllBytes(app));
                } finally {
                    // The restarted program keeps its window open, so it is found by its path and
                    // killed.
                    Sandbox.KillAll(app);
                }
            }
        }
    }
}
