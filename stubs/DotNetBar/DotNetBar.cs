// Stand-in for the DevComponents.DotNetBar controls, which can not be had here: plain WinForms
// controls and items with the members that UIBase calls.
namespace DevComponents.DotNetBar
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Design;
    using System.Globalization;
    using System.Windows.Forms;

    public enum eButtonColor
    {
        Office2007WithBackground,
        OrangeWithBackground,
    }

    public enum eDotNetBarStyle
    {
        StyleManagerControlled,
    }

    public enum eCornerType
    {
        Square,
        Rounded,
    }

    /// <summary>How an element draws its border.</summary>
    public class ElementStyle
    {
        public string Class { get; set; } = string.Empty;

        public eCornerType CornerType { get; set; }
    }

    public class ButtonX : Button
    {
        public eButtonColor ColorTable { get; set; }

        public eDotNetBarStyle Style { get; set; }
    }

    public class ConvertValueEventArgs : EventArgs
    {
        public ConvertValueEventArgs(PropertyDescriptor propertyDescriptor, object typedValue)
        {
            PropertyDescriptor = propertyDescriptor;
            TypedValue = typedValue;
        }

        public PropertyDescriptor PropertyDescriptor { get; }

        public object TypedValue { get; }

        public string StringValue { get; set; }

        public bool IsConverted { get; set; }
    }

    public class ProvideUITypeEditorEventArgs : EventArgs
    {
        public ProvideUITypeEditorEventArgs(PropertyDescriptor propertyDescriptor)
        {
            PropertyDescriptor = propertyDescriptor;
        }

        public PropertyDescriptor PropertyDescriptor { get; }

        public UITypeEditor UITypeEditor { get; set; }

        public bool EditorSpecified { get; set; }
    }

    /// <summary>
    /// Shows the selected object's properties as rows (name, text) of a list. Each row's editor and
    /// text are asked of the handlers first; a value they do not convert shows its converter's text.
    /// </summary>
    public class AdvPropertyGrid : Control
    {
        private readonly ListView _rows = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };
        private object _selectedObject;

        public AdvPropertyGrid()
        {
            _rows.Columns.Add("Property", 120);
            _rows.Columns.Add("Value", 200);
            Controls.Add(_rows);
        }

        public event EventHandler<ConvertValueEventArgs> ConvertPropertyValueToString;

        public event EventHandler<ProvideUITypeEditorEventArgs> ProvideUITypeEditor;

        public object SelectedObject
        {
            get { return _selectedObject; }
            set
            {
                _selectedObject = value;
                _rows.Items.Clear();
                if (value == null)
                {
                    return;
                }
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(value))
                {
                    var editor = new ProvideUITypeEditorEventArgs(property);
                    ProvideUITypeEditor?.Invoke(this, editor);
                    var text = new ConvertValueEventArgs(property, property.GetValue(value));
                    ConvertPropertyValueToString?.Invoke(this, text);
                    string shown = text.IsConverted ? text.StringValue : property.Converter.ConvertToString(null, CultureInfo.CurrentCulture, text.TypedValue);
                    _rows.Items.Add(new ListViewItem(new[] { property.DisplayName, shown ?? string.Empty }) { Name = property.Name, Tag = editor });
                }
            }
        }
    }

    public class RibbonBar : Control
    {
        /// <summary>The height that shows the bar's items: its tallest child and the title strip.</summary>
        public int GetAutoSizeHeight()
        {
            int tallest = 0;
            foreach (Control control in Controls)
            {
                tallest = Math.Max(tallest, control.Bottom);
            }
            return tallest + Font.Height + 4;
        }
    }

    public class RibbonPanel : Panel
    {
    }

    /// <summary>A ribbon: the tab strip on top and the panels under it.</summary>
    public class RibbonControl : ContainerControl
    {
        public RibbonControl()
        {
            RibbonStrip = new Control { Dock = DockStyle.Top, Height = Font.Height + 8 };
            Controls.Add(RibbonStrip);
        }

        public Control RibbonStrip { get; }

        /// <summary>Lays the panels out under the strip.</summary>
        public void RecalcLayout()
        {
            foreach (Control control in Controls)
            {
                if (control is RibbonPanel panel)
                {
                    panel.Top = RibbonStrip.Bottom;
                    panel.Width = ClientSize.Width;
                }
            }
        }
    }

    public class BaseItem
    {
        public string Text { get; set; } = string.Empty;

        public string Tooltip { get; set; } = string.Empty;

        public bool CanCustomize { get; set; } = true;

        public event EventHandler Click;

        /// <summary>Clicks the item, as the user does.</summary>
        public void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ButtonItem : BaseItem
    {
        public eButtonColor ColorTable { get; set; }
    }

    public class SubItemsCollection : List<BaseItem>
    {
    }

    /// <summary>A gallery of items, such as a list of recent files.</summary>
    public class GalleryContainer : BaseItem
    {
        public SubItemsCollection SubItems { get; } = new SubItemsCollection();

        public Size DefaultSize { get; set; }
    }
}

namespace DevComponents.DotNetBar.Controls
{
    using System.Windows.Forms;

    public class TextBoxX : TextBox
    {
        public ElementStyle Border { get; } = new ElementStyle();
    }
}
