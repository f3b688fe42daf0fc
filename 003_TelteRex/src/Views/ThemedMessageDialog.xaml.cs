/*
 * A themed, modal message box that supports only OK and Yes/No. The constructor checks the button
 * set, fills in the text, icon and icon brush, and builds the buttons in code with a preset
 * default result; Show opens it modally and returns that result. A button click records its own
 * result and sets DialogResult, which closes the window. Once the native window exists, the title
 * bar is themed from the Background brightness and is themed again whenever Background changes.
 */
using System;
using System.Windows;
using TelteRex.Helpers;

namespace TelteRex.Views
{
    public partial class ThemedMessageDialog : Window
    {
        private MessageBoxResult _result;
        /// <summary>
        /// Set in SourceInitialized so the title bar is themed only after the window's source
        /// exists.
        /// </summary>
        private bool _sourceReady;

        internal ThemedMessageDialog(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                case MessageBoxButton.YesNo:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(buttons));
            }

            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            // The window is kept 32 pixels inside the work area, with floors of 240 and 180; for
            // example, a 1920-wide work area gives MaxWidth 1888.
            MaxWidth = Math.Max(240, SystemParameters.WorkArea.Width - 32);
            MaxHeight = Math.Max(180, SystemParameters.WorkArea.Height - 32);

            var (icon, iconBrushKey) = image switch
            {
                MessageBoxImage.Error => ("\uE783", "SystemFillColorCriticalBrush"),
                MessageBoxImage.Warning => ("\uE7BA", "SystemFillColorCautionBrush"),
                MessageBoxImage.Question => ("\uE897", "SystemAccentBrush"),
                _ => ("\uE946", "SystemAccentBrush")
            };
            MessageIcon.Text = icon;
            // With no image the icon is hidden, even though the fallback glyph is still assigned.
            MessageIcon.Visibility = image == MessageBoxImage.None ? Visibility.Collapsed : Visibility.Visible;
            MessageIcon.SetResourceReference(ForegroundProperty, iconBrushKey);

            if (buttons == MessageBoxButton.YesNo)
            {
                // This preset is returned when the dialog closes without a button click, for
                // example from the title bar.
                _result = MessageBoxResult.No;
                AddButton("Common_Yes", "Yes", MessageBoxResult.Yes, false, false);
                // No is both the default and the cancel button, so Enter and Esc both answer No.
                AddButton("Common_No", "No", MessageBoxResult.No, true, true);
            }
            else
            {
                _result = MessageBoxResult.OK;
                AddButton("Common_OK", "OK", MessageBoxResult.OK, true, true);
            }
            SourceInitialized += (_, _) =>
            {
                _sourceReady = true;
                UpdateTitleBar();
            };
            // The last button added, No or OK, gets focus once the content has rendered.
            ContentRendered += (_, _) =>
                ((System.Windows.Controls.Button)DialogButtons.Children[^1]).Focus();
        }

        public static MessageBoxResult Show(
            Window? owner,
            string message,
            string title,
            MessageBoxButton buttons,
            MessageBoxImage image)
        {
            var dialog = new ThemedMessageDialog(message, title, buttons, image);
            // A hidden owner is not used; without a visible owner the dialog is centered on the
            // screen.
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
            return dialog._result;
        }

        private void AddButton(
            string key,
            string fallback,
            MessageBoxResult result,
            bool isDefault,
            bool isCancel)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = LocalizationResourceHelper.GetString(key, fallback),
                MinWidth = 90,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = isCancel,
                Tag = result
            };
            button.SetResourceReference(StyleProperty, "DefaultButtonStyle");
            button.Click += (_, _) =>
            {
                _result = result;
                // DialogResult is true for OK and Yes and false for No; setting it closes the
                // modal window.
                DialogResult = result == MessageBoxResult.OK ||
                               result == MessageBoxResult.Yes;
            };
            DialogButtons.Children.Add(button);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // A Background change after the source is ready themes the title bar again.
            if (e.Property == BackgroundProperty && _sourceReady) UpdateTitleBar();
        }

        private void UpdateTitleBar()
        {
            // Brushes that are not solid leave the title bar unchanged.
            if (Background is System.Windows.Media.SolidColorBrush bg)
            {
                WindowsThemeHelper.SetTitleBarTheme(
                    this,
                    bg.Color.R + bg.Color.G + bg.Color.B < 384);
            }
        }
    }
}
