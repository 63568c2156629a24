/*
 * Builds the application's shared palette once at startup, after loading the XAML. It first reads
 * color resources that the XAML defines and wraps each in a brush under a shorter key. It adds
 * brushes from literal ARGB values, a striped brush and font families. Finally it points control
 * resource keys at those brushes. The order is fixed: the XAML load must come first so the color
 * keys exist, and the brushes must exist before the control keys look them up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Ixritix.Launcher;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        // Loads the XAML resources, including every "...Color" key read below; calling
        // FindResource before this would find none of them.
        AvaloniaXamlLoader.Load(this);
        // Each unboxing cast assumes the key resolves to a Color; if FindResource returns null for
        // a missing key, the cast throws at startup.
        Resources["Desk"] = new SolidColorBrush((Color)this.FindResource("DeskColor")!);
        Resources["Win"] = new SolidColorBrush((Color)this.FindResource("WinColor")!);
        Resources["Head"] = new SolidColorBrush((Color)this.FindResource("HeadColor")!);
        Resources["Edge"] = new SolidColorBrush((Color)this.FindResource("EdgeColor")!);
        Resources["EdgeFocus"] = new SolidColorBrush((Color)this.FindResource("EdgeFocusColor")!);
        Resources["Line"] = new SolidColorBrush((Color)this.FindResource("LineColor")!);
        Resources["Hover"] = new SolidColorBrush((Color)this.FindResource("HoverColor")!);
        Resources["Sel"] = new SolidColorBrush((Color)this.FindResource("SelColor")!);
        Resources["Text"] = new SolidColorBrush((Color)this.FindResource("TextColor")!);
        Resources["Text2"] = new SolidColorBrush((Color)this.FindResource("Text2Color")!);
        Resources["TextReason"] = new SolidColorBrush((Color)this.FindResource("TextReasonColor")!);
        Resources["Accent"] = new SolidColorBrush((Color)this.FindResource("AccentColor")!);
        // Color.FromUInt32 reads the value as ARGB with alpha in the top byte, so these two
        // brushes are fully opaque and have no XAML color behind them.
        Resources["Link"] = new SolidColorBrush(Color.FromUInt32(0xFF7ADBE8u));
        Resources["Title"] = new SolidColorBrush(Color.FromUInt32(0xFF3FB7C7u));
        Resources["Amber"] = new SolidColorBrush((Color)this.FindResource("AmberColor")!);
        Resources["Green"] = new SolidColorBrush((Color)this.FindResource("GreenColor")!);
        Resources["Red"] = new SolidColorBrush((Color)this.FindResource("RedColor")!);
        // The washes and shades below use a low alpha byte, so they tint whatever is drawn beneath
        // them instead of covering it.
        Resources["HoverWash"] = new SolidColorBrush(Color.FromUInt32(0x14FFFFFFu));
        Resources["Muted"] = new SolidColorBrush(Color.FromUInt32(0xFF98A4B0u));
        Resources["Shade"] = new SolidColorBrush(Color.FromUInt32(0x47000000u));
        Resources["ShadeSoft"] = new SolidColorBrush(Color.FromUInt32(0x3D000000u));
        Resources["FaintWash"] = new SolidColorBrush(Color.FromUInt32(0x08FFFFFFu));
        Resources["AmberWash"] = new SolidColorBrush(Color.FromUInt32(0x24F0B45Cu));
        Resources["GreenWash"] = new SolidColorBrush(Color.FromUInt32(0x216FD98Cu));
        Resources["SlateWash"] = new SolidColorBrush(Color.FromUInt32(0x248A96A3u));

        // Duplicate stops at offset 0.5 make a hard edge with no blend between the two colors.
        // With Repeat spread, the pattern restarts every 9.9 absolute units along the diagonal,
        // for example switching color at (4.95, 4.95), which yields diagonal stripes.
        Resources["HazardStripes"] = new LinearGradientBrush
        {
            SpreadMethod = GradientSpreadMethod.Repeat,
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(9.9, 9.9, RelativeUnit.Absolute),
            GradientStops =
            {
                new GradientStop { Color = Color.FromUInt32(0xFFF0B45Cu), Offset = 0.0 },
                new GradientStop { Color = Color.FromUInt32(0xFFF0B45Cu), Offset = 0.5 },
                new GradientStop { Color = Color.FromUInt32(0xFF2A2113u), Offset = 0.5 },
                new GradientStop { Color = Color.FromUInt32(0xFF2A2113u), Offset = 1.0 },
            },
        };

        // In the font URI, the part after '#' is the family name and the part before it is the
        // asset folder.
        Resources["FontBody"] = new FontFamily("avares://FoundersReachLauncher/Assets/Fonts#Fira Sans Condensed");
        Resources["FontEmphasis"] = new FontFamily("avares://FoundersReachLauncher/Assets/Fonts#Fira Sans Condensed");

        // These lookups return the brushes stored above, so each control key shares the same brush
        // object as its palette key.
        Resources["ButtonBackground"] = this.FindResource("Head");
        Resources["ButtonBackgroundPointerOver"] = this.FindResource("Hover");
        Resources["ButtonBackgroundPressed"] = this.FindResource("Sel");
        Resources["ButtonBackgroundDisabled"] = this.FindResource("Head");
        Resources["ButtonForeground"] = this.FindResource("Text");
        Resources["ButtonForegroundPointerOver"] = this.FindResource("Text");
        Resources["ButtonForegroundPressed"] = this.FindResource("Text");
        // Disabled states reuse the palette's dimmer text and line brushes instead of adding new
        // ones.
        Resources["ButtonForegroundDisabled"] = this.FindResource("TextReason");
        Resources["ButtonBorderBrush"] = this.FindResource("Edge");
        Resources["ButtonBorderBrushPointerOver"] = this.FindResource("EdgeFocus");
        Resources["ButtonBorderBrushPressed"] = this.FindResource("EdgeFocus");
        Resources["ButtonBorderBrushDisabled"] = this.FindResource("Line");
        Resources["TextControlBackground"] = this.FindResource("Desk");
        Resources["TextControlBackgroundPointerOver"] = this.FindResource("Desk");
        Resources["TextControlBackgroundFocused"] = this.FindResource("Desk");
        Resources["TextControlBackgroundDisabled"] = this.FindResource("Head");
        Resources["TextControlForeground"] = this.FindResource("Text");
        Resources["TextControlForegroundPointerOver"] = this.FindResource("Text");
        Resources["TextControlForegroundFocused"] = this.FindResource("Text");
        Resources["TextControlForegroundDisabled"] = this.FindResource("TextReason");
        Resources["TextControlBorderBrush"] = this.FindResource("Edge");
        Resources["TextControlBorderBrushPointerOver"] = this.FindResource("EdgeFocus");
        // Only the focused text border takes the accent brush; the other text-control states stay
        // on the neutral edge brushes.
        Resources["TextControlBorderBrushFocused"] = this.FindResource("Accent");
        Resources["TextControlBorderBrushDisabled"] = this.FindResource("Line");
        Resources["TextControlPlaceholderForeground"] = this.FindResource("TextReason");
        Resources["TextControlPlaceholderForegroundPointerOver"] = this.FindResource("TextReason");
        Resources["TextControlPlaceholderForegroundFocused"] = this.FindResource("TextReason");
        Resources["TextControlPlaceholderForegroundDisabled"] = this.FindResource("TextReason");
        Resources["TextControlSelectionHighlightColor"] = this.FindResource("Sel");
        Resources["TextControlButtonForeground"] = this.FindResource("Text");
        Resources["TextControlButtonForegroundPointerOver"] = this.FindResource("Text");

        // Called only after every resource above has been stored.
        base.Initialize();
    }
}
