using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Taldabex.Controls;

/// <summary>Caixa de número inteiro com botões para subir e descer de um em um.</summary>
public partial class NumericSpinner : UserControl
{
    public NumericSpinner()
    {
        InitializeComponent();
    }

    public string Text
    {
        get => ValueBox.Text;
        set => ValueBox.Text = value;
    }

    public void SelectAll()
    {
        ValueBox.Focus();
        ValueBox.SelectAll();
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Step(1);

    private void Down_Click(object sender, RoutedEventArgs e) => Step(-1);

    /// <summary>Text that is not a number steps from 0.</summary>
    private void Step(int delta)
    {
        int.TryParse(ValueBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value);
        ValueBox.Text = (value + delta).ToString(CultureInfo.CurrentCulture);
    }
}
