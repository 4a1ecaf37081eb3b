using System;

using System.Text;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace IxroRix.View.Window
{
    class TestConvert : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)

        {
            double contentHeight = (double)value;


            // Y is 8 units above the negated value, e.g. 10 gives -18. The value must be a boxed
            // double or the cast throws.
            // Each conversion makes its own transform, so bindings that share this converter never
            // share a transform.
            return new TranslateTransform(0, -8 - contentHeight);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,

        System.Globalization.CultureInfo culture)
        {
            double contentHeight = (double)value;
            return new TranslateTransform(0, -8 - contentHeight);
        }
    }
}
