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
        /// The transform from the latest conversion; each conversion makes a new one, so bindings
        /// that share this converter instance never share a transform.
        /// </summary>
        private TranslateTransform trans = new TranslateTransform();

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)

        {
            double property = (double)value;      //要驱动反射效果的属性 


            // Y is 8 units above the negated value, e.g. 10 gives -18. The value must be a boxed
            // double or the cast throws.
            trans = new TranslateTransform(0, -8 - property);
            return trans;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,

        System.Globalization.CultureInfo culture)
        {
            double property = (double)value;      //要驱动反射效果的属性 
            trans = new TranslateTransform(0, -8 - property);
            return trans;
        }
    }
}
