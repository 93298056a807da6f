using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleLia
{
    // The card that shows the launcher's current status text.
    internal sealed class UpdateStatusCard : Control
    {
        public UpdateStatusCard()
        {
            DoubleBuffered = true;
            AccessibleName = "Update status";
        }
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Screen readers get the same text that is drawn.
            AccessibleDescription = Text;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Written for 96 DPI and scaled from there, as UpdateProgress is (Mono has no DeviceDpi).
            float scale = e.Graphics.DpiX / 96F;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(26, 39, 45))) e.Graphics.FillRectangle(brush, ClientRectangle);
            using (Pen outline = new Pen(Color.FromArgb(64, 81, 88))) e.Graphics.DrawRectangle(outline, 0, 0, Width - 1, Height - 1);
            Rectangle text = Rectangle.Inflate(ClientRectangle, -(int)(18 * scale), -(int)(12 * scale));
            TextRenderer.DrawText(e.Graphics, Text, Font, text, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter);
        }
    }
}
