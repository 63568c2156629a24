/*
 * Builds, in code, the visual tree for one server entry in a list and returns its outer border.
 * The tree binds to a per-row data context (the server item) through properties such as Name,
 * IsUp, Picked and the install flags. Its commands come from the hosting Window's own DataContext
 * through WindowCommand. The row button and the remove button pass the item itself as their
 * command parameter. Each call makes a fresh tree with its own name scope, so several rows can
 * coexist.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Ixritix.Launcher.Views;
    public sealed partial class MainWindow : Window
    {
        private static class ServerRow {
            // Server row: Avalonia.Controls.Border
            public static Control Build() {
                // Only the bottom edge is drawn, 1 pixel thick, so stacked rows are divided by
                // single lines.
                var root = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                // The brush follows the "Line" resource through an observable, so it updates when
                // that resource lookup changes instead of being read once.
                root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("Line"));
                // A separate scope per row keeps the three registered names (ServerName,
                // PlainHttpNote, RowCancel) from clashing between rows built by repeated calls.
                var nameScope = new NameScope();
                NameScope.SetNameScope(root, nameScope);

                // The whole row is one button, so a click anywhere on it that no inner button
                // takes runs SelectServerCommand.
                var pick = new Button { Classes = { "pick", "line" } };
                pick.BindClass("picked", new Binding("Picked"), null);
                // An empty Binding resolves to the DataContext itself, so the command receives the
                // server item rather than one of its properties.
                pick.Bind(Button.CommandParameterProperty, new Binding());
                pick.Bind(Button.CommandProperty, WindowCommand("SelectServerCommand"));
                root.Child = pick;

                // A Panel overlays its children, which lets the pickbar added at the end draw on
                // top of the grid line.
                var content = new Panel();
                pick.Content = content;

                // Six columns match the SetColumn calls below: 0 is a 10-pixel health dot, 1 is
                // the star-sized title, and 2 to 5 size to pilots, build, install and trash.
                var line = new Grid
                {
                    Classes = { "line" },
                    ColumnDefinitions = new ColumnDefinitions("10,*,Auto,Auto,Auto,Auto")
                };
                content.Children.Add(line);

                var health = new Ellipse
                {
                    Classes = { "health" },
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The two classes follow separate properties, so when neither IsUp nor IsDown is
                // true the dot carries neither class.
                health.BindClass("up", new Binding("IsUp"), null);
                health.BindClass("down", new Binding("IsDown"), null);
                line.Children.Add(health);

                var titleStack = new StackPanel
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The title sits in the star column, so it shrinks and trims before the auto-sized
                // columns are squeezed.
                Grid.SetColumn(titleStack, 1);
                line.Children.Add(titleStack);

                // The grid is left aligned with the name in a star column, so the note follows
                // right after a short name, and a long name trims instead of pushing the note out.
                var titleGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                titleStack.Children.Add(titleGrid);

                var serverName = new TextBlock
                {
                    Name = "ServerName",
                    Classes = { "strong" },
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                nameScope.Register("ServerName", serverName);
                serverName.Bind(TextBlock.TextProperty, new Binding("Name"));
                titleGrid.Children.Add(serverName);

                // The background's alpha byte is zero, so it is fully transparent but still
                // hit-testable, which lets the tooltip open anywhere in the box, not just on the
                // stroked glyph.
                var plainHttpNote = new Border
                {
                    Name = "PlainHttpNote",
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(plainHttpNote, 1);
                nameScope.Register("PlainHttpNote", plainHttpNote);
                // The note appears only when the item's PlainHttp is true.
                plainHttpNote.Bind(Visual.IsVisibleProperty, new Binding("PlainHttp"));
                ToolTip.SetTip(plainHttpNote, "Unprotected download");
                plainHttpNote.Child = new Path
                {
                    Classes = { "glyph", "amber" },
                    Width = 15,
                    Height = 15,
                    Data = Geometry.Parse("M4 7h8a1 1 0 0 1 1 1v5a1 1 0 0 1 -1 1h-8a1 1 0 0 1 -1 -1v-5a1 1 0 0 1 1 -1z M5.5 7V4.8a2.5 2.5 0 0 1 4.8 -1")
                };
                titleGrid.Children.Add(plainHttpNote);

                var address = new TextBlock
                {
                    Classes = { "secondary" },
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                address.Bind(TextBlock.TextProperty, new Binding("Address"));
                titleStack.Children.Add(address);

                // Column 2 overlays pilotCount and downText in one panel, and their opposite
                // visibility bindings pick which shows.
                var pilots = new Panel { Classes = { "pilots" } };
                Grid.SetColumn(pilots, 2);
                line.Children.Add(pilots);

                var pilotCount = new TextBlock
                {
                    Classes = { "secondary", "figure" },
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                pilotCount.Bind(TextBlock.TextProperty, new Binding("PilotsText"));
                // Player count and status text are bound to IsUp and its negation, so exactly
                // one of the two shows in the same panel.
                pilotCount.Bind(Visual.IsVisibleProperty, new Binding("IsUp"));
                pilots.Children.Add(pilotCount);

                var downText = new TextBlock
                {
                    Classes = { "down" },
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                downText.Bind(TextBlock.TextProperty, new Binding("HealthText"));
                // A leading "!" in the binding path negates the boolean, giving the opposite of
                // the pilotCount visibility.
                downText.Bind(Visual.IsVisibleProperty, new Binding("!IsUp"));
                pilots.Children.Add(downText);

                var build = new Panel { Classes = { "build" } };
                Grid.SetColumn(build, 3);
                line.Children.Add(build);

                var buildText = new TextBlock
                {
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Classes = { "figure" }
                };
                buildText.Bind(TextBlock.TextProperty, new Binding("BuildText"));
                // The build stays visible for a server that is not up, only dimmed.
                buildText.BindClass("dim", new Binding("!IsUp"), null);
                build.Children.Add(buildText);

                // Column 4 holds installState. Its five overlaid children (check mark, download
                // size, progress, "on this PC" and a dash) each bind visibility to their own item
                // flag. Nothing here makes those flags exclusive, so which of them show depends
                // entirely on the item.
                var install = new Panel { Classes = { "install" } };
                Grid.SetColumn(install, 4);
                line.Children.Add(install);

                var installState = new Panel();
                install.Children.Add(installState);

                var installed = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                // Shown when ShowsOnThisPc is true, with a green glyph beside the text.
                installed.Bind(Visual.IsVisibleProperty, new Binding("ShowsOnThisPc"));
                installed.Children.Add(new Path
                {
                    Classes = { "glyph", "green" },
                    StrokeThickness = 2.2,
                    Data = Geometry.Parse("M3 8.5l3.2 3.2L13 4.8")
                });
                installed.Children.Add(new TextBlock
                {
                    FontSize = 14,
                    Text = "On this PC",
                    VerticalAlignment = VerticalAlignment.Center
                });
                installState.Children.Add(installed);

                var download = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                // Shown when ShowsDownload is true, pairing a glyph with the size text from
                // DownloadText.
                download.Bind(Visual.IsVisibleProperty, new Binding("ShowsDownload"));
                download.Children.Add(new Path
                {
                    Classes = { "glyph", "text" },
                    StrokeThickness = 1.8,
                    Data = Geometry.Parse("M8 2.5v9M4 8l4 4 4-4M3 14h10")
                });
                var downloadSize = new TextBlock
                {
                    Classes = { "figure" },
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                downloadSize.Bind(TextBlock.TextProperty, new Binding("DownloadText"));
                download.Children.Add(downloadSize);
                installState.Children.Add(download);

                var progress = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2
                };
                // Shown when ShowsDownloading is true, with the percentage and a cancel button
                // side by side.
                progress.Bind(Visual.IsVisibleProperty, new Binding("ShowsDownloading"));
                var progressText = new TextBlock
                {
                    Classes = { "figure" },
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                progressText.Bind(TextBlock.TextProperty, new Binding("PercentText"));
                progress.Children.Add(progressText);

                // Unlike the row and remove buttons, no CommandParameter is bound here, so
                // CancelDownloadCommand is invoked with a null parameter.
                var rowCancel = new Button
                {
                    Name = "RowCancel",
                    Classes = { "icon" }
                };
                nameScope.Register("RowCancel", rowCancel);
                // The tooltip text comes from the item's CancelName rather than a fixed string.
                rowCancel.Bind(ToolTip.TipProperty, new Binding("CancelName"));
                rowCancel.Bind(Button.CommandProperty, WindowCommand("CancelDownloadCommand"));
                rowCancel.Content = new Path
                {
                    Classes = { "glyph" },
                    Data = Geometry.Parse("M4 4l8 8M12 4l-8 8")
                };
                progress.Children.Add(rowCancel);
                installState.Children.Add(progress);

                // This lowercase secondary text is a separate element from the checked "On this
                // PC" entry, and it is driven by KeptOnThisPc.
                var onThisPc = new TextBlock
                {
                    Classes = { "secondary" },
                    Text = "on this PC"
                };
                onThisPc.Bind(Visual.IsVisibleProperty, new Binding("KeptOnThisPc"));
                installState.Children.Add(onThisPc);

                var noInstall = new TextBlock
                {
                    Classes = { "secondary" },
                    Text = "—"
                };
                // The dash shows when ShowsNoPlace is true.
                noInstall.Bind(Visual.IsVisibleProperty, new Binding("ShowsNoPlace"));
                installState.Children.Add(noInstall);

                var trash = new Panel { Classes = { "trash" } };
                Grid.SetColumn(trash, 5);
                line.Children.Add(trash);

                // The remove button sits inside the row button's content, so it carries its own
                // command and parameter, again the item itself.
                var remove = new Button { Classes = { "icon" } };
                ToolTip.SetTip(remove, "Remove server");
                // The button is hidden, not disabled, when CanRemove is false, which leaves column
                // 5 empty for that row.
                remove.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
                remove.Bind(Button.CommandParameterProperty, new Binding());
                remove.Bind(Button.CommandProperty, WindowCommand("RemoveServerCommand"));
                remove.Content = new Path
                {
                    Classes = { "glyph" },
                    Data = Geometry.Parse("M2.5 4h11M6 4V2.5h4V4M4 4l.7 9.5h6.6L12 4M6.6 6.5v5M9.4 6.5v5")
                };
                trash.Children.Add(remove);

                // The pickbar is added last to the overlay panel, so it draws above the line grid
                // whenever Picked is true.
                var pickbar = new Border { Classes = { "pickbar" } };
                pickbar.Bind(Visual.IsVisibleProperty, new Binding("Picked"));
                content.Children.Add(pickbar);

                return root;
            }

            /// <summary>
            /// The path is prefixed with DataContext and resolved on the nearest ancestor Window,
            /// so the row's commands reach the window's view model instead of the server item. For
            /// example, "RemoveServerCommand" becomes the path "DataContext.RemoveServerCommand" on
            /// that Window. Until the row is attached under a Window, no ancestor is found and the
            /// command stays unset.
            /// </summary>
            private static Binding WindowCommand(string command) =>
                new Binding("DataContext." + command)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window)
                    }
                };
        }
    }
