using System.Windows;

namespace Taldabex
{
    /// <summary>Tela inicial exibida enquanto o programa é iniciado.</summary>
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// No logic here; only builds the XAML-defined content.
        /// </summary>
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
