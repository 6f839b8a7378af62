/*
 * Hooks an AdvPropertyGrid's value-to-string conversion so that any enum value is shown as its
 * LocalizedDisplayName text; values of other types are left for the grid to convert.
 */
using DevComponents.DotNetBar;
using System;

namespace UIBase.Controller
{
    public class PropertyGrid_EnumAdapter
    {
        public void Adapt(AdvPropertyGrid propertyGrid)
        {
            propertyGrid.ConvertPropertyValueToString += propertyGrid_ConvertPropertyValueToString;
        }

        void propertyGrid_ConvertPropertyValueToString(object sender, ConvertValueEventArgs e)
        {
            if(e.TypedValue is Enum)
            {
                e.StringValue = (e.TypedValue as Enum).LocalizedDisplayName();
                // Setting IsConverted makes the grid use StringValue instead of its default
                // conversion.
                e.IsConverted = true;
            }
        }
    }
}
