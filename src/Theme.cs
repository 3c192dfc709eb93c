using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace DiskSpaceViewer
{
    // The dark look every window shares: its colours, sizes scaled to the screen, and the few
    // drawings more than one control makes.
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(24, 25, 32);
        public static readonly Color Panel = Color.FromArgb(32, 34, 43);
        public static readonly Color Panel2 = Color.FromArgb(43, 46, 58);
        public static readonly Color Text = Color.FromArgb(232, 234, 242);
        public static readonly Color Dim = Color.FromArgb(150, 154, 172);
        public static readonly Color Accent1 = Color.FromArgb(0, 200, 255);
        public static readonly Color Accent2 = Color.FromArgb(120, 130, 255);
        public static readonly Color Accent3 = Color.FromArgb(220, 90, 255);
        public static readonly Color Select = Color.FromArgb(52, 58, 88);
        public static readonly Color LockColor = Color.FromArgb(255, 190, 70);
        public static readonly Color CarefulColor = Color.FromArgb(255, 150, 70);
        public static readonly Color SafeColor = Color.FromArgb(70, 210, 130);

        static readonly float scale = ScreenScale();

        static float ScreenScale()
        {
            // A screen that can't be asked counts as 96 dpi.
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(1f, g.DpiX / 96f); }
            catch { return 1f; }
        }

        /// <summary>A size in 96-dpi pixels, scaled to this screen.</summary>
        public static int D(int px) { return (int)Math.Round(px * scale); }

        /// <summary>
        /// Sibling folders get hues 47 degrees apart, so neighbours never share a colour and the
        /// hues only repeat after many folders.
        /// </summary>
        public static Color FolderColor(int index) { return Hsl(index * 47 % 360, 0.62, 0.48); }

        /// <summary>Files of one extension share a hue; a file with no extension is grey.</summary>
        public static Color FileColor(string name)
        {
            int dot = name == null ? -1 : name.LastIndexOf('.');
            if (dot < 0 || dot == name.Length - 1) return Hsl(0, 0, 0.45);
            int hash = 0;
            foreach (char c in name.Substring(dot + 1).ToLowerInvariant()) hash = hash * 31 + c;
            return Hsl((hash & 0x7FFFFFFF) % 360, 0.45, 0.42);
        }

        /// <summary>Hue in degrees (any value, wrapped), saturation and lightness from 0 to 1.</summary>
        public static Color Hsl(double hue, double sat, double lum)
        {
            double h = ((hue % 360) + 360) % 360 / 360;
            double q = lum < 0.5 ? lum * (1 + sat) : lum + sat - lum * sat;
            double p = 2 * lum - q;
            Func<double, int> channel = t =>
            {
                t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
                double v = t < 1 / 6.0 ? p + (q - p) * 6 * t
                         : t < 0.5 ? q
                         : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6
                         : p;
                return (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
            };
            return Color.FromArgb(channel(h + 1 / 3.0), channel(h), channel(h - 1 / 3.0));
        }

        /// <summary>Moves each channel the given share of the way to black.</summary>
        public static Color Darken(Color c, float by)
        {
            return Color.FromArgb(c.A, (int)(c.R * (1 - by)), (int)(c.G * (1 - by)), (int)(c.B * (1 - by)));
        }

        /// <summary>Moves each channel the given share of the way to white.</summary>
        public static Color Lighten(Color c, float by)
        {
            return Color.FromArgb(c.A, (int)(c.R + (255 - c.R) * by), (int)(c.G + (255 - c.G) * by), (int)(c.B + (255 - c.B) * by));
        }

        /// <summary>Bytes in the largest unit that keeps the number at 1 or more: 512 B, 1.5 KB, 20.0 GB.</summary>
        public static string Fmt(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return (u == 0 ? bytes.ToString() : v.ToString("0.0")) + " " + units[u];
        }

        /// <summary>A padlock filling the rectangle: the shackle above, the body below.</summary>
        public static void DrawLock(Graphics g, RectangleF r, Color color)
        {
            var mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float w = r.Width, h = r.Height;
            using (var pen = new Pen(color, Math.Max(1.5f, w / 8)))
                g.DrawArc(pen, r.X + w * 0.25f, r.Y + h * 0.06f, w * 0.5f, h * 0.6f, 180, 180);
            using (var body = new SolidBrush(color))
                g.FillRectangle(body, r.X + w * 0.14f, r.Y + h * 0.42f, w * 0.72f, h * 0.52f);
            g.SmoothingMode = mode;
        }

        /// <summary>The padlock on a small dark badge, for a tile that can't be deleted.</summary>
        public static void DrawLockBadge(Graphics g, RectangleF r)
        {
            using (var back = new SolidBrush(Color.FromArgb(200, 20, 20, 26)))
                g.FillRectangle(back, r);
            float pad = r.Width * 0.18f;
            DrawLock(g, RectangleF.Inflate(r, -pad, -pad), LockColor);
        }

        [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
        static extern int SetWindowThemeNative(IntPtr hwnd, string appName, string idList);

        /// <summary>
        /// Gives a window Windows' dark scroll bars. Where uxtheme isn't there, it does nothing,
        /// since it is called from HandleCreated handlers.
        /// </summary>
        public static void SetWindowTheme(IntPtr hwnd, string appName, string idList)
        {
            try { SetWindowThemeNative(hwnd, appName, idList); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
