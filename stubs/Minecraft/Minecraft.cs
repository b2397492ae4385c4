// Remplaçant du launcher officiel de Minecraft, que cette machine ne peut pas avoir :
// une fenêtre vide au titre du launcher, ouverte jusqu'à ce qu'on la ferme. Lancé par
// Mono sous le nom Minecraft.exe, son processus s'appelle « Minecraft », comme celui
// que cherche Updater.LauncherRunning.
using System;
using System.Windows.Forms;

static class Minecraft {
    [STAThread]
    static void Main() {
        Application.Run(new Form { Text = "Minecraft Launcher" });
    }
}
