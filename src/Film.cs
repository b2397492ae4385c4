/*
 * Plays a video file muted and off screen through a WPF MediaPlayer, restarting it each time it
 * ends, and copies its current picture into a GDI+ bitmap on request. The constructor opens and
 * starts the video, and the player's events set Opened, Failed and Why. Frame draws the video into
 * a render target, copies the pixels into a byte array and then into one shared bitmap. State
 * samples that byte array, so it reflects the last Frame call.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalbeMex
{
    // One video, played without sound, off screen. Film gives back the picture of the video
    // at the current moment as a bitmap.
    internal class Film
    {
        private readonly MediaPlayer player = new MediaPlayer();
        private readonly RenderTargetBitmap target;
        /// <summary>
        /// Premultiplied BGRA, four bytes per pixel and width*4 bytes per row; for example, 320 x
        /// 240 gives 307200 bytes.
        /// </summary>
        private readonly byte[] pixels;
        /// <summary>
        /// Every Frame call returns this same bitmap and overwrites it, so a caller's earlier frame
        /// changes too.
        /// </summary>
        private readonly System.Drawing.Bitmap frame;
        private readonly int width;
        private readonly int height;
        public bool Opened, Failed;
        public string Why = "";

        public Film(string path, int width, int height)
        {
            this.width = width;
            this.height = height;
            target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            pixels = new byte[width * height * 4];
            frame = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            player.IsMuted = true;
            player.MediaOpened += delegate { Opened = true; };
            player.MediaFailed += delegate(object sender, ExceptionEventArgs e)
            {
                Failed = true;
                Why = e.ErrorException == null ? "" : e.ErrorException.Message;
            };
            player.MediaEnded += delegate { player.Position = TimeSpan.Zero; player.Play(); };   // play it again from the start
            player.Open(new Uri(path));
            player.Play();
        }

        // The rectangle with the picture of the video at this moment on it.
        public System.Drawing.Bitmap Frame()
        {
            // There is no picture before the media opens or after it fails.
            if (!Opened || Failed) return null;
            DrawingVisual picture = new DrawingVisual();
            using (DrawingContext draw = picture.RenderOpen())
            {
                draw.DrawVideo(player, new Rect(0, 0, width, height));
            }
            target.Render(picture);
            target.CopyPixels(pixels, width * 4, 0);
            // Both formats are premultiplied 32-bit with the same byte order and a stride of
            // width*4, so the bytes copy straight across.
            System.Drawing.Imaging.BitmapData data = frame.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            frame.UnlockBits(data);
            return frame;
        }

        // Tells whether the video actually put a picture there, and how far it has got.
        public string State()
        {
            long sum = 0;
            // Adds every 997th byte as a rough sign; a sum of zero means no visible pixels were
            // copied.
            for (int i = 0; i < pixels.Length; i += 997) sum += pixels[i];
            try
            {
                return "picture " + sum + ", " + player.Position.TotalSeconds.ToString("0.0") + " s of "
                    + (player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds.ToString("0") : "?")
                    + ", " + player.NaturalVideoWidth + " x " + player.NaturalVideoHeight;
            }
            catch (Exception ex) { return ex.Message; }
        }

        public void Close()
        {
            // Errors on closing are ignored.
            try { player.Close(); } catch (Exception) { }
        }
    }
}
