/*
 * WPF value converters that map a bool to one of two values of type T and back. The subclasses fix
 * the pair for visibility, negation and green/red brushes.
 */
using System.Windows;
using System.Windows.Data;

namespace NormeLix.Utils.Converters;

public class BooleanConverter<T> : IValueConverter
{
    public BooleanConverter(T trueValue, T falseValue)
    {
        True = trueValue;
        False = falseValue;
    }
    public T True { get; set; }
    public T False { get; set; }

    public virtual object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Null or non-bool input yields False.
        return value is bool flag && flag ? True : False;
    }

    public virtual object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Returns true only when the value is a T equal to True; any other value gives false. For
        // BoolNegateConverter, ConvertBack(false) is true.
        return value is T typed && EqualityComparer<T>.Default.Equals(typed, True);
    }
}

public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
{
    public BooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed) { }
}

public sealed class BoolNegateConverter : BooleanConverter<bool>
{
    public BoolNegateConverter() : base(false, true) { }
}

public sealed class BoolToBrushConverter : BooleanConverter<System.Windows.Media.Brush>
{
    /// <summary>
    /// Both brushes are created once per converter instance and shared by every binding that uses
    /// that instance.
    /// </summary>
    public BoolToBrushConverter() : base(
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green),
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red))
    { }
}
