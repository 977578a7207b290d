/*
 * Shows an enum's values in a property grid as their description text and turns a chosen
 * description back into the enum value. EnumHelper does both lookups against the enum type passed
 * to the constructor, and only string is accepted as a source or target type.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Zennenex.Kernal.Utity;

namespace Zennenex.Services.Coordinates
{
    class PropertyGridEnumTypeConverter : System.ComponentModel.EnumConverter
    {
        Type _enumType;
        public PropertyGridEnumTypeConverter(Type type) : base(type)
        {
            _enumType = type;
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }

        public override object ConvertTo(ITypeDescriptorContext context,
                                        CultureInfo culture, object value, Type destType)
        {
            return EnumHelper.GetDescriptionByEnum(_enumType, value);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
        {
            return srcType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context,
                                            CultureInfo culture, object value)
        {
            var valueText = value as string;
            // Blank or whitespace text gives null instead of an enum value; any other text goes to
            // EnumHelper unchanged.
            if (string.IsNullOrWhiteSpace(valueText)) return null;
            return EnumHelper.GetEnumByDescription(_enumType, valueText);
        }
    }
}
