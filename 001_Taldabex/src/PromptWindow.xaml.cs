using System.Windows;

namespace Taldabex
{
    /// <summary>Caixa simples para pedir um texto ao usuário (ex.: nome de um preset).</summary>
    public partial class PromptWindow : Window
    {
        /// <summary>Texto digitado (sem espaços nas pontas).</summary>
        public string Value => InputBox.Text.Trim();

        public PromptWindow(string title, string prompt, string initial = "")
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            InputBox.Text = initial;
            // Done on Loaded so the box can take focus; selecting the text lets typing replace the
            // initial value.
            Loaded += (_, _) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only input keeps the dialog open, so Ask never returns an empty
            // string.
            if (string.IsNullOrWhiteSpace(Value)) { InputBox.Focus(); return; }
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        /// <summary>Mostra a caixa e devolve o texto digitado, ou null se cancelado.</summary>
        public static string? Ask(Window? owner, string title, string prompt, string initial = "")
        {
            var w = new PromptWindow(title, prompt, initial) { Owner = owner };
            // Any close other than OK gives null. The returned text is already trimmed.
            return w.ShowDialog() == true ? w.Value : null;
        }
    }
}
