// Remplaçant de Microsoft.VisualBasic.Devices.ComputerInfo pour Mono, qui n'a pas
// Microsoft.VisualBasic à l'exécution. Compilé dans KhoraLauncher.exe hors de Windows
// seulement ; ne porte que ce qu'Updater.WriteProfile lit : TotalPhysicalMemory,
// la mémoire de la machine lue dans /proc/meminfo.
using System;
using System.IO;

namespace Microsoft.VisualBasic.Devices {
    internal class ComputerInfo {
        public ulong TotalPhysicalMemory {
            get {
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    if (line.StartsWith("MemTotal:"))
                        return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                throw new InvalidOperationException("MemTotal absent de /proc/meminfo");
            }
        }
    }
}
