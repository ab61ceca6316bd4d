namespace CustomerFirmwareUpdater
{
    using System.Windows.Forms;

    public class MyButton : Button
    {
        /// <summary>
        /// False draws no focus rectangle.
        /// </summary>
        public bool ShowFocusRect { get; set; }

        /// <summary>
        /// True keeps the text in ForeColor while the button is disabled, over the disabled
        /// background image that the form sets.
        /// </summary>
        public bool EnabledSet { get; set; }

        protected override bool ShowFocusCues
        {
            get { return ShowFocusRect && base.ShowFocusCues; }
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            if (Enabled || !EnabledSet)
            {
                base.OnPaint(pevent);
                return;
            }

            OnPaintBackground(pevent);
            TextRenderer.DrawText(pevent.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
