using System.Windows.Forms;
using UIBase.View;
using UIBase.ViewInterface;
using Xunit;

namespace UIBase.WinForms.Tests
{
    public class PromptViewTests
    {
        private static DialogResult Answer(IPromptView prompt, bool ok)
        {
            var form = (Form)prompt;
            // ShowDialog blocks until the form closes, so the button is clicked from Shown, once
            // the modal loop is running. Otherwise the test would hang.
            form.Shown += (s, e) => ((Button)(ok ? form.AcceptButton : form.CancelButton)).PerformClick();
            return prompt.ShowDialog();
        }

        [Fact]
        public void PromptAsksForAValueAndAnswersOkOrCancel()
        {
            using (var view = new PromptView())
            {
                IPromptView prompt = view;
                prompt.Caption = "Project name";
                prompt.Value = "city";
                Assert.Equal("Project name", view.Text);
                Assert.Equal(DialogResult.OK, Answer(prompt, ok: true));
                // Accepting keeps the preset value.
                Assert.Equal("city", prompt.Value);
                Assert.Equal("OK", ((Button)view.AcceptButton).Text);
            }

            using (var view = new PromptView())
            {
                Assert.Equal(DialogResult.Cancel, Answer(view, ok: false));
            }

            using (var view = new PromptView())
            {
                IPromptView prompt = view;
                // Visible reads false for any control whose form is hidden, so without Show the
                // assertion below would pass even if ShowCancel did nothing.
                view.Show();
                Assert.True(prompt.ShowCancel);
                prompt.ShowCancel = false;
                Assert.False(prompt.ShowCancel);
                Assert.False(((Button)view.CancelButton).Visible);
                prompt.Close();
            }
        }
    }
}
