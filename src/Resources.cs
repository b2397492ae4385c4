/*
 * Loads pictures embedded as manifest resources in the running assembly. Each method returns null
 * instead of throwing when the resource is missing or cannot be read. IconDataUri turns the icon's
 * raw PNG bytes into a base64 data URI string that can be embedded in JSON.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace GalbeMex {
    // L'icône et les images sont compilées dans le .exe comme ressources.
    internal static class Resources {
        public static Image Icon() {
            try {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png");
                return s == null ? null : Image.FromStream(s);
            } catch (Exception) {
                return null;
            }
        }

        public static Image Picture(string name) {
            try {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                return s == null ? null : Image.FromStream(s);
            } catch (Exception) { return null; }
        }

        public static string IconDataUri() {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png")) {
                    if (s == null) return null;
                    byte[] data = new byte[s.Length];
                    int off = 0;
                    while (off < data.Length) off += s.Read(data, off, data.Length - off);
                    return "data:image/png;base64," + Convert.ToBase64String(data);
                }
            } catch (Exception) {
                return null;
            }
        }
    }
}
