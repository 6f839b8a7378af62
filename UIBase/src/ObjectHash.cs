namespace UIBase
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Marks a property that takes part in ObjectHash.CalculateHash under the given name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ObjectHashAttribute : Attribute
    {
        public string Name { get; private set; }

        public ObjectHashAttribute(string name)
        {
            Name = name;
        }
    }

    public static class ObjectHash
    {
        /// <summary>
        /// SHA-256 (lower-case hex) over the marked properties of the object, in name order. Lists are
        /// hashed item by item, objects with marked properties recursively, other values by their
        /// invariant text.
        /// </summary>
        public static string CalculateHash(object obj)
        {
            var text = new StringBuilder();
            Append(text, obj);
            using (var sha256 = SHA256.Create())
            {
                // 64 lower-case hex characters. Changing the text format below changes every
                // stored hash.
                return string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Select(b => b.ToString("x2")));
            }
        }

        private static void Append(StringBuilder text, object value)
        {
            if (value == null)
            {
                text.Append("null");
                return;
            }

            // Strings are excluded because they are also sequences of characters.
            if (!(value is string) && value is IEnumerable items)
            {
                text.Append('[');
                foreach (var item in items)
                {
                    Append(text, item);
                    // Every item is followed by a comma, so [1, 2] is written as "[1,2,]".
                    text.Append(',');
                }
                text.Append(']');
                return;
            }

            // Public and non-public instance properties count, along with attributes inherited
            // from overridden properties.
            var marked = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Select(p => new { Property = p, Attribute = p.GetCustomAttribute<ObjectHashAttribute>(true) })
                .Where(p => p.Attribute != null)
                .OrderBy(p => p.Attribute.Name, StringComparer.Ordinal)
                .ToList();
            if (marked.Count == 0)
            {
                // Values without marked properties use their invariant text, such as "1.5".
                text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }

            text.Append('{');
            foreach (var p in marked)
            {
                text.Append(p.Attribute.Name).Append('=');
                Append(text, p.Property.GetValue(value));
                text.Append(';');
            }
            text.Append('}');
        }
    }
}
