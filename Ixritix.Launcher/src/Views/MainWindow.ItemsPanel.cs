/*
 * Supplies a shared items-panel template for the main window that lays out items in a two-column
 * uniform grid.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Ixritix.Launcher.Work;
using Ixritix.Launcher.ViewModels;

namespace Ixritix.Launcher.Views;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Each build creates a new UniformGrid; with only Columns set, rows follow the item count, so
    /// 5 items give 3 rows.
    /// </summary>
    private static readonly FuncTemplate<Panel?> TwoColumnItemsPanel = new(() => new UniformGrid
    {
        Columns = 2
    });
}
