using UIBase.ViewInterface;

namespace UIBase.View
{
    using DevComponents.DotNetBar;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Resources;
    using System.Windows.Forms;

    public partial class PromptView : DialogView, IPromptView
    {
        private System.ComponentModel.IContainer components;
        private DevComponents.DotNetBar.ButtonX btnOk;
        private DevComponents.DotNetBar.ButtonX btnCancel;
        private DevComponents.DotNetBar.Controls.TextBoxX txtValue;

        public PromptView()
        {
            this.InitializeComponent();
            Controller.UIStyleManager.StyleAsDialog(this);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PromptView));
            this.btnCancel = new ButtonX();
            this.btnOk = new ButtonX();
            this.txtValue = new DevComponents.DotNetBar.Controls.TextBoxX();
            this.SuspendLayout();
            // btnCancel
            this.btnCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Style = DevComponents.DotNetBar.eDotNetBarStyle.StyleManagerControlled;
            // btnOk
            this.btnOk.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Name = "btnOk";
            this.btnOk.Style = DevComponents.DotNetBar.eDotNetBarStyle.StyleManagerControlled;
            // txtValue
            this.txtValue.Border.Class = "TextBoxBorder";
            this.txtValue.Border.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            resources.ApplyResources(this.txtValue, "txtValue");
            this.txtValue.BackColor = System.Drawing.Color.White;
            this.txtValue.ForeColor = System.Drawing.Color.Black;
            this.txtValue.Name = "txtValue";
            // PromptView
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.txtValue);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PromptView";
            this.ResumeLayout(false);
        }

        DialogResult IBaseDialogView.ShowDialog() => this.ShowDialog();
        event EventHandler IBaseView.Closed
        {
            add => base.Closed += value;
            remove => base.Closed -= value;
        }
        bool IBaseView.Visible => this.Visible;
        void IBaseView.Show() => this.Show();
        void IBaseView.Close() => this.Close();
        object IBaseView.Invoke(Delegate method) => base.Invoke(method);
        IAsyncResult IBaseView.BeginInvoke(Delegate method) => base.BeginInvoke(method);

        public string Caption
        {
            get => this.Text;
            set => this.Text = value;
        }

        public string Value
        {
            get => this.txtValue.Text;
            set => this.txtValue.Text = value;
        }

        public bool ShowCancel
        {
            get => this.btnCancel.Visible;
            set => this.btnCancel.Visible = value;
        }

        #endregion


    }
}
