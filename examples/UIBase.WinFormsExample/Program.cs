// Shows UIBase's WinForms parts in one window: a ribbon fitted to its bars, a combo box with a
// border, a property grid showing an enum and a projection by name, and the text prompt dialog.
// With an argument (a number of seconds) it closes itself after that long, answering the prompt.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using UIBase;
using UIBase.Controller;
using UIBase.View;

static class Program
{
    enum Shade { Light, Dark }

    class Settings
    {
        public Shade Shade { get; set; } = Shade.Dark;
        public Projection Projection { get; set; } = new Projection(32633);
    }

    [STAThread]
    static void Main(string[] args)
    {
        var form = new Form { Text = "UIBase example", ClientSize = new Size(480, 360) };
        var ribbon = new RibbonControl { Dock = DockStyle.Top };
        var panel = new RibbonPanel();
        var bar = new RibbonBar { Width = 200, Dock = DockStyle.Left };
        bar.Controls.Add(new ButtonX { Text = "Open", Height = 40 });
        panel.Controls.Add(bar);
        ribbon.Controls.Add(panel);
        var combo = new ComboBoxWithBorder { Location = new Point(12, 120), Width = 200, BorderColor = Color.SteelBlue };
        combo.Items.AddRange(new object[] { "SQLite", "PostgreSQL", "SFS" });
        combo.SelectedIndex = 0;
        var grid = new AdvPropertyGrid { Location = new Point(12, 160), Size = new Size(456, 120) };
        new PropertyGrid_EnumAdapter().Adapt(grid);
        new PropertyGrid_ProjectionAdapter().Adapt(grid);
        grid.SelectedObject = new Settings();
        var ask = new Button { Text = "Name...", Location = new Point(230, 118) };
        ask.Click += (s, e) =>
        {
            using (var prompt = new PromptView { Caption = "Project name", Value = "city" })
            {
                if (args.Length > 0)
                {
                    prompt.Shown += (o, a) => ((Button)prompt.AcceptButton).PerformClick();
                }
                Console.WriteLine("Prompt answered " + prompt.ShowDialog() + ": " + prompt.Value);
            }
        };
        form.Controls.AddRange(new Control[] { combo, grid, ask, ribbon });
        form.Shown += (s, e) =>
        {
            UICommon.LayoutRibbon(ribbon);
            Console.WriteLine("Ribbon height fitted to " + ribbon.Height);
            foreach (ListViewItem row in ((ListView)grid.Controls[0]).Items)
            {
                Console.WriteLine(row.Text + " = " + row.SubItems[1].Text);
            }
            if (args.Length > 0)
            {
                ask.PerformClick();
                var timer = new System.Windows.Forms.Timer { Interval = (int)(double.Parse(args[0]) * 1000) };
                timer.Tick += (o, a) => form.Close();
                timer.Start();
            }
        };
        Application.Run(form);
    }
}
