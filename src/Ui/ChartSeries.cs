/*
 * Holds one chart line's name, data points, stroke brush and fill flag as plain mutable fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spindle.Ui;

/// <summary>One line on a chart.</summary>
public sealed class ChartSeries
{
    public string Name = "";
    public double[] Values = [];
    public SolidColorBrush Stroke = Kit.Accent;
    public bool Fill;
}
