using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Zennenex.Kernal.Utity
{
    /// <summary>Display texts of enum values from their [Description], falling back to the member name.</summary>
    public static class EnumHelper
    {
        /// <summary>
        /// The description of the value; a [Flags] combination that is no single member lists the
        /// descriptions of its set members joined by ",".
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var type = value.GetType();
            var name = Enum.GetName(type, value);
            if (name != null) return FieldDescription(type, name);
            if (type.IsDefined(typeof(FlagsAttribute), false))
            {
                var bits = Convert.ToUInt64(value);
                var parts = Enum.GetValues(type).Cast<Enum>()
                    .Where(v => Convert.ToUInt64(v) != 0 && (bits & Convert.ToUInt64(v)) == Convert.ToUInt64(v))
                    .Select(v => FieldDescription(type, Enum.GetName(type, v)))
                    .Distinct();
                return string.Join(",", parts);
            }
            return value.ToString();
        }

        public static string GetDescriptionByEnum(Type enumType, object value)
        {
            if (value == null) return string.Empty;
            return GetDescription(value as Enum ?? (Enum)Enum.ToObject(enumType, value));
        }

        /// <summary>The member whose description (or name) is the text; otherwise the text is parsed as a name or number.</summary>
        public static object GetEnumByDescription(Type enumType, string description)
        {
            foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (FieldDescription(enumType, field.Name) == description || field.Name == description)
                    return field.GetValue(null);
            }
            return Enum.Parse(enumType, description);
        }

        private static string FieldDescription(Type type, string name)
        {
            var attribute = type.GetField(name).GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? name;
        }
    }
}
