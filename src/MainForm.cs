using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GalbeMex {
    // La fenêtre de Khôra : logo, fond, ligne d'état et barre de progression.
    // Stades : 1 mise à jour en cours, 2 ouverture du launcher officiel, 3 échec.
    internal class MainForm : Form {
        const string Opening = "Ouverture du launcher Minecraft…";
        const string NotOpened = "Le launcher Minecraft n'a pas pu être ouvert.";

        readonly Image logo = Resources.Icon();
        string status;
        double progress;
        int stage;
        Film film;              // scène d'animation, seulement après StartFilm
        Rectangle filmPlace;

        public MainForm() : this(1) { }

        public MainForm(int stage) {
            Text = "Khôra";
            ClientSize = new Size(480, 270);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(32, 32, 40);
            ForeColor = Color.White;
            BackgroundImage = Resources.Picture("fond.png");
            BackgroundImageLayout = ImageLayout.Stretch;
            DoubleBuffered = true;
            // Any stage other than 1 or 2 gets the failure text, but only stage 3 draws it in red.
            Stage(stage, stage == 1 ? "Recherche des mises à jour…" : stage == 2 ? Opening : NotOpened);
        }

        void Stage(int stage, string text) {
            this.stage = stage;
            // The update is over at stage 2, so the bar is shown full.
            if (stage == 2) progress = 1;
            ShowStatus(text);
        }

        void ShowStatus(string text) {
            status = text;
            Invalidate();
        }

        // Tout est dessiné ici, sans contrôles enfants : --shot (DrawToBitmap)
        // montre ainsi la fenêtre entière.
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            if (logo != null) g.DrawImage(logo, new Rectangle(208, 30, 64, 64));
            TextRenderer.DrawText(g, status, Font, new Rectangle(20, 140, 440, 80),
                stage == 3 ? Color.OrangeRed : ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            if (stage != 3) {
                g.DrawRectangle(Pens.Gray, 20, 232, 439, 15);
                // Progress above 1 is capped so the fill stays inside the 436-pixel track. For
                // example, 0.5 gives 218 pixels.
                g.FillRectangle(Brushes.LimeGreen, 22, 234, (int)(436 * Math.Min(1, progress)), 12);
            }
            // Drawn last, the video frame lies over the logo, the text and the bar.
            if (film != null) DrawFilm(g);
        }

        // Une fois la fenêtre affichée, la chaîne de mise à jour tourne hors du
        // fil de l'interface, puis le launcher officiel est ouvert.
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // A background thread does not keep the process alive once the window is closed.
            new Thread(Work) { IsBackground = true }.Start();
        }

        void Work() {
            try {
                new Updater {
                    // The log is written from the worker thread, and only the display goes through
                    // Invoke.
                    Status = s => { Program.Log(s); Ui(() => ShowStatus(s)); },
                    Progress = p => Ui(() => { progress = p; Invalidate(); })
                }.Run();
                Ui(() => Stage(2, Opening));
                if (!Updater.OpenOfficialLauncher()) {
                    Program.Log(NotOpened);
                    Ui(() => Stage(3, NotOpened));
                    return;
                }
                // Invoke waits for the message box, so the window closes only after it is
                // dismissed.
                if (Updater.Note != null) Ui(() => MessageBox.Show(this, Updater.Note, "Khôra"));
                Ui(Close);
            } catch (RestartException) {
                Ui(Close);      // le nouveau programme a démarré
            } catch (Exception e) {
                Program.Log("ECHEC : " + e);
                // The window stays open with the message in red, and only the user closes it.
                Ui(() => Stage(3, e.Message));
            }
        }

        // La fenêtre a pu être fermée entre-temps par l'utilisateur.
        void Ui(Action action) {
            // Once the handle is gone, Invoke throws InvalidOperationException, or
            // ObjectDisposedException, which derives from it. The action is then dropped.
            try { Invoke(action); } catch (InvalidOperationException) {}
        }

        // Scène d'animation : {"video": "...", "x": 0, "y": 0, "width": 320, "height": 180},
        // la vidéo étant relative au json. Film est du WPF : ses appels restent dans
        // des méthodes qui ne servent qu'une fois la scène lancée.
        public void StartFilm(string file) {
            // A missing key throws KeyNotFoundException, and a root that is not a JSON object
            // fails the cast.
            var scene = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
            filmPlace = new Rectangle(Convert.ToInt32(scene["x"]), Convert.ToInt32(scene["y"]),
                                      Convert.ToInt32(scene["width"]), Convert.ToInt32(scene["height"]));
            // An absolute "video" path replaces the json folder, as Path.Combine does.
            string video = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), Convert.ToString(scene["video"]));
            film = new Film(video, filmPlace.Width, filmPlace.Height);
        }

        public string FilmState() {
            return film == null ? "" : DescribeFilm();
        }

        string DescribeFilm() {
            return film.Failed ? "échec : " + film.Why : film.State();
        }

        void DrawFilm(Graphics g) {
            Bitmap frame = film.Frame();
            if (frame != null) g.DrawImage(frame, filmPlace);
        }

        protected override void Dispose(bool disposing) {
            // The film is closed only on an explicit Dispose, not from the finalizer.
            if (disposing && film != null) CloseFilm();
            base.Dispose(disposing);
        }

        void CloseFilm() {
            film.Close();
        }
    }
}
