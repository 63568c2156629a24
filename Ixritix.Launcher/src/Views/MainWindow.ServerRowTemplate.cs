/*
 * Supplies an Avalonia data template that renders ServerRowViewModel items as ServerRow controls.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Ixritix.Launcher.ViewModels;

namespace Ixritix.Launcher.Views;

public sealed partial class MainWindow : Window
{
    private static DataTemplate CreateServerRowTemplate()
    {
        // The content factory ignores its service provider and, each time the template is built,
        // returns a new ServerRow tree with its own NameScope, so element names never clash
        // between rows.
        return new DataTemplate
        {
            DataType = typeof(ServerRowViewModel),
            Content = (Func<IServiceProvider, object>)(_ =>
                new TemplateResult<Control>(ServerRow.Build(), new NameScope()))
        };
    }
}
