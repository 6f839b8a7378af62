namespace UIBase
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection;

    public static class EnumExtensions
    {
        /// <summary>
        /// The value's name for people: its [Display] name, read from its resource type when it has
        /// one (so in the current UI culture), else the member's own name.
        /// </summary>
        public static string LocalizedDisplayName(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var display = field == null ? null : field.GetCustomAttribute<DisplayAttribute>();
            return display?.GetName() ?? value.ToString();
        }
    }
}
