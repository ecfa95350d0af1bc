using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spindle.Ui;

/// <summary>A small label over a large value, with an optional line under it.</summary>
public sealed class Stat : StackPanel
{
    readonly TextBlock _value;
    readonly TextBlock _sub = Kit.T("", 12, Kit.Dim, wrap: true);

    public Stat(string label, double size)
    {
        _value = Kit.T("–", size, bold: true);
        _value.Margin = new Thickness(0, 2, 0, 0);
        _sub.Margin = new Thickness(0, 2, 0, 0);
        _sub.Visibility = Visibility.Collapsed;
        Children.Add(Kit.T(label, 12, Kit.Dim));
        Children.Add(_value);
        Children.Add(_sub);
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>A bar filled to a percentage.</summary>
public sealed class Meter : Border
{
    readonly ColumnDefinition _filled = new(), _rest = new();
    readonly Border _bar = new();

    public Meter(double height)
    {
        Height = height;
        CornerRadius = _bar.CornerRadius = new CornerRadius(height / 2);
        Background = Kit.Panel2;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(_filled);
        grid.ColumnDefinitions.Add(_rest);
        grid.Children.Add(_bar);
        Child = grid;
    }

    /// <summary>Fills to <paramref name="percent" />, 0 to 100, in the colour given or the accent.</summary>
    public Meter Set(double percent, Brush? color = null)
    {
        var p = Math.Clamp(percent, 0, 100);
        _filled.Width = new GridLength(p, GridUnitType.Star);
        _rest.Width = new GridLength(100 - p, GridUnitType.Star);
        _bar.Background = color ?? Kit.Accent;
        return this;
    }
}
