/*
 * Asks for a number of copies. The text is read in the current culture, rounded and kept between 1
 * and 9999, and text that does not parse counts as 1.
 */
using System.Globalization;
using System.Windows;

namespace Taldabex;

public partial class CopyCountWindow : Window
{
    public int Count { get; private set; } = 1;

    public CopyCountWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => CountBox.SelectAll();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!double.TryParse(CountBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var value))
            value = 1;
        // For example, "2,6" in a comma-decimal culture gives 3, and 0 becomes 1.
        Count = Math.Clamp((int)Math.Round(value), 1, 9999);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
