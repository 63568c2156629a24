/*
 * Builds two control templates in code, each a Border around a ContentPresenter that shows the
 * templated control's Content. Both Borders take their background and border brush from the owning
 * control. The tab face adds the owner's padding and draws only a fixed bottom rule. The pick face
 * takes its full border shape from the owner and stretches its content. The template objects live
 * in static properties, and each application of a template builds a fresh face.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
namespace Ixritix.Launcher;
/// <summary>
/// The look of the launcher, including the shape of the controls themselves.
/// </summary>
public sealed partial class App : Application
{
    /// <summary>A tab's face: a rule under its content, which sits centred.</summary>
    public static IControlTemplate TabTemplate { get; } = new FuncControlTemplate(TabFace);
    /// <summary>A pick's face: a framed box its content fills.</summary>
    public static IControlTemplate PickTemplate { get; } = new FuncControlTemplate(PickFace);
    static Control TabFace(TemplatedControl owner, INameScope scope)
    {
        var face = new Border { Name = "TabFace" };
        // Registering the Border in the template's name scope makes it findable by name, for
        // instance from a style selector that reaches into the template.
        scope.Register("TabFace", face);
        face.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        face.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        // Left, top, right, bottom: only a 2-unit bottom edge draws, and the owner's own
        // BorderThickness has no effect on tabs.
        face.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 2), BindingPriority.Template);
        face.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        var content = new ContentPresenter();
        face.Child = content;
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // Centres the content vertically inside the padded Border; horizontal placement is left to
        // the presenter's defaults.
        content.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return face;
    }
    static Control PickFace(TemplatedControl owner, INameScope scope)
    {
        var face = new Border { Name = "PickFace" };
        scope.Register("PickFace", face);
        face.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        face.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        // Unlike the tab face, the thickness and corner radius here follow whatever the owner
        // sets.
        face.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        face.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        var content = new ContentPresenter();
        face.Child = content;
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // Stretch in both directions makes the content fill the framed box instead of sitting at
        // its natural size.
        content.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        content.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        return face;
    }
}
