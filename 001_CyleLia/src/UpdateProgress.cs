/*
 * Draws the update progress as a percentage label and a bar that scale with screen DPI. A null
 * value shows "Preparing…" with an empty bar. Set clamps the value and repaints, and each paint
 * copies the shown text into the accessible description.
 */
using System.Windows.Forms;
using System.Drawing;
using System;

namespace CyleLia
{
    internal sealed class UpdateProgress : Control
    {
        private int? value;
        /// <summary>
        /// Values are clamped to 0–100, so 130 shows 100 and -5 shows 0.
        /// </summary>
        internal void Set(int? progress) { value = progress == null ? (int?)null : Math.Max(0, Math.Min(100, progress.Value)); Invalidate(); }
        public UpdateProgress()
        {
            DoubleBuffered = true;
            AccessibleName = "Update progress";
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // At 144 DPI the scale is 1.5, so the label row is 39 pixels high and the bar starts
            // at 48.
            float scale = e.Graphics.DpiX / 96F;
            Color gold = Color.FromArgb(214, 183, 119);
            string text = value == null ? "Preparing…" : value.Value + "%";
            TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(0, 0, Width, (int)(26 * scale)), gold, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(e.Graphics, "UPDATE PROGRESS", Font, new Rectangle(0, 0, Width / 2, (int)(26 * scale)), ForeColor, TextFormatFlags.VerticalCenter);
            Rectangle rail = new Rectangle(0, (int)(32 * scale), Width - 1, (int)(12 * scale));
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(26, 39, 45))) e.Graphics.FillRectangle(brush, rail);
            if (value != null)
                using (SolidBrush brush = new SolidBrush(gold)) e.Graphics.FillRectangle(brush, rail.X + 1, rail.Y + 1, (rail.Width - 1) * value.Value / 100, rail.Height - 1);
            using (Pen outline = new Pen(Color.FromArgb(64, 81, 88))) e.Graphics.DrawRectangle(outline, rail);
            AccessibleDescription = text;
        }
    }
}
