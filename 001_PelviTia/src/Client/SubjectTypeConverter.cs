/*
 * WPF value converter that picks the pack URI of the subject panel header icon for the subject
 * type text CardHolder, Door or SoftwareOperator.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;

namespace PelviTia.Client
{
    /// <summary>
    /// Converter for selecting subject type in Subject panel header
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class SubjectTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var resourceUri = "";
            // The comparison is exact and case-sensitive, so text such as "Cardholder" gets no
            // icon, and neither does a boxed enum that is not its string form. Unmatched values
            // return an empty string, so the header shows no image.
            if (value.Equals("CardHolder"))
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_subjecttype_card.png";
            }
            else if (value.Equals("Door"))
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_subjecttype_door.png";
            }
            else if (value.Equals("SoftwareOperator"))
            {
                resourceUri = "pack://application:,,,/PelviTia;component/Resources/ic_subjecttype_software.png";
            }
            return resourceUri;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way binding is supported; this direction always throws.
            throw new NotImplementedException();
        }
    }
}
