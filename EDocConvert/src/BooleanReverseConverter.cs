/*
 * WPF value converter that negates a bool binding value; any non-bool input yields
 * DependencyProperty.UnsetValue so the binding falls back, and ConvertBack throws, so it fits
 * one-way bindings only.
 */
using EDocConvert.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EDocConvert
{
    public class BooleanReverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                return !(bool)value;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
