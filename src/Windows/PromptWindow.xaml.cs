using System.Windows;
using System.Windows.Input;

namespace ScreenShotPro.Windows;

public partial class PromptWindow : Window
{
    /// <summary>
    /// Read after ShowDialog returns; it holds the box text whether the dialog was accepted or not.
    /// </summary>
    public string Value => ValueBox.Text;

    public PromptWindow(string title, string label, string initial, bool multiline)
    {
        InitializeComponent();
        Title = title;
        LabelText.Text = label;
        ValueBox.Text = initial ?? "";
        if (multiline)
        {
            ValueBox.AcceptsReturn = true;
            ValueBox.TextWrapping = TextWrapping.Wrap;
            ValueBox.Height = 120;
            ValueBox.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            // En varias líneas, Intro añade un salto y Ctrl+Intro acepta.
            ValueBox.PreviewKeyDown += (_, e) =>
            {
                // Marking the key handled keeps Ctrl+Enter from also inserting a line break, and
                // setting DialogResult closes the dialog.
                if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { DialogResult = true; e.Handled = true; }
            };
        }
        // Deferred to Loaded so focus lands once the box is shown, and typing then replaces the
        // initial text.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    /// <summary>
    /// Assigning DialogResult closes the modal window with a true result.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
