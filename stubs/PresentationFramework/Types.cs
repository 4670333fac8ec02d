// Stand-in for WPF's PresentationFramework: the types PelviTia's signatures name, without behaviour.
using System.Globalization;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ValueConversionAttribute : Attribute
    {
        /// <summary>
        /// Both types are ignored here; WPF's attribute keeps them as SourceType and TargetType.
        /// </summary>
        public ValueConversionAttribute(Type sourceType, Type targetType) { }
    }
}

namespace System.Windows.Controls
{
    public class UserControl { }
    public class ComboBox { }
    public class ListView { }
    public class SelectionChangedEventArgs : EventArgs { }
}
