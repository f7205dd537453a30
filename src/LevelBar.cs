/*
 * Two owner-drawn WinForms controls: LevelBar draws one decibel reading as a horizontal bar over
 * fixed shaded zones on a 0–80 scale, and SpectrumView draws an array of decibel values as a
 * filled curve. SpectrumView's vertical range follows the data slowly from one paint to the next.
 * Both are passive: callers assign the public field and then request a repaint. All drawing
 * happens in OnPaint with double buffering, so the controls also redraw on resize.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AlvaBex
{
    /// <summary>
    /// Indikator level (dB, skala 0-80). Zona merah di bawah 20 dan di atas 60, zona hijau 25-40.
    /// Menggambar nilai saat ini sebagai bar.
    /// </summary>
    public class LevelBar : Control
    {
        /// <summary>
        /// Plain field, so assigning it does not repaint; the caller must Invalidate or Refresh the
        /// control afterwards. Values outside 0–80 are clamped only when drawn.
        /// </summary>
        public double Value;
        public LevelBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // 34 px gives a 20 px bar (Height - 14) plus a 14 px strip underneath for the tick
            // labels.
            Height = 34;
        }
        /// <summary>
        /// Maps decibels to a pixel column: the value is clamped to 0–80 and scaled to 0..Width-1.
        /// With Width 401, a reading of 40 lands at x = 200 and a reading of 95 lands at 400.
        /// </summary>
        private float X(double db)
        {
            return (float)(Math.Max(0, Math.Min(80, db)) / 80.0 * (Width - 1));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int barH = Height - 14;
            g.Clear(Color.White);
            using (SolidBrush red = new SolidBrush(Color.FromArgb(255, 228, 228)), green = new SolidBrush(Color.FromArgb(225, 245, 228)))
            {
                g.FillRectangle(red, 0, 0, X(20), barH);
                g.FillRectangle(green, X(25), 0, X(40) - X(25), barH);
                // The upper red zone is filled to the right edge of the control rather than to
                // X(80).
                g.FillRectangle(red, X(60), 0, Width - X(60), barH);
            }
            // The bar colour uses its own thresholds. Below 20 and from just above 45 up to 60
            // share one colour, 20–45 inclusive is green, and above 60 gets the last colour; for
            // example 50 is drawn in the same colour as 15.
            Color bar = Value < 20 ? Color.FromArgb(230, 150, 30) : Value <= 45 ? Color.FromArgb(46, 160, 67) : Value <= 60 ? Color.FromArgb(230, 150, 30) : Color.FromArgb(215, 58, 73);
            using (SolidBrush b = new SolidBrush(bar))
                g.FillRectangle(b, 0, 4, X(Value), barH - 8);
            g.DrawRectangle(Pens.Silver, 0, 0, Width - 1, barH);
            using (Font f = new Font("Segoe UI", 7f))
            {
                for (int v = 0; v <= 80; v += 10)
                {
                    float x = X(v);
                    g.DrawLine(Pens.Gray, x, barH, x, barH + 3);
                    // Each label is shifted 6 px left to sit roughly centred on its tick, then
                    // clamped to [0, Width-14] so "0" and "80" stay inside the control.
                    g.DrawString(v.ToString(), f, Brushes.DimGray, Math.Min(Math.Max(0, x - 6), Width - 14), barH + 1);
                }
            }
        }
    }

    /// <summary>Spektrum audio: menggambar array FFT (desibel) sebagai garis.</summary>
    public class SpectrumView : Control
    {
        /// <summary>
        /// Decibel values, one per drawn point, spread evenly across the width with index 0 at the
        /// left edge. Like LevelBar.Value, a new array is only picked up on the next paint.
        /// </summary>
        public float[] Data;
        /// <summary>
        /// Running vertical range in dB that OnPaint eases toward the data; ceil starts at 0 and
        /// floor at -60.
        /// </summary>
        private float ceil, floor = -60;
        public SpectrumView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.White);
            int h = Height - 14;
            g.DrawRectangle(Pens.Silver, 0, 0, Width - 1, h);
            using (Font f = new Font("Segoe UI", 7f))
            {
                for (int hz = 500; hz <= LevelAnalyzer.MaxHz; hz += 500)
                {
                    // Gridlines are placed every 500 Hz, scaled linearly between
                    // LevelAnalyzer.MinHz and MaxHz. Each label is shifted 10 px left and kept at
                    // least 26 px from the right edge.
                    float x = (float)((hz - LevelAnalyzer.MinHz) / (LevelAnalyzer.MaxHz - LevelAnalyzer.MinHz) * Width);
                    using (Pen p = new Pen(Color.FromArgb(235, 238, 242)))
                        g.DrawLine(p, x, 1, x, h - 1);
                    g.DrawString(hz.ToString(), f, Brushes.DimGray, Math.Min(x - 10, Width - 26), h + 1);
                }
            }
            // Read once into a local so the whole paint works on one array.
            float[] db = Data;
            // Fewer than two values cannot form a line, and they would also make db.Length - 1
            // zero in the x scaling below.
            if (db == null || db.Length < 2)
            {
                g.DrawString("Spektrum audio (mulai dengar untuk melihat sinyal)", Font, Brushes.Silver, 8, 8);
                return;
            }
            float min = db.Min(), max = db.Max();
            // Each paint moves the range 20% toward its target: floor moves toward the minimum
            // plus 5 dB, and ceil toward the maximum but at least 30 dB above floor. For example,
            // floor -60 with a minimum of -80 targets -75, so floor becomes -63.
            floor += ((min + 5) - floor) * 0.2f;
            ceil += (Math.Max(max, floor + 30) - ceil) * 0.2f;
            PointF[] pts = new PointF[db.Length + 2];
            for (int x = 0; x < db.Length; x++)
            {
                float px = x / (float)(db.Length - 1) * (Width - 1);
                // The span is at least 10 dB so a flat spectrum is not stretched. The result is
                // clamped to 0..1, and a level of 1 sits 4 px below the top.
                float lvl = (db[x] - floor) / Math.Max(10, ceil - floor);
                lvl = Math.Max(0, Math.Min(1, lvl));
                pts[x + 1] = new PointF(px, h - lvl * (h - 4));
            }
            // Two extra points on the baseline at both edges close the polygon for the fill; the
            // outline drawn afterwards skips them.
            pts[0] = new PointF(0, h);
            pts[db.Length + 1] = new PointF(Width - 1, h);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(70, 40, 110, 200)))
                g.FillPolygon(bb, pts);
            using (Pen p = new Pen(Color.FromArgb(30, 80, 170), 1.3f))
                g.DrawLines(p, pts.Skip(1).Take(db.Length).ToArray());
        }
    }
}
