/*
 * Builds a fixed-width dialog that cannot be resized and shows the message above a right-aligned
 * OK button, which closes the dialog.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Galvanor.Views;

/// <summary>A small window that shows one message and closes with OK.</summary>
public sealed class NoticeWindow : Window
{
    public NoticeWindow(string message, string title)
    {
        Title = title;
        Width = 440;
        // Only the height follows the message and the button. The width stays at 440.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 18, 0, 0) };
        ok.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new(24),
            Children = { new TextBlock { Text = message }, ok },
        };
    }
}
