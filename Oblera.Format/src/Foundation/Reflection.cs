using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Oblera.Util.Reflection;

namespace Oblera.Util.Reflection
{
    /// <summary>
    /// Keeps a property out of PropertiesToStrings (e.g. secrets that must not be logged).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoreInReflectedListAttribute : Attribute
    {
    }
}

namespace Oblera.Util
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// "Name: value" for each public instance property, leaving out [IgnoreInReflectedList] ones.
        /// </summary>
        public static IEnumerable<string> PropertiesToStrings(this object obj)
            => obj.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && !Attribute.IsDefined(p, typeof(IgnoreInReflectedListAttribute), true))
                .Select(p => $"{p.Name}: {ValueToString(p.GetValue(obj))}");

        private static string ValueToString(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string s: return s;
                case IEnumerable e: return "[" + string.Join(", ", e.Cast<object>()) + "]";
                default: return value.ToString();
            }
        }
    }
}
