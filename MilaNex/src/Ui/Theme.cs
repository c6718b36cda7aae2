using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MilaNex.Core;

namespace MilaNex.Ui
{
    // Palette, fonts and drawing helpers: near-black #0d0f0f canvas, warm
    // yellow #fdae45 accent, Manrope body + Space Grotesk display. Owner-drawn UI
    // and fonts shipped as private font data - nothing is pulled from the network.
    internal static class Theme
    {
        public static Color Bg;
        public static Color Surface, SurfaceRaised, SurfaceHover, Sunk;
        public static Color Border, BorderStrong;
        public static Color Text, TextMuted, TextFaint;
        public static Color Accent, AccentStrong, AccentInk, AccentWash;
        public static Color Blocking, BlockingBg, BlockingBorder;
        public static Color Review, ReviewBg, ReviewBorder;
        public static Color Ok, OkBg, OkBorder;
        public static Color InfoBg;

        public const int Radius = 4;
        public const int RadiusSm = 3;

        public static Font Font, FontBold, FontSmall, FontSmallBold, FontTitle, FontFigure;
        public static readonly Font FontMono;
        public static bool Dark { get; private set; } = true;

        // DPI: fonts are points and scale by themselves, so only explicit
        // pixel sizes are scaled - everything goes through S().
        public static float Scale { get; set; } = 1f;
        /// <summary>
        /// Every pixel size goes through here; at 144 DPI Scale is 1.5, so S(28) is 42.
        /// </summary>
        public static int S(int v) => (int)Math.Round(v * Scale);
        public static void InitScale()
        {
            // Screen DPI relative to 96, never below 1. If this fails, scaling stays at 1.
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) Scale = Math.Max(1f, g.DpiX / 96f); }
            catch { Scale = 1f; }
        }

        // Embedded fonts are registered for this process only, without installing.
        private static readonly PrivateFontCollection Fonts = new PrivateFontCollection();

        public static event Action Changed;

        static Theme()
        {
            Font = new Font("Segoe UI", 9.75f); FontBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            FontSmall = new Font("Segoe UI", 8.5f); FontSmallBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            FontTitle = new Font("Segoe UI", 11.5f, FontStyle.Bold); FontFigure = new Font("Segoe UI", 19f, FontStyle.Bold);
            // Cascadia Mono if installed, else Consolas; FontExists checks that GDI+ did not
            // substitute another face.
            FontMono = new Font(FontExists("Cascadia Mono") ? "Cascadia Mono" : "Consolas", 9f);
            // Starts dark; Set later ignores a request for the current mode, so Changed does not
            // fire needlessly.
            Apply(true);
        }

        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

        // The title bar belongs to the theme: without this it painted the Windows
        // default REGARDLESS of the app palette, against a near-black client.
        public static void TitleBar(Form f)
        {
            // No handle yet means nothing to theme; callers need to call again once the handle
            // exists.
            if (!f.IsHandleCreated) return;
            int v = Dark ? 1 : 0;
            try
            {
                // Tries attribute 20 first and, if it returns non-zero, falls back to 19. Errors
                // are swallowed because a title bar that stays unthemed is only cosmetic.
                if (DwmSetWindowAttribute(f.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, 4) != 0)
                    DwmSetWindowAttribute(f.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref v, 4);
            }
            catch { }
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        // Native scrollbars (DataGridView and friends) follow the theme:
        // dark classes on the dark palette, light ones otherwise.
        public static void Scrollbars(Control c)
        {
            if (!c.IsHandleCreated) return;
            try { SetWindowTheme(c.Handle, Dark ? "DarkMode_Explorer" : "Explorer", null); } catch { }
        }

        // Embedded "font.*" resources are fed to the GDI+ private font collection
        // and registered with GDI. One EXE is the whole promise.
        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr data, uint len, IntPtr reserved, ref uint fonts);

        public static void InitFonts()
        {
            try
            {
                Assembly self = typeof(Theme).Assembly;
                foreach (string res in self.GetManifestResourceNames())
                {
                    // Only resources named "font.*" are loaded; images and others are skipped.
                    if (!res.StartsWith("font.")) continue;
                    byte[] data;
                    using (var s = self.GetManifestResourceStream(res)) { data = new byte[s.Length]; s.Read(data, 0, data.Length); }
                    // The memory is never freed: the private collection and GDI keep using it for
                    // the life of the process.
                    IntPtr mem = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, mem, data.Length);
                    Fonts.AddMemoryFont(mem, data.Length);
                    uint n = 0;
                    // Registered with GDI too, because TextRenderer draws through GDI and does not
                    // see the GDI+ private collection.
                    AddFontMemResourceEx(mem, (uint)data.Length, IntPtr.Zero, ref n);
                }
                FontFamily fs = null, fe = null;
                foreach (FontFamily f in Fonts.Families)
                {
                    if (f.Name == "Manrope") fs = f;                        // UI sans (interface)
                    else if (f.Name == "Space Grotesk") fe = f;             // display - headings and figures
                }
                Log.D("ui", "fonts: " + string.Join(", ", Array.ConvertAll(Fonts.Families, f => f.Name))
                    + " from " + string.Join(", ", self.GetManifestResourceNames()));
                // Both families must be present; if either is missing, every font stays on Segoe
                // UI rather than mixing faces.
                if (fs == null || fe == null) return;

                Font = new Font(fs, 9.75f);
                FontBold = new Font(fs, 9.75f, FontStyle.Bold);
                FontSmall = new Font(fs, 8.5f);
                FontSmallBold = new Font(fs, 8.5f, FontStyle.Bold);
                FontTitle = new Font(fe, 11.5f, FontStyle.Bold);
                FontFigure = new Font(fe, 19f, FontStyle.Bold);
            }
            catch (Exception e) { Log.W("ui", "brand fonts: " + e.Message); }
            Log.D("ui", "UI font " + Font.Name + " / " + FontTitle.Name);
        }

        // Product logotype - embedded PNG so the mark travels inside the EXE.
        public static Image Logo(bool dark)
        {
            try
            {
                // A missing resource gives null rather than an exception, as does a stream that
                // will not decode. A bitmap read from a stream needs that stream while it lives, so
                // the one returned is a copy.
                using (Stream s = typeof(Theme).Assembly.GetManifestResourceStream(dark ? "img.logo-dark.png" : "img.logo-light.png"))
                using (Bitmap b = s == null ? null : new Bitmap(s))
                    return b == null ? null : new Bitmap(b);
            }
            catch { return null; }
        }

        public static void Set(bool dark)
        {
            if (dark == Dark) return;
            Apply(dark);
            // Changed fires only on a real switch; controls subscribe and repaint.
            Changed?.Invoke();
        }

        private static void Apply(bool dark)
        {
            Dark = dark;
            if (dark)
            {
                // Dark palette.
                Bg           = Hex("0d0f0f");   // background
                Surface      = Hex("151818");   // surface-container-low
                SurfaceRaised= Hex("1c2020");   // surface-container
                SurfaceHover = Hex("242929");   // surface-container-high
                Sunk         = Hex("101313");   // surface-container-lowest
                // Borders and washes carry alpha as a fourth byte; Over flattens washes before
                // filling.
                Border       = Hex("ffffff21"); // white at 13% - whisper of a border
                BorderStrong = Hex("ffffff3a"); // white at 23% - sm elevation
                Text         = Hex("f4f0e8");   // on-surface
                TextMuted    = Hex("a8aaa5");   // on-surface-variant
                TextFaint    = Hex("8b8e89");   // outline
                Accent       = Hex("fdae45");   // primary - the warm yellow
                AccentStrong = Hex("ffbd59");   // primary-container
                AccentInk    = Hex("191c1e");   // ink on yellow (11:1)
                AccentWash   = Hex("fdae4524"); // 14% over surface
                Blocking     = Hex("ff665f");   // error #ff665f - warmer red resembling the warning stripes
                BlockingBg   = Hex("2b1615");
                BlockingBorder = Hex("5c2523");
                // In the dark palette Review uses the same colour as Accent, so review bars look
                // like normal bars there.
                Review       = Hex("fdae45");
                ReviewBg     = Hex("2a2113");
                ReviewBorder = Hex("5e4619");
                Ok           = Hex("f4f0e8");   // "clean" is neutral - not a colour
                OkBg         = Hex("1c2020");
                OkBorder     = Hex("ffffff3a");
                InfoBg       = Hex("1c2020");
            }
            else
            {
                // Light: tonal white lift over near-white, warm neutrals - never a cool blue.
                Bg           = Hex("f3f4f6");
                Surface      = Hex("ffffff");
                SurfaceRaised= Hex("f7f8f9");
                SurfaceHover = Hex("eceef1");
                Sunk         = Hex("f3f4f6");
                Border       = Hex("e5e7eb");
                BorderStrong = Hex("c9ced4");
                Text         = Hex("191c1e");   // on-surface
                TextMuted    = Hex("444748");   // on-surface-variant
                TextFaint    = Hex("6b7280");   // outline
                Accent       = Hex("fdae45");   // the brand yellow itself - the light canvas yields, the signal does not
                AccentStrong = Hex("f39a24");   // yellow shaded darker
                AccentInk    = Hex("191c1e");   // ink on yellow (11:1)
                AccentWash   = Hex("fdae4533"); // 20%
                Blocking     = Hex("c23a35");   // error - darker for a11y against white
                BlockingBg   = Hex("fdeceb");   // error-container
                BlockingBorder = Hex("f2b8b5");
                Review       = Hex("8a5a00");   // dark goldenrod - a NON-blocking cue resolves lower than an error on the very same light palette
                ReviewBg     = Hex("fff4e0");
                ReviewBorder = Hex("fdae45");   // orange semantic border
                Ok           = Hex("191c1e");
                OkBg         = Hex("f3f4f6");
                OkBorder     = Hex("c9ced4");
                InfoBg       = Hex("f3f4f6");
            }
        }

        private static Color Hex(string h)
        {
            int r = Convert.ToInt32(h.Substring(0, 2), 16);
            int g = Convert.ToInt32(h.Substring(2, 2), 16);
            int b = Convert.ToInt32(h.Substring(4, 2), 16);
            // Six hex digits are opaque; eight add alpha as the last byte, so "ffffff21" is white
            // at alpha 33 (about 13%).
            int a = h.Length >= 8 ? Convert.ToInt32(h.Substring(6, 2), 16) : 255;
            return Color.FromArgb(a, r, g, b);
        }

        // Washes are tokens over the canvas: composite so consumers can draw on SurfaceRaised/Sunk/anywhere.
        public static Color Over(Color top, Color under)
        {
            // Source-over blend that always returns an opaque colour; the alpha of under is
            // ignored. AccentWash over white at alpha 0x33 (0.2) gives red 253*0.2+255*0.8 = 254
            // after truncation.
            float a = top.A / 255f;
            return Color.FromArgb(255, (int)(top.R * a + under.R * (1 - a)), (int)(top.G * a + under.G * (1 - a)), (int)(top.B * a + under.B * (1 - a)));
        }

        // Same colour at a fraction of its alpha.
        public static Color Faded(Color c, float alpha) { return Color.FromArgb((int)(c.A * alpha), c); }

        private static bool FontExists(string name)
        {
            // GDI+ substitutes a fallback face for an unknown name, so a name mismatch means the
            // font is not installed.
            using (var f = new Font(name, 9f)) return f.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
