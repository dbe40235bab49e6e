using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Taldabex.Services;

/// <summary>
/// Textos da interface em pt-BR (como escritos), inglês ou espanhol. Cada janela é traduzida ao
/// carregar, a partir de uma tabela indexada pelo texto em português; textos definidos no código
/// passam por <see cref="T"/>.
/// </summary>
public static class LocalizationService
{
    private static string _language = "pt-BR";
    private static bool _windowsHooked;

    private static readonly Dictionary<string, (string En, string Es)> Table = new()
    {
        ["Carregando…"] = ("Loading…", "Cargando…"),
        ["Fechar"] = ("Close", "Cerrar"),
        ["Cancelar"] = ("Cancel", "Cancelar"),
        ["Adicionar"] = ("Add", "Agregar"),
        ["Abrir"] = ("Open", "Abrir"),
        ["Abrir projeto"] = ("Open project", "Abrir proyecto"),
        ["Sem pré-visualização"] = ("No preview", "Sin vista previa"),
        ["Não foi possível abrir:"] = ("Could not open:", "No se pudo abrir:"),
        ["Arquivos não encontrados:"] = ("Files not found:", "Archivos no encontrados:"),
    };

    public static void SetLanguage(string language)
    {
        _language = language is "en" or "es" ? language : "pt-BR";
        var culture = CultureInfo.GetCultureInfo(_language);
        Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        if (_language == "pt-BR" || _windowsHooked)
            return;
        _windowsHooked = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Translate((DependencyObject)sender)));
    }

    /// <summary>The text in the current language; a text the table lacks stays as written.</summary>
    public static string T(string text) =>
        _language != "pt-BR" && Table.TryGetValue(text, out var texts) ? (_language == "en" ? texts.En : texts.Es) : text;

    private static void Translate(DependencyObject element)
    {
        switch (element)
        {
            case Window window:
                window.Title = T(window.Title);
                break;
            case TextBlock block when T(block.Text) != block.Text:
                block.Text = T(block.Text);
                break;
            // Expanders, group boxes and tabs.
            case HeaderedContentControl headered when headered.Header is string header:
                headered.Header = T(header);
                break;
            // Buttons, labels, check boxes and combo items.
            case ContentControl control when control.Content is string content:
                control.Content = T(content);
                break;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            Translate(child);
    }
}
