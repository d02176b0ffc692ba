// Stand-in for WPF-UI's plain controls and enums that ElbeRen uses: Button (with Appearance), TextBox,
// SplitButton, MenuItem, InfoBarSeverity and ControlAppearance. Each derives from the WPF control of the
// same role.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Common;

namespace Wpf.Ui.Common
{
    /// <summary>How a button is coloured.</summary>
    public enum ControlAppearance
    {
        Secondary,
        Primary
    }
}

namespace Wpf.Ui.Controls
{
    /// <summary>The kind of a message: it picks the colour the pages give it.</summary>
    public enum InfoBarSeverity
    {
        Informational,
        Success,
        Error
    }

    /// <summary>A button; Appearance="Primary" gives it the accent colour.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, OnAppearanceChanged));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            if ((ControlAppearance)e.NewValue == ControlAppearance.Primary)
            {
                button.Background = SystemColors.HighlightBrush;
                button.Foreground = SystemColors.HighlightTextBrush;
            }
            else
            {
                button.ClearValue(BackgroundProperty);
                button.ClearValue(ForegroundProperty);
            }
        }
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
    }

    public class SplitButton : System.Windows.Controls.Button
    {
    }

    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }
}
