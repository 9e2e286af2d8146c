/*
 * Base window for the small modal forms: a scrolling vertical stack holds a title heading,
 * labelled controls, an error line and a right-aligned button row. Subclasses call Field and
 * Action in display order, then Finish once, so the error line and buttons land after every field.
 * An exception thrown by a button's handler becomes the error text instead of escaping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GallaLin;

internal class FormDialog : Window
{
    protected readonly StackPanel Fields = new() { Margin = new(20) };
    protected readonly TextBlock Error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 4) };
    protected readonly WrapPanel Actions = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) };

    public FormDialog(Window owner, string title, double width = 440)
    {
        UiTheme.Ensure();
        UseLayoutRounding = SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
        var hide = new Style(typeof(TextBlock));
        // Collapses the error line while its text is empty, so it takes no space until an action
        // fails.
        var hideWhenEmpty = new Trigger { Property = TextBlock.TextProperty, Value = "" };
        hideWhenEmpty.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        hide.Triggers.Add(hideWhenEmpty);
        Error.Style = hide;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("ru-RU");
        Owner = owner;
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        // Height follows content but is capped at the work area less 40 pixels, with 340 as the
        // floor; e.g. a 1040-pixel work area allows 1000.
        MaxHeight = Math.Max(340, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.White;
        FontFamily = UiTheme.BodyFont;
        FontSize = 15;
        Content = new ScrollViewer { Content = Fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Fields.Children.Add(new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap });
    }

    protected void Label(string title) =>
        Fields.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Muted"), FontSize = 12, Margin = new(0, 15, 0, 6) });

    protected T Field<T>(string label, T control) where T : Control
    {
        Label(label);
        // Gives the control the label text as its accessible name, since the label TextBlock is
        // not linked to it.
        System.Windows.Automation.AutomationProperties.SetName(control, label);
        Fields.Children.Add(control);
        return control;
    }

    protected Button Action(string label, Action clicked, bool primary = false)
    {
        // IsDefault on the primary button lets Enter trigger it.
        var button = new Button { Content = label, Padding = new(12, 7, 12, 7), Margin = new(4, 0, 0, 0), IsDefault = primary };
        if (primary) button.Style = (Style)FindResource("PrimaryButton");
        button.Click += (_, _) =>
        {
            try { clicked(); }
            catch (Exception error) { Error.Text = error.Message; }
        };
        Actions.Children.Add(button);
        return button;
    }

    protected void Finish()
    {
        Fields.Children.Add(Error);
        Fields.Children.Add(Actions);
    }

    /// <summary>
    /// PreviewKeyDown sees Escape before the focused control can handle it.
    /// </summary>
    protected void EscapeClose() => PreviewKeyDown += (_, e) =>
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    };
}
