// Remplaçant du launcher officiel de Minecraft, que cette machine ne peut pas avoir :
// une fenêtre vide au titre du launcher, ouverte jusqu'à ce qu'on la ferme. Lancé par
// stubs/explorer.exe sous une copie de mono nommée « Minecraft », son processus porte
// le nom que cherche Updater.LauncherRunning.
using System;
using System.Windows.Forms;

static class Minecraft {
    [STAThread]
    static void Main() {
        Application.Run(new Form { Text = "Minecraft Launcher" });
    }
}
