/*
 * Checks the update chain end to end: each test builds a Sandbox, writes a manifest and pack
 * files, seeds the game or launcher folder, runs Updater in this process, then inspects the files
 * on disk, the paths requested from the server and the messages. The cases cover syncing by hash,
 * refusal of bad entries, the fallback to a cached manifest when offline, a missing official
 * launcher, the merge and backup of the launcher profile, and the renaming of entries in
 * servers.dat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace GalbeMex.Tests {
    // Les règles de la chaîne de mise à jour (Updater.Run), paquet servi sur 127.0.0.1.
    public class UpdaterTests {
        /// <summary>
        /// Parent folders are created first, so nested paths such as "config/options.txt" can be
        /// written.
        /// </summary>
        static void Write(string root, string path, string content) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
            File.WriteAllText(Path.Combine(root, path), content);
        }

        [Fact]
        public void FilesAreSyncedByHashAndStaleModsRemoved() {
            using (var box = new Sandbox()) {
                box.Manifest(new { pack = "t", files = new[] { box.Put("mods/juste.jar", "déjà là"), box.Put("mods/change.jar", "neuf") } });
                Write(box.Game, "mods/juste.jar", "déjà là");
                Write(box.Game, "mods/change.jar", "ancien");
                // The test expects a .jar in mods that the manifest does not list to be deleted,
                // while notes.txt in mods and files under config are kept.
                Write(box.Game, "mods/retire.jar", "ancien mod");
                Write(box.Game, "mods/notes.txt", "gardé");
                Write(box.Game, "config/options.txt", "gardé");
                box.Run();
                Assert.Equal("neuf", File.ReadAllText(Path.Combine(box.Game, "mods", "change.jar")));
                Assert.Contains("files/mods/change.jar", box.Requests);
                Assert.DoesNotContain("files/mods/juste.jar", box.Requests);
                Assert.False(File.Exists(Path.Combine(box.Game, "mods", "retire.jar")));
                Assert.True(File.Exists(Path.Combine(box.Game, "mods", "notes.txt")));
                Assert.True(File.Exists(Path.Combine(box.Game, "config", "options.txt")));
            }
        }

        [Theory]
        [InlineData("../dehors.jar", null, "Chemin refusé")]
        [InlineData("mods/a.jar", "0000000000000000000000000000000000000000000000000000000000000000", "Fichier reçu abîmé")]
        public void BadFilesAreRefused(string path, string sha256, string message) {
            using (var box = new Sandbox()) {
                var entry = box.Put("mods/a.jar", "contenu");
                // The first case keeps the served file but points the entry outside the game
                // folder; the second keeps the path and overrides sha256.
                entry["path"] = path;
                if (sha256 != null) entry["sha256"] = sha256;
                box.Manifest(new { pack = "t", files = new[] { entry } });
                Assert.Contains(message, Assert.ThrowsAny<Exception>(() => box.Run()).Message);
                // For "../dehors.jar" this path resolves into Root, beside the game folder, so
                // nothing must have been written outside it.
                Assert.False(File.Exists(Path.Combine(box.Game, path)));
            }
        }

        [Fact]
        public void UnreachableServerFallsBackOnTheCachedManifest() {
            using (var box = new Sandbox()) {
                box.Manifest(new { pack = "t", files = new[] { box.Put("mods/a.jar", "a") } });
                // A port that was freed and has no listener, so the connection fails, and with no
                // manifest.json in the game folder Run throws.
                box.Url = "http://127.0.0.1:" + Sandbox.FreePort() + "/";   // personne n'y répond
                Assert.Contains("Impossible de joindre le serveur de mise à jour",
                                Assert.ThrowsAny<Exception>(() => box.Run()).Message);

                // A copy of manifest.json in the game folder lets the second Run continue offline:
                // it reports Offline, ends on a status saying the installed version is kept, and
                // downloads nothing.
                File.Copy(Path.Combine(box.Pack, "manifest.json"), Path.Combine(box.Game, "manifest.json"));
                Assert.True(box.Run().Offline);
                Assert.Contains("dernière version installée conservée", box.Statuses[box.Statuses.Count - 1]);
                Assert.False(File.Exists(Path.Combine(box.Game, "mods", "a.jar")));
            }
        }

        [Fact]
        public void MissingOfficialLauncherStopsTheChain() {
            using (var box = new Sandbox()) {
                box.Manifest(new { pack = "t" });
                // Deleting the launcher folder must stop Run with this message even though the
                // manifest itself is valid.
                Directory.Delete(box.Mc);
                Assert.Contains("Le launcher officiel de Minecraft n'a pas été trouvé",
                                Assert.ThrowsAny<Exception>(() => box.Run()).Message);
            }
        }

        [Fact]
        public void ProfileKeepsTheRestAndIsBackedUpOnce() {
            using (var box = new Sandbox()) {
                box.Manifest(new { pack = "t", fabricVersionId = "fabric-x" });
                File.WriteAllText(Path.Combine(box.Pack, "fabric-profile.json"), "{\"id\":\"fabric-x\"}");
                string file = Path.Combine(box.Mc, "launcher_profiles.json");
                string original = "{\"profiles\":{\"autre\":{\"name\":\"Autre\"},"
                    + "\"galbemex\":{\"created\":\"2020-01-01T00:00:00.000Z\",\"javaArgs\":\"-Xmx5G\"}},\"settings\":{\"locale\":\"fr_FR\"}}";
                File.WriteAllText(file, original);
                box.Run();
                // The second run must not overwrite the backup with the file already changed by
                // the first run.
                box.Run();
                Assert.Equal(original, File.ReadAllText(file + ".avant-galbemex"));
                var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
                var profiles = (Dictionary<string, object>)root["profiles"];
                Assert.True(root.ContainsKey("settings"));
                Assert.Equal("Autre", ((Dictionary<string, object>)profiles["autre"])["name"]);
                var p = (Dictionary<string, object>)profiles["galbemex"];
                // javaArgs and created are kept from the existing profile, while name,
                // lastVersionId and icon come from the update.
                Assert.Equal("-Xmx5G", p["javaArgs"]);
                Assert.Equal("2020-01-01T00:00:00.000Z", p["created"]);
                Assert.Equal("Khôra", p["name"]);
                Assert.Equal("fabric-x", p["lastVersionId"]);
                Assert.StartsWith("data:image/png;base64,", (string)p["icon"]);
            }
        }

        [Fact]
        public void ServerListIsRenamedInPlaceOrLeftAlone() {
            using (var box = new Sandbox()) {
                box.Manifest(new { pack = "t", server = new { name = "Khôra", address = "127.0.0.1:25565" } });
                string file = Path.Combine(box.Game, "servers.dat");
                // The first entry takes both name and address from the manifest; the second keeps
                // its address and takes only the new name.
                File.WriteAllBytes(file, ServersDat("GalbeMex", "203.0.113.10", "Bellonis", "autre.example:25565"));
                box.Run();
                Assert.Equal(ServersDat("Khôra", "127.0.0.1:25565", "Khôra", "autre.example:25565"), File.ReadAllBytes(file));

                byte[] other = ServersDat("Ailleurs", "autre.example:25565");
                File.WriteAllBytes(file, other);
                // With no entry to rename, the file must stay byte for byte the same.
                box.Run();
                Assert.Equal(other, File.ReadAllBytes(file));

                File.Delete(file);
                box.Manifest(new { pack = "t" });
                box.Run();
                // With no server in the manifest and no existing file, Run must not create
                // servers.dat.
                Assert.False(File.Exists(file));
            }
        }

        // servers.dat, NBT non compressé : une liste de serveurs, par paires nom, adresse.
        static byte[] ServersDat(params string[] pairs) {
            // Uncompressed NBT: an unnamed root compound holding a list "servers" of compounds,
            // each with string tags name and ip and an end byte, then one end byte closing the
            // root.
            var ms = new MemoryStream();
            ms.WriteByte(10); NbtString(ms, "");
            ms.WriteByte(9); NbtString(ms, "servers");
            // Element type 10 (compound), then a big-endian count of which only the low byte is
            // set: four strings give 2 entries, and at most 255 entries fit.
            ms.WriteByte(10); ms.Write(new byte[] { 0, 0, 0, (byte)(pairs.Length / 2) }, 0, 4);
            for (int i = 0; i < pairs.Length; i += 2) {
                ms.WriteByte(8); NbtString(ms, "name"); NbtString(ms, pairs[i]);
                ms.WriteByte(8); NbtString(ms, "ip"); NbtString(ms, pairs[i + 1]);
                ms.WriteByte(0);
            }
            ms.WriteByte(0);
            return ms.ToArray();
        }

        static void NbtString(Stream s, string text) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // NBT string lengths are two bytes, big-endian, with the high byte written as 0 here,
            // so each string is limited to 255 UTF-8 bytes; "Khôra" takes 6, since ô takes two.
            s.WriteByte(0); s.WriteByte((byte)bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
