/*
 * WPF value converter that shows an enum value as text via X27Telemetry.Describe. Non-enum values,
 * including null, pass through unchanged, and converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SimHubX27
{
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Enum enumValue = value as Enum;
            return enumValue == null ? value : X27Telemetry.Describe(enumValue);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
