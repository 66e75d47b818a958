using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AIDesktopTools.Elements
{
    // Multi-binding converter which takes Value, Minimum and Maximum
    // If the range of the slider is 1, a 1 d.p. value is displayed; otherwise 0 d.p.
    public class SliderValueWithRangeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double doubleValue, doubleMinimum, doubleMaximum;

            // The binding must supply Value, Minimum and Maximum in that order. If any of them is
            // not a double, the result is an empty string.
            object objectValue = values[0];
            if (objectValue is double)
            {
                doubleValue = (double)objectValue;
                objectValue = values[1];
                if (objectValue is double)
                {
                    doubleMinimum = (double)objectValue;
                    objectValue = values[2];
                    if (objectValue is double)
                    {
                        doubleMaximum = (double)objectValue;
                        // A range of exactly 1 still gets one decimal place: Minimum 0, Maximum 1
                        // and Value 0.37 give "0.4", while Maximum 100 and Value 42.6 give "43".
                        if ((doubleMaximum - doubleMinimum) <= 1)
                        {
                            // ToString uses the current thread culture, not the culture argument,
                            // so the decimal separator follows the system settings.
                            return doubleValue.ToString("F1");
                        }
                        else
                        {
                            return doubleValue.ToString("F0");
                        }
                    }
                }
            }

            return string.Empty; ;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only: a two-way binding through this converter throws when the target pushes
            // a value back.
            throw new NotImplementedException();
        }
    }
}
