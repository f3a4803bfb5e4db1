using System;
using System.Globalization;
using System.Windows.Data;

namespace DefaultUI
{
    /// <summary>
    /// A one-way value converter: subclasses implement Convert only.
    /// </summary>
    abstract class ConverterBase : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
