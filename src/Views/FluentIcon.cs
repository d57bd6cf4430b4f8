using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Galvanor.Models;

namespace Galvanor.Views;

/// <summary>
/// Draws a FluentIcons glyph with the FluentSystemIcons font that holds it.
/// </summary>
public static class FluentIcon
{
    private static readonly FontFamily Regular = new("avares://Galvanor/Assets/Fonts#FluentSystemIcons-Regular");
    private static readonly FontFamily Filled = new("avares://Galvanor/Assets/Fonts#FluentSystemIcons-Filled");

    public static TextBlock Create(FluentIconSymbol symbol, double size, IBrush brush,
        FluentIconStyle style = FluentIconStyle.Regular, Thickness margin = default)
    {
        var glyph = FluentIcons.Get(symbol, style);
        return new TextBlock
        {
            Text = glyph.Text,
            FontFamily = glyph.Style == FluentIconStyle.Filled ? Filled : Regular,
            FontSize = size,
            LineHeight = size,
            Foreground = brush,
            Margin = margin,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>A hidden row of an error icon and its text; callers fill the text and show it.</summary>
    public static DockPanel ErrorRow(IBrush brush, out TextBlock text, Thickness margin)
    {
        var icon = Create(FluentIconSymbol.ErrorCircle, 16, brush, FluentIconStyle.Filled, new Thickness(0, 1, 8, 0));
        icon.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(icon, Dock.Left);
        text = new TextBlock { Foreground = brush, TextWrapping = TextWrapping.Wrap };
        return new DockPanel { Margin = margin, IsVisible = false, Children = { icon, text } };
    }

    /// <summary>Sets properties on a control inside an expression and returns it.</summary>
    public static T With<T>(this T control, Action<T> change) where T : Control
    {
        change(control);
        return control;
    }
}
