/*
 * Brings the local game install in line with a JSON manifest from Program.BaseUrl, then registers
 * it with the official launcher. Run fetches the manifest, or falls back to the last cached copy
 * and sets Offline. It then takes these steps in order: replace this executable if a newer build
 * is listed, download files whose SHA-256 differs, copy the Fabric version profile, write the
 * launcher profile, and patch or create servers.dat. Status and Progress are called without null
 * checks, so both must be set before Run. OpenOfficialLauncher is a separate static entry that
 * starts a launcher and leaves a message in Note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;

namespace GalbeMex {
    internal class Updater {
        /// <summary>
        /// Receives every user-facing progress message from Run and its steps; Progress receives a
        /// fraction from 0 to 1.
        /// </summary>
        public Action<string> Status;
        public Action<double> Progress;
        /// <summary>
        /// Set only by Run, when the download fails and the cached manifest is used. It skips the
        /// self-update, the file sync and the Fabric profile download.
        /// </summary>
        public bool Offline;                     // vrai si le serveur est injoignable
        /// <summary>
        /// When false, WriteProfile rewrites launcher_profiles.json even while a launcher process
        /// is running.
        /// </summary>
        public bool WaitForLauncherClosed = true;
        public string Pack = "";
        /// <summary>
        /// Static and shared across calls. OpenOfficialLauncher clears it on entry and fills it
        /// only when it falls back to the classic launcher for the first time on a machine where
        /// the Store launcher path exists.
        /// </summary>
        public static string Note;

        /// <summary>
        /// Field order and types mirror the native structure WinVerifyTrust reads for a file.
        /// cbStruct must hold the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Native layout read by WinVerifyTrust. pFile points to an unmanaged copy of
        /// WinTrustFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustData {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

        /// <summary>
        /// MaxJsonLength is raised so that large manifests and profile files, which can hold base64
        /// icons, do not hit the serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = NewJson();

        static JavaScriptSerializer NewJson() {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>
        /// Returns null for any JSON value that is not an object. Callers treat null as an absent
        /// section.
        /// </summary>
        static Dictionary<string, object> Obj(object o) {
            return o as Dictionary<string, object>;
        }

        /// <summary>
        /// Returns the default when the dictionary is null, the key is missing or its value is
        /// null. Numbers come back as their string form.
        /// </summary>
        static string Str(Dictionary<string, object> o, string key, string otherwise) {
            object v;
            return o != null && o.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : otherwise;
        }

        /// <summary>
        /// Throws on any HTTP or network failure. Run relies on that to detect offline mode.
        /// </summary>
        static byte[] Download(string url) {
            using (WebClient wc = new WebClient()) {
                wc.Headers.Add("User-Agent", "GalbeMexLauncher/" + Program.VERSION);
                return wc.DownloadData(url);
            }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters. Hashes are compared ordinally, so manifest hashes
        /// must also be lowercase to match.
        /// </summary>
        static string Sha256(byte[] data) {
            using (SHA256 sha = SHA256.Create()) {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(data))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Streams the file through the hash instead of loading it whole; the output format is the
        /// same as Sha256.
        /// </summary>
        static string Sha256File(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path)) {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Le manifeste vient du réseau : un chemin ne doit jamais quitter le dossier du jeu.
        static string Inside(string root, string relative) {
            // Example: with root C:\g, "mods/a.jar" gives C:\g\mods\a.jar, while "../x" gives C:\x
            // and is rejected. A rooted relative path replaces root in Path.Combine and fails the
            // same check.
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as C:\g2 from passing as being inside
            // C:\g.
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Chemin refusé dans la liste : " + relative);
            return path;
        }

        public void Run() {
            Status("Recherche des mises à jour…");
            Dictionary<string, object> manifest;
            string cached = Path.Combine(Program.GameDir, "manifest.json");
            try {
                // The cache is written only after the download parses to an object, so a bad
                // response never overwrites a good cached manifest.
                byte[] data = Download(Program.BaseUrl + "manifest.json");
                manifest = Obj(Json.DeserializeObject(Encoding.UTF8.GetString(data)));
                if (manifest == null)
                    throw new Exception("liste illisible");
                File.WriteAllBytes(cached, data);
            } catch (Exception e) {
                Program.Log("Serveur de mise à jour injoignable : " + e.Message);
                // With no cached manifest yet, such as on a first run without a server, there is
                // nothing to fall back on and Run fails.
                if (!File.Exists(cached))
                    throw new Exception("Impossible de joindre le serveur de mise à jour.\n" + e.Message);
                manifest = Obj(Json.DeserializeObject(File.ReadAllText(cached, Encoding.UTF8)));
                Offline = true;
            }
            Pack = Str(manifest, "pack", "?");
            Program.Log("Paquet " + Pack + (Offline ? " (hors ligne)" : ""));

            // Programme Khôra plus récent que celui-ci : on le remplace puis on
            // relance, avant de toucher au reste (chemin du serveur, installation,
            // etc. peuvent avoir changé depuis cette version).
            if (!Offline)
                SelfUpdate(Obj(manifest.ContainsKey("launcher") ? manifest["launcher"] : null));

            // Offline, the files already on disk are kept as they are, and no mod is removed.
            if (!Offline) SyncFiles(manifest);
            // Runs offline too, reusing the Fabric profile saved by an earlier online run.
            InstallFabric(manifest);
            WriteProfile(manifest);
            // A missing "server" section yields null; WriteServerList then falls back to its
            // defaults.
            WriteServerList(Obj(manifest.ContainsKey("server") ? manifest["server"] : null));
            // Progress is forced to full even when no file needed downloading.
            Progress(1);
            Status(Offline
                ? "Serveur de mise à jour injoignable : dernière version installée conservée."
                : "Le jeu est à jour.");
        }

        // Programme Khôra plus récent que celui-ci : le lanceur se remplace lui-même,
        // vérifié par empreinte, puis se relance.
        private void SelfUpdate(Dictionary<string, object> launcher) {
            if (launcher == null) return;
            // A missing version counts as 0, which is never newer than this build.
            int newest = Convert.ToInt32(launcher.ContainsKey("version") ? launcher["version"] : 0);
            if (newest <= Program.VERSION) return;

            Status("Mise à jour du programme Khôra…");
            byte[] data = Download(Program.BaseUrl + Str(launcher, "file", "KhoraLauncher.exe"));
            // An empty or missing sha256 skips the integrity check.
            string expected = Str(launcher, "sha256", "");
            if (expected.Length > 0 && Sha256(data) != expected)
                throw new Exception("Le nouveau programme reçu est abîmé (empreinte différente).");

            // Un fichier en cours d'exécution ne peut pas être remplacé, mais il
            // peut être renommé : on le met de côté, on pose le neuf au même nom,
            // et on le relance. Au démarrage suivant, le .old est supprimé.
            string self = Application.ExecutablePath;
            string old = self + ".old";
            // Removes any leftover .old first, since File.Move fails if the destination exists.
            if (File.Exists(old)) File.Delete(old);
            // The running executable can be renamed but not overwritten, so it is moved aside
            // before the new bytes are written under its name.
            File.Move(self, old);
            File.WriteAllBytes(self, data);
            Program.Log("Programme remplacé par la version " + newest);
            Process.Start(self);
            // Thrown so that no later step of Run runs in this process; the freshly started copy
            // repeats the update.
            throw new RestartException();
        }

        /// <summary>
        /// Works in two passes. The first pass finds stale files and sums their sizes for the
        /// progress bar. The second downloads, verifies and replaces each stale file.
        /// </summary>
        void SyncFiles(Dictionary<string, object> manifest) {
            ArrayList files = manifest.ContainsKey("files")
                ? new ArrayList((ICollection)manifest["files"]) : new ArrayList();
            long total = 0, received = 0;
            var needed = new List<Dictionary<string, object>>();
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in files) {
                Dictionary<string, object> f = Obj(o);
                string path = Inside(Program.GameDir, Str(f, "path", ""));
                // Every listed path goes into keep, including files already up to date, so that
                // they survive the mods cleanup.
                keep.Add(path);
                if (!File.Exists(path) || Sha256File(path) != Str(f, "sha256", "")) {
                    needed.Add(f);
                    // The size only drives the progress fraction; a missing size adds 0.
                    total += Convert.ToInt64(f.ContainsKey("size") ? f["size"] : 0);
                }
            }
            foreach (Dictionary<string, object> f in needed) {
                string relative = Str(f, "path", "");
                string path = Inside(Program.GameDir, relative);
                Status("Téléchargement de " + Path.GetFileName(path) + "…");
                // EscapeUriString keeps the slashes of the relative path, so it maps onto the
                // server's files/ folder.
                byte[] data = Download(Program.BaseUrl + "files/" + Uri.EscapeUriString(relative));
                // The bytes are checked before anything touches the disk.
                if (Sha256(data) != Str(f, "sha256", ""))
                    throw new Exception("Fichier reçu abîmé : " + relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The file is written to .part first and then moved over the target, so an
                // interrupted write never leaves a truncated file under the real name.
                string part = path + ".part";
                File.WriteAllBytes(part, data);
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
                received += data.Length;
                // Example: with total 3000 and 1000 bytes received, progress is 0.333. With total
                // 0, because sizes are missing, progress is 1.
                Progress(total > 0 ? (double)received / total : 1);
                Program.Log("Reçu " + relative + " (" + data.Length + " octets)");
            }

            // Les mods absents du manifeste (anciennes versions, etc.) sont retirés.
            string modsDir = Path.Combine(Program.GameDir, "mods");
            if (Directory.Exists(modsDir)) {
                // Only *.jar files directly inside mods are considered; subfolders and other
                // extensions are left alone.
                foreach (string jar in Directory.GetFiles(modsDir, "*.jar")) {
                    // Full paths are compared case-insensitively, matching the paths Inside
                    // produced.
                    if (keep.Contains(Path.GetFullPath(jar))) continue;
                    File.Delete(jar);
                    Program.Log("Retiré " + Path.GetFileName(jar));
                }
            }
        }

        void InstallFabric(Dictionary<string, object> manifest) {
            // Checked even offline, because the profile is written into this folder later.
            if (!Directory.Exists(Program.McDir))
                throw new Exception("Le launcher officiel de Minecraft n'a pas été trouvé.\n" +
                    "Installe-le et lance-le une fois, puis relance Khôra.");
            string id = Str(manifest, "fabricVersionId", "");
            // Without a fabricVersionId nothing is copied, and WriteProfile still sets
            // lastVersionId to an empty string.
            if (id.Length == 0) return;
            string vdir = Path.Combine(Path.Combine(Program.McDir, "versions"), id);
            string dest = Path.Combine(vdir, id + ".json");
            string local = Path.Combine(Program.GameDir, "fabric-profile.json");
            if (!Offline) {
                Status("Installation de Fabric…");
                // Online, the local copy is replaced on every run, so the manifest's current
                // profile wins.
                File.WriteAllBytes(local, Download(Program.BaseUrl + Str(manifest, "fabricProfile", "fabric-profile.json")));
            }
            if (!File.Exists(local)) return;
            Directory.CreateDirectory(vdir);
            // Installs the profile as versions/<id>/<id>.json, overwriting any earlier copy.
            File.Copy(local, dest, true);
        }

        // Le launcher officiel réécrit launcher_profiles.json à sa fermeture :
        // toute modification est perdue si le launcher est encore ouvert.
        // On attend donc qu'il soit fermé.
        static bool LauncherRunning() {
            // HasExited can throw for processes this user may not inspect; such processes are
            // skipped instead of counted.
            foreach (string name in new string[] { "Minecraft", "MinecraftLauncher" })
                foreach (Process p in Process.GetProcessesByName(name)) {
                    try { if (!p.HasExited) return true; } catch (Exception) {}
                }
            return false;
        }

        void WriteProfile(Dictionary<string, object> manifest) {
            string file = Path.Combine(Program.McDir, "launcher_profiles.json");
            bool waited = false;
            // Polls once a second with no time limit. The status message is sent only on the first
            // pass.
            while (WaitForLauncherClosed && LauncherRunning()) {
                if (!waited) Status("Ferme le launcher Minecraft pour continuer (il sera rouvert ensuite)…");
                waited = true;
                System.Threading.Thread.Sleep(1000);
            }
            Dictionary<string, object> root = null;
            if (File.Exists(file)) {
                // Copie unique de l'original, mais pas à chaque lancement : elle
                // pourrait venir du lanceur précédent et n'être que sa réécriture.
                string backup = file + ".avant-galbemex";
                // The backup is taken only once, so it keeps the first version of the file this
                // code ever saw.
                if (!File.Exists(backup)) File.Copy(file, backup);
                root = Obj(Json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)));
            }
            // A missing file, or one whose top level is not an object, starts from an empty root.
            if (root == null) root = new Dictionary<string, object>();
            Dictionary<string, object> profiles = Obj(root.ContainsKey("profiles") ? root["profiles"] : null);
            if (profiles == null) { profiles = new Dictionary<string, object>(); root["profiles"] = profiles; }
            // An existing profile is reused, so created and javaArgs are set only when it is first
            // made, and later changes to javaArgs are kept.
            Dictionary<string, object> p = Obj(profiles.ContainsKey("galbemex") ? profiles["galbemex"] : null);
            // ISO 8601 UTC timestamp with milliseconds, used for both created and lastUsed.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            if (p == null) {
                p = new Dictionary<string, object>();
                // Mémoire accordée au jeu : un tiers de la mémoire de la machine,
                // entre 3 et 8 Go.
                p["created"] = now;
                long memoryGb = 8;
                // Integer division by 1 GiB rounds down. If ComputerInfo fails, the value stays at
                // 8.
                try { memoryGb = (long)(new ComputerInfo().TotalPhysicalMemory / (1024ul * 1024 * 1024)); } catch (Exception) {}
                // Examples: 16 GB gives 16/3 = 5, so 5G. 6 GB gives 2, raised to 3G. 32 GB gives
                // 10, capped at 8G.
                long gb = Math.Max(3, Math.Min(8, memoryGb / 3));
                p["javaArgs"] = "-Xmx" + gb + "G -Xms1G";
                profiles["galbemex"] = p;
            }
            // These fields are overwritten on every run, so they always follow the current install
            // and manifest.
            p["name"] = "Khôra";
            p["type"] = "custom";
            p["gameDir"] = Program.GameDir;
            p["lastVersionId"] = Str(manifest, "fabricVersionId", "");
            p["lastUsed"] = now;
            string icon = Resources.IconDataUri();
            if (icon != null) p["icon"] = icon;
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(file, Json.Serialize(root), new UTF8Encoding(false));
            Program.Log("Installation « Khôra » inscrite dans " + file);
        }

        // servers.dat : les anciens noms et l'ancienne adresse du serveur sont
        // remplacés ; sans fichier, la liste est créée avec ce seul serveur.
        void WriteServerList(Dictionary<string, object> server) {
            string file = Path.Combine(Program.GameDir, "servers.dat");
            string address = Str(server, "address", "");
            // An existing list is only patched in place. If none of the old names or the old
            // address appear in it, the server is not added.
            if (File.Exists(file)) {
                RenameServer(file, "GalbeMex", Str(server, "name", "Khôra"), "name");
                RenameServer(file, "Bellonis", Str(server, "name", "Khôra"), "name");
                if (address.Length > 0)
                    RenameServer(file, "203.0.113.10", address, "ip");
                return;
            }
            // With no address in the manifest, no list is created.
            if (address.Length == 0) return;
            using (MemoryStream ms = new MemoryStream()) {
                // Compound racine → liste des serveurs
                ms.WriteByte(10); NbtString(ms, "");
                ms.WriteByte(9);  NbtString(ms, "servers");
                ms.WriteByte(10); NbtInt(ms, 1);
                // Each entry is a TAG_String (8): its name, then its value.
                ms.WriteByte(8); NbtString(ms, "name"); NbtString(ms, Str(server, "name", "Khôra"));
                ms.WriteByte(8); NbtString(ms, "ip");   NbtString(ms, address);
                // The first TAG_End (0) closes the server compound; the second closes the root.
                ms.WriteByte(0); ms.WriteByte(0);
                File.WriteAllBytes(file, ms.ToArray());
            }
            Program.Log("Serveur " + address + " ajouté à la liste du jeu");
        }

        // servers.dat est du NBT non compressé : la chaîne est mise à jour en place.
        // On cherche la TAG_String du champ voulu, pas le mot nu.
        static void RenameServer(string file, string from, string to, string tag = "name") {
            try {
                if (from == to) return;
                byte[] data = File.ReadAllBytes(file);
                // The pattern includes the tag byte, the field name and the length prefix. It
                // therefore matches only a whole value equal to from: "GalbeMex" does not match
                // inside "GalbeMex 2".
                byte[] match = NbtName(from, tag), fresh = NbtName(to, tag);
                using (MemoryStream ms = new MemoryStream()) {
                    int i = 0, changed = 0;
                    // Copies bytes forward and swaps every non-overlapping match. Values may
                    // change length because NBT strings are length-prefixed and the file has no
                    // offsets to fix.
                    while (i < data.Length) {
                        bool found = i + match.Length <= data.Length;
                        for (int k = 0; found && k < match.Length; k++)
                            if (data[i + k] != match[k]) found = false;
                        if (found) { ms.Write(fresh, 0, fresh.Length); i += match.Length; changed++; }
                        else ms.WriteByte(data[i++]);
                    }
                    // With no match, the file is left untouched and nothing is logged.
                    if (changed == 0) return;
                    File.WriteAllBytes(file, ms.ToArray());
                    Program.Log((tag == "ip" ? "Adresse du serveur : " : "Serveur renommé ") + "« " + to + " » dans la liste du jeu");
                }
            } catch (Exception e) {
                // Errors are only logged, so a damaged list never stops Run.
                Program.Log("Liste des serveurs laissée telle quelle : " + e.Message);
            }
        }

        static byte[] NbtName(string name, string tag = "name") {
            using (MemoryStream ms = new MemoryStream()) {
                ms.WriteByte(8); NbtString(ms, tag); NbtString(ms, name);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes a 2-byte big-endian length of the UTF-8 bytes, then the bytes. For example, "ip"
        /// becomes 0x00 0x02 followed by two bytes. Only lengths up to 65535 fit.
        /// </summary>
        static void NbtString(Stream s, string text) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            s.WriteByte((byte)(bytes.Length >> 8)); s.WriteByte((byte)bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Big-endian 4 bytes; 1 becomes 00 00 00 01.
        /// </summary>
        static void NbtInt(Stream s, int v) {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        // ---------------------------------------------------------------
        // Repli : launcher classique de Mojang.
        // ---------------------------------------------------------------
        static string ClassicDir {
            // The downloaded classic launcher lives under the game folder, together with its
            // utiliser.txt marker.
            get { return Path.Combine(Program.GameDir, "launcher-classique"); }
        }

        // Vérifie la signature Authenticode du fichier et son éditeur.
        static bool SignedByMojang(string path) {
            // Two checks must both pass: WinVerifyTrust must return 0 for the file's signature,
            // then the signing certificate's subject must name an accepted organization. Any
            // exception counts as unsigned.
            try {
                var info = new WinTrustFileInfo {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                    pcwszFilePath = path
                };
                // WinTrustData can only point to the file info, so the struct is copied into
                // unmanaged memory. The finally block frees it even on the early return.
                IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                try {
                    Marshal.StructureToPtr(info, pFile, false);
                    var data = new WinTrustData {
                        cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                        dwUIChoice = 2,                 // WTD_UI_NONE
                        fdwRevocationChecks = 0,        // WTD_REVOKE_NONE
                        dwUnionChoice = 1,              // WTD_CHOICE_FILE
                        pFile = pFile
                    };
                    Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                    if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0)
                        return false;
                } finally {
                    Marshal.FreeHGlobal(pFile);
                }
                // Éditeurs acceptés : Mojang AB ou Microsoft Corporation.
                string subject = X509Certificate.CreateFromSignedFile(path).Subject;
                // A plain substring test on the subject's organization field.
                return subject.Contains("O=Mojang AB") || subject.Contains("O=Microsoft Corporation");
            } catch (Exception e) {
                Program.Log("Signature de " + path + " : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first launcher found in this order: an installed copy in either Program
        /// Files folder, an earlier download that still verifies, then a fresh download. Returns
        /// null on any failure.
        /// </summary>
        static string ClassicLauncher() {
            // Si le launcher classique de Mojang est déjà installé, il n'y a
            // rien à télécharger.
            string[] roots = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                             "Minecraft Launcher\\MinecraftLauncher.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             "Minecraft Launcher\\MinecraftLauncher.exe")
            };
            foreach (string p in roots)
                if (File.Exists(p)) return p;

            string target = Path.Combine(ClassicDir, "Minecraft.exe");
            // An existing download is verified again on every call before it is used.
            if (File.Exists(target) && SignedByMojang(target)) return target;
            try {
                Directory.CreateDirectory(ClassicDir);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                byte[] data = Download("https://launcher.mojang.com/download/Minecraft.exe");
                // Un fichier de moins d'un Mo n'est pas le launcher (page d'erreur).
                if (data.Length < 1000000) throw new Exception("fichier trop petit (" + data.Length + " octets)");
                // The download is written to .recu and verified there. Only a verified file is
                // moved to Minecraft.exe, so an unsigned one is never left under the launcher's
                // name.
                string part = target + ".recu";
                File.WriteAllBytes(part, data);
                if (!SignedByMojang(part)) { File.Delete(part); throw new Exception("le fichier reçu n'est pas signé par Mojang"); }
                if (File.Exists(target)) File.Delete(target);
                File.Move(part, target);
                Program.Log("Launcher Minecraft classique téléchargé chez Mojang : " + target);
                return target;
            } catch (Exception e) {
                Program.Log("Launcher Minecraft classique : " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks every 500 ms, seconds × 2 times. For example, 8 seconds means 16 checks, the
        /// first one after half a second.
        /// </summary>
        static bool WaitForLauncher(int seconds) {
            for (int i = 0; i < seconds * 2; i++) {
                System.Threading.Thread.Sleep(500);
                if (LauncherRunning()) return true;
            }
            return false;
        }

        // Ouvre le launcher officiel ; repli sur le launcher classique de Mojang.
        public static bool OpenOfficialLauncher() {
            Note = null;
            // A launcher already running counts as success, and nothing new is started.
            if (LauncherRunning()) return true;

            // Mise à l'essai du launcher du Microsoft Store, jusqu'à ce que
            // Khôra sache qu'il refuse toujours de s'ouvrir sur cette machine :
            // 0x800705b4 vient d'un service de jeux de Windows au démarrage trop
            // long. Cela demande d'attendre bien plus que la fenêtre standard.
            string knownUnstable = @"C:\XboxGames\Minecraft Launcher\Content\Minecraft.exe";
            // This only lengthens the wait for the Store launcher and decides whether Note is
            // filled.
            bool unstable = File.Exists(knownUnstable);
            // While this marker exists, the Store launcher is not tried at all.
            string marker = Path.Combine(ClassicDir, "utiliser.txt");
            bool noteRequired = false;
            if (!File.Exists(marker)) {
                try {
                    // Comme un clic sur l'icône du menu Démarrer.
                    Process.Start("explorer.exe", "shell:AppsFolder\\Microsoft.4297127D64EC6_8wekyb3d8bbwe!Minecraft");
                    // Waits 25 seconds when the known Store path exists, otherwise 8.
                    if (WaitForLauncher(unstable ? 25 : 8)) return true;
                    Program.Log("Launcher du Microsoft Store demandé, pas apparu"
                        + (unstable ? " en 25 s (service de jeux de Windows bloqué ?)." : "."));
                } catch (Exception e) {
                    Program.Log("Microsoft Store : " + e.Message);
                }
                // Set whether the Store launcher timed out or failed to start.
                noteRequired = true;
            }

            string classic = ClassicLauncher();
            if (classic == null) return false;
            try {
                Process.Start(new ProcessStartInfo(classic) { WorkingDirectory = Path.GetDirectoryName(classic) });
                // A classic launcher that started but showed no process within 40 seconds counts
                // as a failure.
                if (!WaitForLauncher(40)) {
                    Program.Log("Launcher classique démarré (" + classic + "), pas apparu en 40 s.");
                    return false;
                }
                // The marker is written only after the classic launcher has actually appeared, so
                // a failed fallback leaves the Store attempt in place for the next call.
                if (noteRequired) {
                    try {
                        Directory.CreateDirectory(ClassicDir);
                        File.WriteAllText(marker,
                            "Le launcher Minecraft du Microsoft Store n'a pas démarré le " +
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " : Khôra ouvre le launcher classique de Mojang.\r\n" +
                            "Supprimer ce fichier pour revenir au launcher du Microsoft Store.\r\n");
                    } catch (Exception e) { Program.Log(marker + " : " + e.Message); }
                    if (unstable) {
                        // Filled only on the unstable path; the caller reads it from the static
                        // Note after a true result.
                        Note = "Le launcher Minecraft du Microsoft Store ne démarre pas sur ce PC en ce moment "
                             + "(erreur Windows 0x800705b4).\n\n"
                             + "Khôra ouvre donc le launcher Minecraft classique de Mojang, maintenant et les prochaines fois.\n\n"
                             + "La première fois : connecte-toi avec ton compte Microsoft, puis choisis « Khôra » et Jouer.";
                    }
                }
                Program.Log("Launcher classique ouvert : " + classic);
                return true;
            } catch (Exception e) {
                Program.Log(classic + " : " + e.Message);
                return false;
            }
        }
    }
}
