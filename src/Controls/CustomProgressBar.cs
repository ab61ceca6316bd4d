/*
 * Draws a flat bar itself. Setting Value or IsIndeterminate invalidates the control. OnPaint then
 * fills, from the left, a width proportional to Value between Minimum and Maximum, or the whole
 * width when indeterminate, and outlines the client area.
 */
namespace CustomProgressBar
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// A flat progress bar: Value's share of the width is filled in ProgressBarColor, inside a
    /// border in ProgressBarBorderColor.
    /// </summary>
    public class CustomProgressBar : Control
    {
        private int value;
        private bool isIndeterminate;

        public CustomProgressBar()
        {
            // UserPaint and AllPaintingInWmPaint leave all drawing to OnPaint,
            // OptimizedDoubleBuffer keeps repaints from flickering, and ResizeRedraw repaints on
            // resize because the fill width depends on Width.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        }

        public int Minimum { get; set; }

        public int Maximum { get; set; } = 100;

        public int Value
        {
            get { return value; }
            set { this.value = value; Invalidate(); }
        }

        /// <summary>
        /// True draws the bar full, whatever Value is.
        /// </summary>
        public bool IsIndeterminate
        {
            get { return isIndeterminate; }
            set { isIndeterminate = value; Invalidate(); }
        }

        /// <summary>
        /// The color setters do not invalidate, so a new color shows only at the next repaint.
        /// </summary>
        public Color ProgressBarColor { get; set; }

        public Color ProgressBarBorderColor { get; set; }

        public Font ProgressFont
        {
            get { return Font; }
            set { Font = value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Multiplying before dividing keeps integer precision: with Minimum 0, Maximum 100,
            // Value 40 and Width 200, the fill is 40 * 200 / 100 = 80 pixels.
            int width = isIndeterminate ? Width : (value - Minimum) * Width / (Maximum - Minimum);
            using (SolidBrush brush = new SolidBrush(ProgressBarColor))
            {
                e.Graphics.FillRectangle(brush, 0, 0, width, Height);
            }
            using (Pen pen = new Pen(ProgressBarBorderColor))
            {
                // A one-pixel pen covers width + 1 pixels, so subtracting 1 keeps the right and
                // bottom edges inside the control.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
