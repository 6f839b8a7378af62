/*
 * Helpers for DotNetBar UI. LayoutRibbon sizes a ribbon to fit its tallest ribbon bar.
 * InitRecentProjectsView rebuilds a gallery as numbered, shortened, clickable buttons, one per
 * project path.
 */
using DevComponents.DotNetBar;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace UIBase.Controller
{
    public class UICommon
    {
        public static void LayoutRibbon(RibbonControl ribbon)
        {
            // Layout is skipped while the parent form is hidden.
            if(!ribbon.ParentForm.Visible)
            {
                return;
            }
            ribbon.RecalcLayout();

            // Only RibbonPanel controls directly on the ribbon and RibbonBar controls directly in
            // those panels are measured. The match is on the exact type, so subclasses are
            // ignored. Max throws when no bar is found.
            int ribbonBarHeight = ribbon.Controls.Cast<Control>()
                .Where(c => c.GetType() == typeof(RibbonPanel))
                .SelectMany(panel => panel.Controls.Cast<Control>().Where(c => c.GetType() == typeof(RibbonBar)))
                .Cast<RibbonBar>().Max(bar => bar.GetAutoSizeHeight());

            ribbon.Height = ribbon.RibbonStrip.Height + ribbonBarHeight + 3;
        }

        public static void InitRecentProjectsView(GalleryContainer container, IEnumerable<string> projects,
            Action<string> clickHandler, Action<ButtonItem, string> buttonCreatedEvent = null)
        {
            const int maxLength = 70;
            List<BaseItem> list = new List<BaseItem>();
            // The first existing item is kept and placed before the new buttons, so SubItems must
            // hold at least one item.
            list.Add(container.SubItems[0]);
            container.SubItems.Clear();
            if (projects != null)
            {
                int num = 1;
                foreach (string projectPath in projects)
                {
                    ButtonItem buttonItem = new ButtonItem();
                    string text = projectPath;
                    if (projectPath.Length > maxLength)
                    {
                        // Paths longer than 70 characters keep their first 35 and last 35
                        // characters around "...". A 100-character path becomes 35 + 3 + 35 = 73
                        // characters.
                        text = projectPath.Substring(0, maxLength / 2) + "..." + projectPath.Substring(projectPath.Length - maxLength / 2, maxLength / 2);
                    }
                    buttonItem.ColorTable = eButtonColor.Office2007WithBackground;
                    // Numbers 1 to 9 get an "&" prefix so they act as keyboard mnemonics; from 10
                    // onward the number is shown without one.
                    buttonItem.Text = (num < 10 ? "&" : "") + num.ToString(CultureInfo.CurrentCulture) + ". " + text;
                    // Each button's closure gets its own projectPath from the foreach loop, so
                    // each click passes that button's own path.
                    buttonItem.Click += delegate
                    {
                        clickHandler.Invoke(projectPath);
                    };
                    if(buttonCreatedEvent != null)
                    {
                        buttonCreatedEvent.Invoke(buttonItem, projectPath);
                    }
                    buttonItem.Tooltip = projectPath;
                    buttonItem.CanCustomize = false;
                    list.Add(buttonItem);
                    num++;
                }
            }
            container.SubItems.AddRange(list.ToArray());
            // The height counts the kept first item, so four paths give 5 * 505 = 2525.
            container.DefaultSize = new Size(container.DefaultSize.Width, list.Count * 505);
        }
    }
}
