/*
 * Provides a WPF value converter whose forward and back conversions are replaceable delegates.
 * Both start as an identity function, so an unconfigured instance passes binding values through
 * unchanged. The culture argument is dropped before the delegate is called.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace EdgeDetection.Converters
{
    /// <summary>
    /// Mirrors the IValueConverter methods minus the culture, which these delegates never receive.
    /// </summary>
    public delegate object ConvertDelegate(object value, Type targetType, object parameter);

    public class BasicConverter : IValueConverter
    {

        private ConvertDelegate convertMethod;
        public ConvertDelegate ConvertMethod
        {
            get { return convertMethod; }
            set { convertMethod = value; }
        }

        private ConvertDelegate convertBackMethod;
        public ConvertDelegate ConvertBackMethod
        {
            get { return convertBackMethod; }
            set { convertBackMethod = value; }
        }

        public BasicConverter()
        {
            this.convertMethod = new ConvertDelegate(this.DefaultConvert);
            this.convertBackMethod = new ConvertDelegate(this.DefaultConvert);
        }

        private object DefaultConvert(object value, Type targetType, object parameter)
        {
            return value;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Reads the property when each conversion runs, so a delegate assigned after the
            // binding is set up applies to the next conversion.
            return this.ConvertMethod(value, targetType, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return this.ConvertBackMethod(value, targetType, parameter);
        }
    }
}
