using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace UIBase.View
{
    public class ComboBoxWithBorder : ComboBox
    {
        private Color _borderColor = Color.Black;
        private ButtonBorderStyle _borderStyle = ButtonBorderStyle.Solid;
        private static int WM_PAINT = 0x000F;
        public ComboBoxWithBorder()
        {
            this.FlatStyle = FlatStyle.Flat; // Use FlatStyle to allow custom border drawing
            // Marking the wheel event handled stops scrolling over the box from changing the
            // selection.
            this.MouseWheel += (s, e) =>
            {
                ((HandledMouseEventArgs)e).Handled = true;
            };
        }

        protected override void WndProc(ref Message m)
        {
            // Base painting runs first so the border is drawn over it. In the other order the
            // control would paint over the border.
            base.WndProc(ref m);

            if (m.Msg == WM_PAINT)
            {
                using (Graphics g = Graphics.FromHwnd(Handle))
                {
                    Rectangle borderRectangle = new Rectangle(0, 0, this.Width, Height);
                    System.Windows.Forms.ControlPaint.DrawBorder(g, borderRectangle, _borderColor, _borderStyle);
                }
            }
        }

        [Category("Appearance")]
        [DefaultValue(typeof(System.Drawing.Color), "0, 0, 0")]
        public System.Drawing.Color BorderColor
        {
            get { return _borderColor; }
            // Invalidate forces a repaint, so the new color shows at once.
            set { _borderColor = value; Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(ButtonBorderStyle.Solid)]
        public ButtonBorderStyle BorderStyle
        {
            get { return _borderStyle; }
            set { _borderStyle = value; Invalidate(); }
        }
    } 
}
