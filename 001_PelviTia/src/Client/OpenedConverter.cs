/*
 * WPF value converter that turns a door's open-state text into the pack URI of an open or closed
 * icon; converting back throws.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;

namespace PelviTia.Client
{
    /// <summary>
    /// Image converter for open/close icon
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class OpenedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var resourceUri = "";
            // The match uses Equals against string literals, so only the exact, case-sensitive
            // strings "Open" and "Closed" match. Any other value, including values of other types,
            // returns an empty string.
            if (value.Equals("Open"))
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_openclose_open.png"; //plugin door open
            }
            else if (value.Equals("Closed"))
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_openclose_close.png"; //plugin door closed
            }
            return resourceUri;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
