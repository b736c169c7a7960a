/*
 * Renders the program icon in code: Tile paints a rounded square with a blue-to-violet diagonal
 * gradient and three horizontal bars on it, and Load turns a 32-pixel tile into an Icon. Rounded
 * builds the pill-shaped path that each bar is filled with.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ElneRen.ConfigAudit {
    // Draws the program's icon at runtime: a rounded gradient tile with
    // three lines of configuration on it.
    internal static class Icons {
        public static Bitmap Tile(int s) {
            Bitmap bmp = new Bitmap(s, s, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // Each corner arc uses rad as its diameter, not its radius. At s = 32 that is
                // (int)7.04 = 7, and the floor of 2 keeps very small tiles from getting a
                // zero-size arc.
                int rad = Math.Max(2, (int)(s * 0.22));
                using (GraphicsPath gp = new GraphicsPath()) {
                    gp.AddArc(0, 0, rad, rad, 180, 90);
                    gp.AddArc(s - rad - 1, 0, rad, rad, 270, 90);
                    gp.AddArc(s - rad - 1, s - rad - 1, rad, rad, 0, 90);
                    gp.AddArc(0, s - rad - 1, rad, rad, 90, 90);
                    gp.CloseFigure();
                    using (LinearGradientBrush lg = new LinearGradientBrush(
                            new Rectangle(0, 0, s, s), Color.FromArgb(255, 31, 86, 160),
                            Color.FromArgb(255, 88, 60, 168), LinearGradientMode.ForwardDiagonal)) {
                        g.FillPath(lg, gp);
                    }
                }
                // three lines of "configuration", one of them amber, reading downward
                float ink = Math.Max(1.6f, s * 0.085f);
                float left = s * 0.24f;
                float[] ys = { s * 0.30f, s * 0.46f, s * 0.62f };
                float[] widths = { s * 0.52f, s * 0.38f, s * 0.44f };
                for (int i = 0; i < 3; i++) {
                    Color c = (i == 1) ? Color.FromArgb(255, 251, 191, 36) : Color.White;
                    using (SolidBrush b = new SolidBrush(c))
                    using (GraphicsPath rp = Rounded(left, ys[i], widths[i], ink, ink / 2f)) {
                        g.FillPath(b, rp);
                    }
                }
            }
            return bmp;
        }

        static GraphicsPath Rounded(float x, float y, float w, float h, float r) {
            GraphicsPath gp = new GraphicsPath();
            // The radius is clamped so both end caps fit inside the bar's height and width.
            // CloseFigure then joins the two half-circle arcs with straight top and bottom edges,
            // giving a pill shape.
            if (r * 2 > h) r = h / 2f;
            if (r * 2 > w) r = w / 2f;
            gp.AddArc(x, y, r * 2, r * 2, 90, 180);
            gp.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 180);
            gp.CloseFigure();
            return gp;
        }

        public static Icon Load() {
            using (Bitmap bmp = Tile(32)) return Icon.FromHandle(bmp.GetHicon());
        }
    }
}
