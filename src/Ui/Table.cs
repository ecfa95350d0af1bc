using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spindle.Ui;

/// <summary>Rows of text in columns sized by weight; a header row only where a column has a header.</summary>
public sealed class Table : Grid
{
    readonly (string header, double weight, bool right)[] _columns;

    /// <summary>The columns whose text wraps; the others are cut short with an ellipsis.</summary>
    public int[] Wrap { get; set; } = [];

    public Table(params (string header, double weight, bool right)[] columns)
    {
        _columns = columns;
        foreach (var c in columns) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.weight, GridUnitType.Star) });
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color, string empty)
    {
        Children.Clear();
        RowDefinitions.Clear();
        if (_columns.Any(c => c.header != "")) Add(_columns.Select(c => c.header).ToArray(), (_, _) => Kit.Dim, -1, false);
        if (rows.Count == 0)
        {
            var none = Kit.T(empty, 13, Kit.Dim, wrap: true);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SetRow(none, RowDefinitions.Count - 1);
            SetColumnSpan(none, _columns.Length);
            Children.Add(none);
            return;
        }
        for (var r = 0; r < rows.Count; r++) Add(rows[r], color, r, RowDefinitions.Count > 0);
    }

    void Add(string[] cells, Func<int, int, Brush?>? color, int row, bool rule)
    {
        var at = RowDefinitions.Count;
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (rule)
        {
            var line = new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
            SetRow(line, at);
            SetColumnSpan(line, _columns.Length);
            Children.Add(line);
        }
        for (var c = 0; c < cells.Length && c < _columns.Length; c++)
        {
            var cell = Kit.T(cells[c], row < 0 ? 12 : 13, color?.Invoke(row, c) ?? Kit.Fg, row < 0, Wrap.Contains(c));
            cell.TextAlignment = _columns[c].right ? TextAlignment.Right : TextAlignment.Left;
            if (!Wrap.Contains(c)) cell.TextTrimming = TextTrimming.CharacterEllipsis;
            cell.Margin = new Thickness(0, 7, 12, 7);
            SetRow(cell, at);
            SetColumn(cell, c);
            Children.Add(cell);
        }
    }
}
