/*
 * Value converter that hides an element when the bound value is true, and converts back to true
 * for any visibility other than Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WinTON;

/// <summary>Maps <c>true</c> to <see cref="Visibility.Collapsed"/> and anything else to <see cref="Visibility.Visible"/>.</summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Collapsed and Hidden both map back to true; only Visible gives false.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not Visibility.Visible;
}
