/*
 * Starts the WinForms app after loading Cairo font files from a "fonts" folder beside the
 * executable into a private font collection. Main loads the fonts before the first form is built.
 * The static CairoFamily and AppFont fields set during loading are then read by the Cairo*
 * helpers, which fall back to Segoe UI when no Cairo family was registered.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO;

namespace BACKUP
{
    static class Program
    {
        public static PrivateFontCollection pfc = new PrivateFontCollection();
        /// <summary>
        /// Stays null if loading throws before it is assigned, because the empty catch swallows the
        /// error.
        /// </summary>
        public static Font AppFont;
        public static FontFamily CairoFamily;

        // Helper to create Cairo fonts with fallback
        public static Font CairoRegular(float size) =>
            CairoFamily != null
                ? new Font(CairoFamily, size, FontStyle.Regular)
                : new Font("Segoe UI", size, FontStyle.Regular);

        public static Font CairoBold(float size) =>
            CairoFamily != null
                ? new Font(CairoFamily, size, FontStyle.Bold)
                : new Font("Segoe UI", size, FontStyle.Bold);

        /// <summary>
        /// FontStyle has no semibold value, so this returns the same style as CairoBold.
        /// </summary>
        public static Font CairoSemiBold(float size) =>
            CairoFamily != null
                ? new Font(CairoFamily, size, FontStyle.Bold)
                : new Font("Segoe UI", size, FontStyle.Bold);

        /// <summary>
        /// FontStyle has no light value, so this matches CairoRegular.
        /// </summary>
        public static Font CairoLight(float size) =>
            CairoFamily != null
                ? new Font(CairoFamily, size, FontStyle.Regular)
                : new Font("Segoe UI", size, FontStyle.Regular);

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Must run before Application.Run, so the windows are built with AppFont.
            LoadAppFont();
            Application.Run(new Form1());
        }

        private static void LoadAppFont()
        {
            // Any failure here leaves CairoFamily null, so the helpers keep using Segoe UI.
            try
            {
                string fontsDir = Path.Combine(Application.StartupPath, "fonts");
                var fontFiles = new[]
                {
                    "Cairo.ttf",           // Variable font
                    "Cairo-Regular.ttf",
                    "Cairo-Bold.ttf",
                    "Cairo-SemiBold.ttf",
                    "Cairo-Medium.ttf",
                    "Cairo-Light.ttf",
                    "Cairo-ExtraLight.ttf",
                    "Cairo-ExtraBold.ttf",
                    "Cairo-Black.ttf",
                };
                foreach (var f in fontFiles)
                {
                    string path = Path.Combine(fontsDir, f);
                    // Missing files are skipped, so any subset of the list works. With none
                    // present, Families stays empty and the else branch runs.
                    if (File.Exists(path))
                        pfc.AddFontFile(path);
                }

                // Use first registered family (prefer variable "Cairo")
                if (pfc.Families.Length > 0)
                {
                    CairoFamily = pfc.Families[0];
                    AppFont = new Font(CairoFamily, 10f, FontStyle.Regular);
                }
                else
                {
                    // The fallback is 9.5pt rather than Cairo's 10pt, so text sizes differ
                    // slightly between the two paths.
                    AppFont = new Font("Segoe UI", 9.5f);
                }
            }
            catch
            {
            }
        }
    }
}
