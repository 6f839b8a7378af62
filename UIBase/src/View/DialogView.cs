namespace UIBase.View
{
    using System.Windows.Forms;

    /// <summary>
    /// The base of the dialogs: a fixed window centred on its owner, outside the task bar.
    /// </summary>
    public class DialogView : Form
    {
        public DialogView()
        {
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
        }
    }
}
