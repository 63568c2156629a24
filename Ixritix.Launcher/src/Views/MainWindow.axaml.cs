/*
 * Adapts the window to its width: below 860 it sets the "narrow" style class and shrinks two
 * grids' third column from 320 to 284.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ixritix.Launcher.Views;

public sealed partial class MainWindow : Window
{
    private void Fit(double width)
    {
        bool narrow = width < 860;

        Classes.Set("narrow", narrow);

        // Missing grids are skipped; each found grid must define at least three columns.
        foreach (string name in new[] { "PlayMain", "HostMain" })
            if (this.FindControl<Grid>(name) is { } g)
                g.ColumnDefinitions[2].Width = new GridLength(narrow ? 284 : 320);
    }
}
