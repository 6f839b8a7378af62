namespace UIBase.ViewInterface
{
    using System;

    /// <summary>
    /// A window as its controller sees it.
    /// </summary>
    public interface IBaseView
    {
        event EventHandler Closed;

        bool Visible { get; }

        void Show();

        void Close();

        object Invoke(Delegate method);

        IAsyncResult BeginInvoke(Delegate method);
    }

    public interface IBaseDialogView : IBaseView
    {
        System.Windows.Forms.DialogResult ShowDialog();
    }

    /// <summary>
    /// A dialog asking for one text value.
    /// </summary>
    public interface IPromptView : IBaseDialogView
    {
        string Caption { get; set; }

        string Value { get; set; }

        bool ShowCancel { get; set; }
    }
}
