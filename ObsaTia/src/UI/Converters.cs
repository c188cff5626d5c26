/*
 * Provides XAML binding converters that turn a bool or a string into Visibility, plus a bool
 * negation. Only Not converts back; the others throw NotSupportedException, so they suit only
 * one-way bindings.
 */
using ObsaTia.Core.Telephony;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace ObsaTia.UI;

public sealed class VisibleWhen : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}

public sealed class CollapsedWhen : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}

public sealed class Not : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is not true;
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is not true;
}

public sealed class VisibleIfText : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is string s && s.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}
