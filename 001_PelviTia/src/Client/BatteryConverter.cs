/*
 * WPF value converter that maps a battery percentage to the pack URI of a battery icon image; only
 * the forward direction is supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PelviTia.Client
{
    /// <summary>
    /// Icon converter for showing corresponding battery icon
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class BatteryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valStr = value.ToString();
            int valInt;
            // Any value whose text is not an integer becomes -1, which matches no band and so
            // yields an empty URI.
            if (!int.TryParse(valStr, out valInt))
            {
                valInt = -1;
            }

            var resourceUri = "";
            // Bands are checked from the top down: 80 and above is high, 40–79 medium, 21–39 low
            // and 0–20 empty. For example, 20 gives the empty icon and 21 the low one, while
            // negative values return an empty string.
            if (valInt >= 80)
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_battery_high.png"; //battery high
            }
            else if (valInt >= 40)
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_battery_med.png"; //battery mid
            }
            else if (valInt > 20)
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_battery_low.png"; //battery low
            }
            else if (valInt >= 0)
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_battery_empty.png"; //battery empty
            }
            return resourceUri;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported and throws.
            throw new NotImplementedException();
        }
    }
}
