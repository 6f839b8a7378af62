using System;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using UIBase.Controller;
using UIBase.View;
using Xunit;

namespace UIBase.WinForms.Tests
{
    public class ControlsTests
    {
        [Fact]
        public void ComboBoxDrawsItsBorderAndIgnoresTheWheel()
        {
            // A manual position puts the form on screen where the screen copy can reach the combo
            // box.
            using (var form = new Form { ClientSize = new Size(200, 60), StartPosition = FormStartPosition.Manual, Location = new Point(10, 10) })
            {
                var combo = new ComboBoxWithBorder { Location = new Point(20, 20), Width = 120, BorderColor = Color.Red, BorderStyle = ButtonBorderStyle.Solid };
                combo.Items.AddRange(new object[] { "a", "b", "c" });
                combo.SelectedIndex = 1;
                form.Controls.Add(combo);
                form.Show();
                // Refresh and DoEvents paint the control before the screen is read.
                combo.Refresh();
                Application.DoEvents();
                using (var screen = new Bitmap(combo.Width, combo.Height))
                {
                    using (var g = Graphics.FromImage(screen))
                    {
                        g.CopyFromScreen(combo.PointToScreen(Point.Empty), Point.Empty, combo.Size);
                    }
                    // The left edge at mid-height belongs to the border.
                    Assert.Equal(Color.Red.ToArgb(), screen.GetPixel(0, combo.Height / 2).ToArgb());
                }
                Assert.Equal(Color.Red, combo.BorderColor);

                // -120 is one wheel notch toward the user.
                var wheel = new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, -120);
                // OnMouseWheel is protected, so it is called through reflection instead of sending
                // real wheel input.
                typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(combo, new object[] { wheel });
                // The wheel is marked handled, which keeps Windows' combo box from scrolling; Mono's
                // combo box scrolls all the same.
                Assert.True(wheel.Handled);
            }
        }

        public enum Quality
        {
            /// <summary>
            /// The display name is shown instead of the enum name. Final has none, so its own name
            /// shows.
            /// </summary>
            [Display(Name = "Draft quality")]
            Draft,
            Final,
        }

        public class Settings
        {
            public Quality Quality { get; set; } = Quality.Draft;
            public Quality Fallback { get; set; } = Quality.Final;
            public Projection Projection { get; set; } = new Projection(32633);
            public int Count { get; set; } = 3;
        }

        [Fact]
        public void PropertyGridShowsEnumsAndProjectionsByName()
        {
            using (var grid = new AdvPropertyGrid())
            {
                // The adapters are hooked in before SelectedObject, so the rows are built with
                // them.
                new PropertyGrid_EnumAdapter().Adapt(grid);
                new PropertyGrid_ProjectionAdapter().Adapt(grid);
                grid.SelectedObject = new Settings();
                var rows = grid.Controls.OfType<ListView>().Single().Items;
                Assert.Equal("Draft quality", rows["Quality"].SubItems[1].Text);
                Assert.Equal("Final", rows["Fallback"].SubItems[1].Text);
                Assert.Equal("WGS 84 / UTM zone 33N", rows["Projection"].SubItems[1].Text);
                Assert.Equal("3", rows["Count"].SubItems[1].Text);
                // The projection row gets its own editor; a plain int row gets none.
                Assert.True(((ProvideUITypeEditorEventArgs)rows["Projection"].Tag).EditorSpecified);
                Assert.False(((ProvideUITypeEditorEventArgs)rows["Count"].Tag).EditorSpecified);
            }
        }

        [Fact]
        public void RibbonFitsItsTallestBarAndRecentProjectsFillTheGallery()
        {
            using (var form = new Form { ClientSize = new Size(400, 300) })
            {
                var ribbon = new RibbonControl { Dock = DockStyle.Top, Height = 200 };
                var panel = new RibbonPanel();
                var low = new RibbonBar();
                low.Controls.Add(new Button { Height = 30 });
                var high = new RibbonBar();
                high.Controls.Add(new Button { Height = 70 });
                panel.Controls.Add(low);
                panel.Controls.Add(high);
                ribbon.Controls.Add(panel);
                form.Controls.Add(ribbon);

                // Before the form is shown, layout leaves the height unchanged.
                UICommon.LayoutRibbon(ribbon);
                Assert.Equal(200, ribbon.Height);
                form.Show();
                UICommon.LayoutRibbon(ribbon);
                // Shown, the ribbon is as high as its strip plus its tallest bar plus 3.
                Assert.Equal(ribbon.RibbonStrip.Height + high.GetAutoSizeHeight() + 3, ribbon.Height);
                Assert.True(high.GetAutoSizeHeight() > low.GetAutoSizeHeight());
            }

            var gallery = new GalleryContainer { DefaultSize = new Size(300, 10) };
            gallery.SubItems.Add(new BaseItem { Text = "Recent" });
            var longPath = "/data/" + new string('x', 100) + "/city.3dmp";
            string opened = null;
            int created = 0;
            UICommon.InitRecentProjectsView(gallery, new[] { "/data/a.3dmp", longPath }, path => opened = path, (button, path) => created++);
            // Entries get &1., &2. mnemonics. The 116-character path becomes its first 35
            // characters, "..." and its last 35. The existing "Recent" item stays first.
            Assert.Equal(new[] { "Recent", "&1. /data/a.3dmp", "&2. " + longPath.Substring(0, 35) + "..." + longPath.Substring(longPath.Length - 35) }, gallery.SubItems.Select(i => i.Text));
            // The width stays 300 and the height becomes 3 × 505 = 1515.
            Assert.Equal(new Size(300, 3 * 505), gallery.DefaultSize);
            Assert.Equal(2, created);
            // The tooltip and the click both carry the full path, not the shortened text.
            Assert.Equal(longPath, gallery.SubItems[2].Tooltip);
            gallery.SubItems[2].PerformClick();
            Assert.Equal(longPath, opened);
        }
    }
}
