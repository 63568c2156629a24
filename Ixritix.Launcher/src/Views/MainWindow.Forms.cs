/*
 * Builds each test-pilot row in code and gives the server form Enter-key handling. A row stacks
 * two parts: a grid holding the name box and a remove button, and below it a refusal line bound to
 * the item's Refusal and shown by its ShowsRefusal. Key handling reacts only to Enter from the
 * NewServer box, and only when the window's DataContext is a MainViewModel. It then runs
 * AddServerCommand and marks the key handled.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Ixritix.Distribution;
using Ixritix.Launcher.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Ixritix.Launcher.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>One test pilot in the list: the name, a button to remove it, and why it was refused.</summary>
    public static IDataTemplate TestPilotTemplate { get; } =
        new FuncDataTemplate<object>((_, scope) => BuildTestPilotRow(scope));

    /// <summary>
    /// Moves focus into the server field and puts the caret after any existing text, so typing
    /// appends to it; null text puts the caret at 0.
    /// </summary>
    public void FocusServerInput()
    {
        NewServer.Focus();
        NewServer.CaretIndex = NewServer.Text?.Length ?? 0;
    }

    private static Control BuildTestPilotRow(INameScope scope)
    {
        var name = new TextBox
        {
            Name = "TestPilotName",
            Watermark = "Pilot name",
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        scope.Register("TestPilotName", name);
        name.Bind(TextBox.TextProperty, new Binding("Name"));

        var remove = new Button
        {
            Classes = { "icon" },
            Content = new Path
            {
                Classes = { "glyph" },
                Data = Geometry.Parse("M2.5 4h11M6 4V2.5h4V4M4 4l.7 9.5h6.6L12 4M6.6 6.5v5M9.4 6.5v5"),
            },
        };
        Grid.SetColumn(remove, 2);
        ToolTip.SetTip(remove, "Remove pilot");
        // An empty binding passes the row's own data item as the parameter, so the command knows
        // which pilot to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        // The row's DataContext is the pilot item, so the command is looked up on the DataContext
        // of the nearest ancestor Window instead.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveTestPilotCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });

        // Three columns: the name takes the remaining width, then a 6-pixel gap, then a 30-pixel
        // column for the button.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,30") };
        row.Children.Add(name);
        row.Children.Add(remove);

        var refusal = new TextBlock { Classes = { "refusal" } };
        refusal.Bind(TextBlock.TextProperty, new Binding("Refusal"));
        refusal.Bind(Visual.IsVisibleProperty, new Binding("ShowsRefusal"));

        var panel = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 0),
            Spacing = 4,
        };
        panel.Children.Add(row);
        panel.Children.Add(refusal);
        return panel;
    }

    /// <summary>Keyboard support for the server form.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (VisualRoot is not Window { DataContext: MainViewModel vm } || e.Key != Key.Enter)
        {
            return;
        }

        switch (e.Source as Control)
        {
            // Enter in the server field adds the server.
            case TextBox { Name: "NewServer" }:
                vm.AddServerCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }
}
