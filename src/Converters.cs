using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace FenbeTia;

/// <summary>true → Visible; the parameter "invert" reverses it.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true counts as visible, so null, non-bool values and false all give Collapsed
    /// before any inversion.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var visible = value is true;
        // The parameter is matched ordinally and ignoring case; null or any other text leaves the
        // result unreversed.
        if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase))
            visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: a TwoWay binding throws here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}

/// <summary>A null or empty text → Collapsed.</summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}
