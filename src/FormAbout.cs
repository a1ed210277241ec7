/*
 * Borderless window that animates its background. Load starts a 60 ms timer whose ticks only
 * invalidate the form. All drawing happens in OnPaintBackground, which moves the background color
 * one step on each repaint and then draws the icon, the shadowed text and a border over it. Any
 * click closes the window, and a left click first opens a link through Util.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BTEAdapter
{
    public partial class FormAbout : Form
    {
        Timer tmr;
        Color bg;

        /// <summary>
        /// Per-channel steps added on each repaint; a step flips sign when its channel would leave
        /// 0 to 255, so the channel bounces between the limits.
        /// </summary>
        int spr = 3;
        int spg = 3;
        int spb = 3;
        
        public FormAbout()
        {
            InitializeComponent();
            // Limits flicker from the repaint that follows every tick.
            this.DoubleBuffered = true;
        }

        private void FormAbout_Load(object sender, EventArgs e)
        {
            bg = this.BackColor;
            tmr = new Timer();
            tmr.Interval = 60;
            tmr.Tick += new EventHandler(tmr_Tick);
            tmr.Start();
        }

        void tmr_Tick(object sender, EventArgs e)
        {
            this.Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // From the designer color 0,191,255, the first frame gives 3,194,255 because blue is
            // clamped from 258; blue's step becomes -3, so the next frame has blue 252.
            int r = bg.R + spr;
            if (r > 255)
            {
                r = 255;
                spr *= -1;
            }
            else if (r < 0)
            {
                r = 0;
                spr *= -1;
            }
            int g = bg.G + spg;
            if (g > 255)
            {
                g = 255;
                spg *= -1;
            }
            else if (g < 0)
            {
                g = 0;
                spg *= -1;
            }
            int b = bg.B + spb;
            if (b > 255)
            {
                b = 255;
                spb *= -1;
            }
            else if (b < 0)
            {
                b = 0;
                spb *= -1;
            }

            // Stored back so the next repaint continues from this color.
            this.bg = Color.FromArgb(r, g, b);

            Graphics g0 = e.Graphics;
            using (System.Drawing.Brush bg
                = new SolidBrush(this.bg)
                )
            {
                g0.FillRectangle(bg,
                    this.ClientRectangle);
            }
            // A translucent white wash lightens the animated color.
            using (System.Drawing.Brush bt
                = new SolidBrush(
                    Color.FromArgb(30, Color.White)
                    )
                )
            {
                g0.FillRectangle(bt,
                    this.ClientRectangle);
            }
            g0.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Bitmap art = Properties.Resources.bte_art_icon)
            {
                g0.DrawImage(art, new Point(30,30));
            }

            // Each line is drawn twice: a translucent black copy 3 px right and down as a shadow,
            // then white text on top.
            using (Font f = new Font(this.Font.FontFamily, 20f))
            using (SolidBrush bt = new SolidBrush(Color.FromArgb(50, Color.Black)))
            {
                g0.DrawString("Example JSC", f, bt, new PointF(203, 103));
                g0.DrawString("1 Example Street, Example City", Font, bt, new PointF(213, 133));
                g0.DrawString("Website: http://www.company.example", Font, bt, new PointF(213, 147));
                g0.DrawString("Example JSC", f, Brushes.White, new PointF(200, 100));
                g0.DrawString("1 Example Street, Example City", Font, Brushes.White, new PointF(210, 130));
                g0.DrawString("Website: http://www.company.example", Font, Brushes.White, new PointF(210, 144));
            }

            // White outer and black inner one-pixel frame, as the form has no border of its own.
            g0.DrawRectangle(Pens.White, new Rectangle(0, 0, this.Width - 1, this.Height - 1));
            g0.DrawRectangle(Pens.Black, new Rectangle(1, 1, this.Width - 3, this.Height - 3));
        }

        /// <summary>
        /// Overridden without calling the base, so no Paint handlers run after the background
        /// drawing.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
        }

        private void FormAbout_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Ends the ticks so no further repaints are requested once the window is closing.
            tmr.Stop();
        }

        private void FormAbout_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                Util.OpenLink("http://www.company.example");
            base.Close();
        }
    }
}
