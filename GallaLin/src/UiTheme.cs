/*
 * Holds the app's shared look: interface and note fonts loaded from embedded assets through pack
 * URIs, font sizes and line heights, editor padding and ink colour. Ensure merges the controls
 * theme dictionary into the application resources, skipping the merge if the theme key is already
 * present. Label builds a horizontal icon-plus-text row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GallaLin;

internal static class UiTheme
{
    public const string InterfaceFont = "/GallaLin;component/Assets/Fonts/#Inter";
    /// <summary>
    /// The pack application base URI plus a component path ending in `#Family` selects that font
    /// family from the embedded font files.
    /// </summary>
    public static readonly FontFamily BodyFont = new(new Uri("pack://application:,,,/"), InterfaceFont);
    public static readonly FontFamily CodeFont = new("Consolas");
    public static readonly FontFamily NoteFont = new(new Uri("pack://application:,,,/"), "/GallaLin;component/Assets/Fonts/#Source Code Pro");
    public const double NoteFontSize = 15;
    public const double NoteLineHeight = 24;
    public const double EditorFontSize = 14;
    public const double CodeFontSize = 13;
    public const double EditorLineHeight = 22.4;
    /// <summary>
    /// This is 13 × 1.6 = 20.8.
    /// </summary>
    public const double CodeLineHeight = CodeFontSize * 1.6;
    public static readonly Thickness EditorPadding = new(13, 12, 13, 12);
    /// <summary>
    /// One brush instance is shared by every user of EditorInk.
    /// </summary>
    public static readonly Brush EditorInk = new SolidColorBrush(Color.FromRgb(43, 53, 70));

    public static void Ensure()
    {
        // The "GallaLinTheme" key is expected to come from the merged dictionary, so its presence
        // means the controls theme is already loaded and is not merged twice.
        if (Application.Current.Resources.Contains("GallaLinTheme")) return;
        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/GallaLin;component/Themes/Controls.xaml", UriKind.Relative)
        });
    }

    /// <summary>
    /// The icon is a size × size square with an 8-unit gap before the text; the default size is 19.
    /// </summary>
    public static StackPanel Label(string icon, string text, double size = 19)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Icon { Kind = icon, Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0) });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }
}
