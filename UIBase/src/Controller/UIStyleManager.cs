namespace UIBase.Controller
{
    using System.Drawing;
    using System.Windows.Forms;

    public static class UIStyleManager
    {
        /// <summary>
        /// Gives a form the dialogs' look: the system's dialog font and colours, and no control box
        /// beyond closing.
        /// </summary>
        public static void StyleAsDialog(Form form)
        {
            form.Font = SystemFonts.MessageBoxFont;
            form.BackColor = SystemColors.Control;
            form.ForeColor = SystemColors.ControlText;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
        }
    }
}
