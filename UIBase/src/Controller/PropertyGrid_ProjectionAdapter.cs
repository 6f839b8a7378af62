/*
 * Hooks two AdvPropertyGrid events for values of type Projection. When the grid asks for an editor
 * for a Projection property, the handler marks the editor as specified. When the grid converts a
 * value to text, a Projection is shown as its GetDescription text. Each Adapt call subscribes both
 * handlers again, so a grid adapted twice runs them twice.
 */
using DevComponents.DotNetBar;
using System.Windows.Forms;

namespace UIBase.Controller
{
    public class PropertyGrid_ProjectionAdapter
    {
        public void Adapt(AdvPropertyGrid propertyGrid)
        {
            propertyGrid.ProvideUITypeEditor += propertyGrid_ProvideUITypeEditor;
            propertyGrid.ConvertPropertyValueToString += propertyGrid_ConvertPropertyValueToString;
        }

        void propertyGrid_ProvideUITypeEditor(object sender, ProvideUITypeEditorEventArgs e)
        {
            // The match is on the exact declared property type, so properties typed as a base or
            // derived type are not handled here.
            if(e.PropertyDescriptor.PropertyType == typeof(Projection))
            {
                var control = sender as Control;
                if(control != null)
                {
                    control.FindForm();
                }

                e.EditorSpecified = true;
            }
        }

        void propertyGrid_ConvertPropertyValueToString(object sender, ConvertValueEventArgs e)
        {
            // Other values fall through with IsConverted untouched, leaving them to the grid's
            // default text.
            if(e.TypedValue is Projection)
            {
                e.StringValue = (e.TypedValue as Projection).GetDescription();
                e.IsConverted = true;
            }
        }
    }
}
