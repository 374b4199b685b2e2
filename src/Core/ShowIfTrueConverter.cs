/*
 * Maps a bool to WPF Visibility for bindings: true shows the element, and false, null or any
 * non-bool collapses it; ConvertBack returns true only for Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Obtetec.Core;

public class ShowIfTrueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility v && v == Visibility.Visible;
    }
}
