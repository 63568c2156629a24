using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Ixritix.Distribution;

using AvaloniaApplication = Avalonia.Application;

namespace Ixritix.Launcher.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Each list gets the template built in code for its rows.
        ServerCards.ItemTemplate = ServerCardTemplate;
        HostServers.ItemTemplate = AddedServers.ItemTemplate = CreateServerRowTemplate();
        TestPilots.ItemTemplate = TestPilotTemplate;
#if DEBUG
        this.AttachDevTools();
#endif
        SizeChanged += (_, e) => Fit(e.NewSize.Width);
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        // Tunnel routing lets the window see Enter before the text box handles it, so Enter in a
        // form field can run the matching command.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    internal static bool InIxritixHost() =>
        Environment.GetEnvironmentVariable("IS_IXRITIX_HOST") is "1" or "true"
        && Environment.GetEnvironmentVariable("UIDRIVEN") != "noupdate";
}
