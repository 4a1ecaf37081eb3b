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
        /// <summary>
        /// One shared transform for every binding that uses this converter instance; each
        /// conversion overwrites its Y.
        /// </summary>
        private TranslateTransform trans = new TranslateTransform();

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)

        {
            double property = (double)value;      //要驱动反射效果的属性 


            // Y is 8 units above the negated value, e.g. 10 gives -18. The value must be a boxed
            // double or the cast throws.
            trans.Y = -8 - property;
            return trans;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,

        System.Globalization.CultureInfo culture)
        {
            double property = (double)value;      //要驱动反射效果的属性 
            trans.Y = -8 - property;
            return trans;
        }
    }
}
