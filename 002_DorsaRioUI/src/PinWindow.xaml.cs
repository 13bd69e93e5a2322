/*
 * Shows the given prompt and, once OK is pressed, exposes the password box's text through
 * EnteredPin.
 */
using System.Windows;

namespace DorsaRio.UI;

public partial class PinWindow : Window
{
    public string EnteredPin { get; private set; } = "";

    public PinWindow(string promptText)
    {
        InitializeComponent();

        ThemeMode = ThemeMode.System;
        PromptText.Text = promptText;

        // Focus waits for Loaded, because the password box cannot take keyboard focus before the
        // window is shown.
        Loaded += (s, e) => PinBox.Focus();
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        EnteredPin = PinBox.Password;
        DialogResult = true;
    }
}
