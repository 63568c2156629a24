/*
 * Builds, in code, the data template for one server card in the main window's server list.
 * ServerCardTemplate calls BuildServerCard, which returns a Button whose content is a two-row
 * grid: a body with the name, chip and health lines, and a band with the pilot count and the
 * install or download state. Text and visibility bind to the card's own item. Both commands bind
 * through WindowBinding to the DataContext of the nearest ancestor Window instead. Two elements
 * are registered by name in the template's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Ixritix.Launcher.Views;

/// <summary>The pickable server card on the main window: name and "may break" chip, the health line, and a band
/// that shows the install state or the running download (progress, time left, cancel).</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Typed on object, so the template accepts any item type; each time a card is built,
    /// BuildServerCard receives the name scope the template provides.
    /// </summary>
    private static readonly FuncDataTemplate<object> ServerCardTemplate = new((_, scope) => BuildServerCard(scope));

    /// <summary>
    /// No Source is set, so the path resolves against the control's DataContext, which for a
    /// templated card is the server item.
    /// </summary>
    private static Binding ItemBinding(string path) => new(path);

    // commands live on the window's view model, not on the card's item
    private static Binding WindowBinding(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
    };

    /// <summary>
    /// Row 0 holds the name, chip and health lines; row 1 holds the band with pilots, install state
    /// and download progress. The overlays span both rows.
    /// </summary>
    private static Control BuildServerCard(INameScope scope)
    {
        // The right margin of 12 keeps neighbouring cards apart.
        var card = new Button { Margin = new Thickness(0, 0, 12, 0) };
        card.Classes.Add("pick");
        // The "picked" style class is on only while the item's Picked value is true.
        card.BindClass("picked", ItemBinding("Picked"), null);
        // A Binding with no path yields the DataContext itself, so SelectServerCommand receives
        // the card's item as its parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());
        card.Bind(Button.CommandProperty, WindowBinding("SelectServerCommand"));

        // The body takes the remaining height and the band sizes to its content at the bottom.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        card.Content = root;

        // ---- body: title row + health ----
        var body = new StackPanel { Spacing = 12 };
        body.Classes.Add("cardbody");
        root.Children.Add(body);

        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), HorizontalAlignment = HorizontalAlignment.Left };
        body.Children.Add(title);
        var name = new TextBlock
        {
            Name = "CardName", FontSize = 25, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        // Registered under the same string as its Name, so the element can be found by name in
        // this card's scope.
        scope.Register("CardName", name);
        name.Bind(TextBlock.TextProperty, ItemBinding("Name"));
        title.Children.Add(name);
        var chip = new Border { Margin = new Thickness(8, 0, 0, 0), Child = new TextBlock { Text = "MAY BREAK" } };
        Grid.SetColumn(chip, 1);
        chip.Classes.AddRange(new[] { "chip", "amber" });
        // The amber chip is visible only while the item's Unstable is true.
        chip.Bind(IsVisibleProperty, ItemBinding("Unstable"));
        title.Children.Add(chip);

        // The status sits in cell (0,0), the version in (0,1) and the address in (1,1), so (1,0)
        // stays empty and the address lines up under the version.
        var health = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        body.Children.Add(health);
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        status.Classes.Add("health");
        health.Children.Add(status);
        var dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
        dot.Classes.Add("health");
        // "up" and "down" come from separate flags, so if both are false the dot keeps only its
        // base "health" style.
        dot.BindClass("up", ItemBinding("IsUp"), null);
        dot.BindClass("down", ItemBinding("IsDown"), null);
        status.Children.Add(dot);
        var statusText = new TextBlock();
        statusText.Classes.Add("value");
        statusText.BindClass("down", ItemBinding("IsDown"), null);
        statusText.Bind(TextBlock.TextProperty, ItemBinding("HealthText"));
        status.Children.Add(statusText);
        var version = new TextBlock();
        Grid.SetColumn(version, 1);
        version.Classes.Add("value");
        // The "!" prefix negates the bound value, so the version is dimmed whenever IsUp is false.
        version.BindClass("dim", ItemBinding("!IsUp"), null);
        version.Bind(TextBlock.TextProperty, ItemBinding("BuildText"));
        health.Children.Add(version);
        var address = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetRow(address, 1); Grid.SetColumn(address, 1);
        address.Classes.Add("secondary");
        address.Bind(TextBlock.TextProperty, ItemBinding("Address"));
        health.Children.Add(address);

        // ---- band: pilots + install / download state ----
        var band = new Border();
        Grid.SetRow(band, 1);
        band.Classes.AddRange(new[] { "band", "cardband" });
        root.Children.Add(band);
        var bandGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        band.Child = bandGrid;

        // The pilot count sits in column 0, and the star column pushes the state views to the
        // right edge. Four panels share column 2 and occupy the same cell. The item's flags
        // ShowsOnThisPc, KeptOnThisPc, ShowsDownload and ShowsDownloading decide which of them is
        // visible.
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        bandGrid.Children.Add(line);
        var pilotCount = new TextBlock();
        pilotCount.Classes.AddRange(new[] { "strong", "figure" });
        pilotCount.BindClass("dim", ItemBinding("!IsUp"), null);
        pilotCount.Bind(TextBlock.TextProperty, ItemBinding("PilotsText"));
        line.Children.Add(pilotCount);

        var installed = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(installed, 2);
        installed.Bind(IsVisibleProperty, ItemBinding("ShowsOnThisPc"));
        line.Children.Add(installed);
        var check = new Path { StrokeThickness = 2.2, Data = Geometry.Parse("M3 8.5l3.2 3.2L13 4.8") };
        check.Classes.AddRange(new[] { "glyph", "green" });
        installed.Children.Add(check);
        var installedText = new TextBlock { Text = "On this PC" };
        installedText.Classes.Add("strong");
        installed.Children.Add(installedText);

        var localHint = new TextBlock { FontSize = 16, Text = "on this PC" };
        Grid.SetColumn(localHint, 2);
        localHint.Classes.Add("secondary");
        localHint.Bind(IsVisibleProperty, ItemBinding("KeptOnThisPc"));
        line.Children.Add(localHint);

        var download = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(download, 2);
        download.Bind(IsVisibleProperty, ItemBinding("ShowsDownload"));
        line.Children.Add(download);
        var arrow = new Path { StrokeThickness = 1.8, Data = Geometry.Parse("M8 2.5v9M4 8l4 4 4-4M3 14h10") };
        arrow.Classes.AddRange(new[] { "glyph", "text" });
        download.Children.Add(arrow);
        var downloadSize = new TextBlock();
        downloadSize.Classes.AddRange(new[] { "strong", "figure" });
        downloadSize.Bind(TextBlock.TextProperty, ItemBinding("DownloadText"));
        download.Children.Add(downloadSize);

        var progress = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(progress, 2);
        progress.Bind(IsVisibleProperty, ItemBinding("ShowsDownloading"));
        line.Children.Add(progress);
        var progressText = new TextBlock();
        progressText.Classes.AddRange(new[] { "strong", "figure" });
        progressText.Bind(TextBlock.TextProperty, ItemBinding("PercentText"));
        progress.Children.Add(progressText);
        var timeLeft = new TextBlock();
        timeLeft.Classes.AddRange(new[] { "secondary", "figure" });
        timeLeft.Bind(TextBlock.TextProperty, ItemBinding("TimeLeftText"));
        progress.Children.Add(timeLeft);
        var cancel = new Button();
        cancel.Classes.Add("icon");
        // The tooltip text comes from the item's CancelName.
        cancel.Bind(ToolTip.TipProperty, ItemBinding("CancelName"));
        // Only the command is bound and no CommandParameter is set, so CancelDownloadCommand runs
        // with a null parameter.
        cancel.Bind(Button.CommandProperty, WindowBinding("CancelDownloadCommand"));
        var cross = new Path { Data = Geometry.Parse("M4 4l8 8M12 4l-8 8") };
        cross.Classes.Add("glyph");
        cancel.Content = cross;
        progress.Children.Add(cancel);

        // TransferPercent is read on a 0 to 100 scale; the bar clamps values outside that range
        // rather than failing.
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Margin = new Thickness(0, 2, 0, 8) };
        // The bar sits in the band's second row, below the state line, and follows the same
        // ShowsDownloading flag as the percent and time-left panel.
        Grid.SetRow(bar, 1);
        bar.Bind(ProgressBar.ValueProperty, ItemBinding("TransferPercent"));
        bar.Bind(IsVisibleProperty, ItemBinding("ShowsDownloading"));
        bandGrid.Children.Add(bar);

        // ---- overlays: warning tape and pick bar ----
        var tape = new Border { Name = "CardTape" };
        // The overlays span both rows. Later Grid children draw above earlier ones, so the tape
        // covers the body and the band.
        Grid.SetRowSpan(tape, 2);
        scope.Register("CardTape", tape);
        tape.Classes.Add("tape");
        tape.Bind(IsVisibleProperty, ItemBinding("Unstable"));
        root.Children.Add(tape);

        // The pick bar is added last and is drawn above the tape; it shows while the item's Picked
        // is true.
        var pickBar = new Border();
        Grid.SetRowSpan(pickBar, 2);
        pickBar.Classes.Add("pickbar");
        pickBar.Bind(IsVisibleProperty, ItemBinding("Picked"));
        root.Children.Add(pickBar);

        // The Button is the root control the template produces for each item.
        return card;
    }
}
