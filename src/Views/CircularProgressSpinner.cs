using Avalonia.Controls;

[assembly: Avalonia.Metadata.XmlnsDefinition("https://github.com/avaloniaui", "Galvanor.Views")]

namespace Galvanor.Views;

/// <summary>An indeterminate progress bar drawn as App's spinning arc.</summary>
public sealed class CircularProgressSpinner : ProgressBar
{
    protected override Type StyleKeyOverride => typeof(ProgressBar);

    public CircularProgressSpinner() => Theme = App.CreateSpinnerTheme();
}
