/*
 * Shows the about dialog with the assembly version cut to three parts, or 1.0.0 when no version is
 * found, and the crash log path.
 */
using System.IO;
using System.Windows;

namespace Taldabex;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = "Versão " + (version?.ToString(3) ?? "1.0.0");
        // The path must match the one App.LogPath writes to.
        LogPathText.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlnoVio", "logs", "crash.log");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
