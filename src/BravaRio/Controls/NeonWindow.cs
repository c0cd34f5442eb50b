using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BravaRio.Controls;

/// <summary>
/// The themed dialog window: sized to its content, with colours and font from the active theme and
/// a padded frame, so derived windows only set their Title and Content.
/// </summary>
public class NeonWindow : Window
{
    // Window's own template has no padding.
    private static readonly ControlTemplate Frame = CreateTemplate();

    public NeonWindow()
    {
        Template = Frame;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "Bg1");
        SetResourceReference(ForegroundProperty, "Text");
        SetResourceReference(FontFamilyProperty, "UiFont");
    }

    private static ControlTemplate CreateTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new Thickness(22, 18, 22, 18));
        var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
        adorner.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        border.AppendChild(adorner);
        var template = new ControlTemplate(typeof(Window)) { VisualTree = border };
        template.Seal();
        return template;
    }
}
