using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaLor.Services;

namespace BridaLor.Vision;

/// <summary>
/// Puts a theme's text, positive and negative colours into an overlay window's resources, where
/// its XAML and code look them up.
/// </summary>
public static class VisionOverlayThemeResources
{
    public static void Apply(Window window, VisionThemeSettings theme, VisionWidgetSettings widget)
    {
        window.Resources["VisionTextBrush"] = Brush(theme.TextColor, Colors.White);
        window.Resources["VisionPositiveBrush"] = Brush(theme.PositiveColor, Color.FromRgb(0x4E, 0xD6, 0x9C));
        window.Resources["VisionNegativeBrush"] = Brush(theme.NegativeColor, Color.FromRgb(0xFF, 0x5C, 0x68));
    }

    private static SolidColorBrush Brush(string value, Color fallback)
    {
        Color color;
        try { color = (Color)ColorConverter.ConvertFromString(value); }
        catch (FormatException) { color = fallback; }
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// The overlay fonts: a family by name, with the system UI font behind it where it is missing.
/// </summary>
public static class VisionFontCatalog
{
    public static FontFamily Create(string name) => new(string.IsNullOrWhiteSpace(name) ? "Oxanium, Segoe UI" : name + ", Segoe UI");
}

/// <summary>
/// The Vision page's German texts in the chosen language, through the module's German-to-English
/// table.
/// </summary>
public static class VisionUiTranslator
{
    public static string Translate(string text) => LocalizationService.CurrentLanguage == "en" ? Calnevo.Localization.ModuleLanguage.Text(text) : text;

    /// <summary>Translates the texts, contents, headers and tool tips of an element and all below it.</summary>
    public static void Apply(DependencyObject root)
    {
        switch (root)
        {
            case TextBlock text when text.Inlines.Count <= 1:
                text.Text = Translate(text.Text);
                break;
            case HeaderedContentControl headered when headered.Header is string header:
                headered.Header = Translate(header);
                break;
            case ContentControl content when content.Content is string value:
                content.Content = Translate(value);
                break;
        }

        if (root is FrameworkElement { ToolTip: string tip } element)
        {
            element.ToolTip = Translate(tip);
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            Apply(child);
        }
    }
}
