using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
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
            Assert.Matches("\"javaArgs\":\"-Xmx[3-8]G -Xms1G\"", profiles);
            Assert.Contains("127.0.0.1:25565", File.ReadAllText(Path.Combine(box.Game, "servers.dat")));
        }

        [Fact]
        public void CheckInstallsThePack() {
            using (var box = new Sandbox(Path.Combine(Sandbox.Repo, "stubs", "pack"))) {
                Assert.Equal(0, Sandbox.Wait(box.Start("mono", Sandbox.Quote(Sandbox.Exe) + " --check")));
                AssertPackInstalled(box);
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
                var before = Process.GetProcessesByName("Minecraft").Select(p => p.Id).ToList();
                var psi = box.Start("bash", Sandbox.Quote(Path.Combine(Sandbox.Repo, "stubs", "start.sh")));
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
    }
}
