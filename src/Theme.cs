/*
 * Supplies the colours, fonts and control factories for a dark Windows Forms interface, plus Card,
 * a panel with a one-pixel border. Severity colours go through Of, which maps the same four
 * severities the report uses. UI and Mono fall back to the generic sans-serif or monospace family
 * if constructing the named font throws ArgumentException. Each factory call creates new Font and
 * control objects, and the caller owns them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElneRen.ConfigAudit
{
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(10, 15, 24);
        public static readonly Color Panel = Color.FromArgb(18, 26, 40);
        public static readonly Color Panel2 = Color.FromArgb(24, 34, 52);
        public static readonly Color Line = Color.FromArgb(34, 47, 68);
        public static readonly Color Fg = Color.FromArgb(232, 238, 248);
        public static readonly Color Fg2 = Color.FromArgb(167, 180, 204);
        public static readonly Color Fg3 = Color.FromArgb(107, 122, 150);
        public static readonly Color Accent = Color.FromArgb(74, 157, 255);
        public static readonly Color Accent2 = Color.FromArgb(167, 139, 250);

        public static readonly Color High = Color.FromArgb(248, 113, 113);
        public static readonly Color Medium = Color.FromArgb(251, 191, 36);
        public static readonly Color Low = Color.FromArgb(125, 211, 252);
        public static readonly Color Info = Color.FromArgb(107, 122, 150);

        /// <summary>
        /// Info and any other value share the muted Info colour, which has the same value as Fg3.
        /// </summary>
        public static Color Of(Severity s)
        {
            switch (s)
            {
                case Severity.High: return High;
                case Severity.Medium: return Medium;
                case Severity.Low: return Low;
                default: return Info;
            }
        }

        public static Font UI(float size, FontStyle style)
        {
            try { return new Font("Segoe UI", size, style); }
            catch (ArgumentException) { return new Font(FontFamily.GenericSansSerif, size, style); }
        }

        public static Font Mono(float size)
        {
            try { return new Font("Consolas", size); }
            catch (ArgumentException) { return new Font(FontFamily.GenericMonospace, size); }
        }

        /// <summary>
        /// A transparent background and AutoSize let the label show its parent's colour and size
        /// itself to its text.
        /// </summary>
        public static Label Text(string s, float size, FontStyle style, Color colour)
        {
            return new Label
            {
                Text = s,
                Font = UI(size, style),
                ForeColor = colour,
                BackColor = Color.Transparent,
                AutoSize = true
            };
        }

        /// <summary>
        /// Primary buttons get an accent-coloured fill and dark text. Others use the secondary
        /// panel colour with a border in the line colour. UseVisualStyleBackColor is turned off so
        /// that the chosen BackColor is actually shown.
        /// </summary>
        public static Button Btn(string text, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.Font = UI(9.5f, FontStyle.Bold);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.Height = 34;
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            if (primary)
            {
                b.BackColor = Accent;
                b.ForeColor = Color.FromArgb(4, 12, 24);
                b.FlatAppearance.BorderColor = Accent;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(124, 186, 255);
            }
            else
            {
                b.BackColor = Panel2;
                b.ForeColor = Theme.Fg;
                b.FlatAppearance.BorderColor = Line;
                b.FlatAppearance.MouseOverBackColor = Line;
            }
            return b;
        }
    }

    internal class Card : Panel
    {
        public Card()
        {
            BackColor = Theme.Panel;
            Padding = new Padding(14, 12, 14, 12);
            // Painting inside WM_PAINT with double buffering keeps the border redraw from
            // flickering when the card is resized.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(Theme.Line))
            {
                // Drawing to Width - 1 and Height - 1 keeps the right and bottom edges inside the
                // control. A rectangle of the full size would put them one pixel outside, where
                // they would not show.
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
