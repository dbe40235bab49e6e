/*
 * Translates the user interface into English or Spanish, with Portuguese as the source language.
 * SetLanguage picks the language, sets the UI culture and, once a non-Portuguese language is
 * chosen, registers a class handler on every Window's Loaded event. That handler walks the
 * window's logical tree and swaps each Portuguese text it recognises for its translation. Code
 * that builds texts itself calls T, which does the same lookup. The language is kept in a static
 * field, so windows loaded later are translated with whatever language was set last.
 */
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
    /// <summary>
    /// Only "pt-BR", "en" or "es" is ever stored here, because SetLanguage maps anything else to
    /// "pt-BR".
    /// </summary>
    private static string _language = "pt-BR";
    /// <summary>
    /// Set once the Loaded class handler is registered, so later calls to SetLanguage never
    /// register a second handler.
    /// </summary>
    private static bool _windowsHooked;

    /// <summary>
    /// Keys are the Portuguese texts exactly as they appear in the windows, including the single
    /// "…" character and any trailing colon. The lookup is ordinal and case-sensitive, so "Abrir
    /// projeto..." with three dots or "fechar" in lower case does not match and stays untranslated.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Es)> Table = new()
    {
        ["Carregando…"] = ("Loading…", "Cargando…"),
        ["Fechar"] = ("Close", "Cerrar"),
        ["Sobre"] = ("About", "Acerca de"),
        ["Cancelar"] = ("Cancel", "Cancelar"),
        ["Adicionar"] = ("Add", "Agregar"),
        ["Abrir"] = ("Open", "Abrir"),
        ["Abrir projeto"] = ("Open project", "Abrir proyecto"),
        ["Sem pré-visualização"] = ("No preview", "Sin vista previa"),
        ["Não foi possível abrir:"] = ("Could not open:", "No se pudo abrir:"),
        ["Arquivos não encontrados:"] = ("Files not found:", "Archivos no encontrados:"),
        ["Adicionar arquivos…"] = ("Add files…", "Agregar archivos…"),
        ["Abrir projeto…"] = ("Open project…", "Abrir proyecto…"),
        ["Salvar projeto…"] = ("Save project…", "Guardar proyecto…"),
        ["Organizar"] = ("Arrange", "Organizar"),
        ["Exportar PDF…"] = ("Export PDF…", "Exportar PDF…"),
        ["Exportar corte (SVG)…"] = ("Export cut (SVG)…", "Exportar corte (SVG)…"),
        ["Imprimir"] = ("Print", "Imprimir"),
        ["Mídia"] = ("Media", "Medio"),
        ["Tamanho"] = ("Size", "Tamaño"),
        ["Largura (cm)"] = ("Width (cm)", "Ancho (cm)"),
        ["Comprimento (cm)"] = ("Length (cm)", "Largo (cm)"),
        ["Margem (mm)"] = ("Margin (mm)", "Margen (mm)"),
        ["Aplicar"] = ("Apply", "Aplicar"),
        ["Modo"] = ("Mode", "Modo"),
        ["RIP por arquivo"] = ("RIP per file", "RIP por archivo"),
        ["Montagem conjunta"] = ("Joint layout", "Montaje conjunto"),
        ["Girar para caber na largura"] = ("Rotate to fit the width", "Girar para caber en el ancho"),
        ["Reduzir para caber na largura"] = ("Shrink to fit the width", "Reducir para caber en el ancho"),
        ["Centralizar na mídia"] = ("Center on the media", "Centrar en el medio"),
        ["Comprimento automático"] = ("Automatic length", "Largo automático"),
        ["Item"] = ("Item", "Elemento"),
        ["Nenhum item selecionado"] = ("No item selected", "Ningún elemento seleccionado"),
        ["DPI efetivo"] = ("Effective DPI", "DPI efectivo"),
        ["Altura (cm)"] = ("Height (cm)", "Alto (cm)"),
        ["Manter proporção"] = ("Keep aspect ratio", "Mantener proporción"),
        ["Escala (%)"] = ("Scale (%)", "Escala (%)"),
        ["Rotação (graus)"] = ("Rotation (degrees)", "Rotación (grados)"),
        ["Espelhar na horizontal"] = ("Mirror horizontally", "Reflejar horizontalmente"),
        ["Espelhar na vertical"] = ("Mirror vertically", "Reflejar verticalmente"),
        ["Quantidade para imprimir"] = ("Quantity to print", "Cantidad a imprimir"),
        ["Tamanho da peça"] = ("Garment size", "Talla de la prenda"),
        ["Cliente"] = ("Customer", "Cliente"),
        ["Número"] = ("Number", "Número"),
        ["Adicionar cópias…"] = ("Add copies…", "Agregar copias…"),
        ["Adicionar cópias"] = ("Add copies", "Agregar copias"),
        ["Impressora"] = ("Printer", "Impresora"),
        ["Mídia padrão"] = ("Default media", "Medio predeterminado"),
        ["margem"] = ("margin", "margen"),
        ["(sem dados de mídia)"] = ("(no media data)", "(sin datos de medio)"),
        ["Tipo de mídia"] = ("Media type", "Tipo de medio"),
        ["Cor"] = ("Color", "Color"),
        ["Cortar após imprimir"] = ("Cut after printing", "Cortar después de imprimir"),
        ["Gerenciamento de cor (ICC)"] = ("Color management (ICC)", "Gestión de color (ICC)"),
        ["Perfil ICC"] = ("ICC profile", "Perfil ICC"),
        ["Importar perfil…"] = ("Import profile…", "Importar perfil…"),
        ["Perfis ICC"] = ("ICC profiles", "Perfiles ICC"),
        ["Intenção de renderização"] = ("Rendering intent", "Intención de representación"),
        ["Compensação de ponto preto"] = ("Black point compensation", "Compensación de punto negro"),
        ["Usar este perfil para esta impressora, mídia e cor"] = ("Use this profile for this printer, media and color", "Usar este perfil para esta impresora, medio y color"),
        ["Perfil associado à impressora, mídia e cor."] = ("Profile assigned to the printer, media and color.", "Perfil asignado a la impresora, medio y color."),
        ["Presets"] = ("Presets", "Preajustes"),
        ["Salvar preset…"] = ("Save preset…", "Guardar preajuste…"),
        ["Salvar preset"] = ("Save preset", "Guardar preajuste"),
        ["Nome do preset:"] = ("Preset name:", "Nombre del preajuste:"),
        ["Excluir"] = ("Delete", "Eliminar"),
        ["Corte"] = ("Cut", "Corte"),
        ["Marcas de registro"] = ("Registration marks", "Marcas de registro"),
        ["Contornos de corte"] = ("Cut contours", "Contornos de corte"),
        ["Tamanho da marca (mm)"] = ("Mark size (mm)", "Tamaño de la marca (mm)"),
        ["Espaçamento X (mm)"] = ("Spacing X (mm)", "Espaciado X (mm)"),
        ["Espaçamento Y (mm)"] = ("Spacing Y (mm)", "Espaciado Y (mm)"),
        ["Modelo da marca"] = ("Mark style", "Modelo de marca"),
        ["Cantoneiras em três cantos"] = ("Brackets on three corners", "Escuadras en tres esquinas"),
        ["Quadrado cheio"] = ("Filled square", "Cuadrado relleno"),
        ["Quadrado vazado"] = ("Outlined square", "Cuadrado hueco"),
        ["Mira"] = ("Crosshair", "Mira"),
        ["Cantoneiras em L"] = ("L brackets", "Escuadras en L"),
        ["Afastamento do contorno (mm)"] = ("Contour offset (mm)", "Desplazamiento del contorno (mm)"),
        ["Imagens e PDF"] = ("Images and PDF", "Imágenes y PDF"),
        ["Projetos"] = ("Projects", "Proyectos"),
        ["Projeto"] = ("Project", "Proyecto"),
        ["Projeto salvo:"] = ("Project saved:", "Proyecto guardado:"),
        ["PDF exportado:"] = ("PDF exported:", "PDF exportado:"),
        ["Arquivo de corte exportado:"] = ("Cut file exported:", "Archivo de corte exportado:"),
        ["Falha ao exportar:"] = ("Export failed:", "Error al exportar:"),
        ["Falha ao imprimir:"] = ("Printing failed:", "Error al imprimir:"),
        ["Escolha uma impressora e adicione arquivos."] = ("Choose a printer and add files.", "Elija una impresora y agregue archivos."),
        ["Nada foi enviado para impressão."] = ("Nothing was sent to print.", "No se envió nada a imprimir."),
        ["Enviado para impressão."] = ("Sent to print.", "Enviado a imprimir."),
        ["Enviado para impressão, com corte ao final."] = ("Sent to print, with a cut at the end.", "Enviado a imprimir, con corte al final."),
        ["Enviado para impressão; a impressora não aceitou o corte."] = ("Sent to print; the printer did not accept the cut.", "Enviado a imprimir; la impresora no aceptó el corte."),
    };

    /// <summary>
    /// Any value other than exactly "en" or "es" falls back to "pt-BR". For example, "fr" and
    /// "en-US" both give Portuguese.
    /// </summary>
    public static void SetLanguage(string language)
    {
        _language = language is "en" or "es" ? language : "pt-BR";
        var culture = CultureInfo.GetCultureInfo(_language);
        // Sets the culture on the calling thread and as the default for threads created
        // afterwards, so resources and formatting that follow CurrentUICulture agree with the
        // table.
        Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Portuguese needs no handler because the windows are already written in it. A handler
        // that is already registered needs nothing more, since Translate reads the current
        // language on each call.
        if (_language == "pt-BR" || _windowsHooked)
            return;
        _windowsHooked = true;
        // A class handler on Window runs for every window of the application as it loads,
        // including windows created after this call.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Translate((DependencyObject)sender)));
    }

    /// <summary>The text in the current language; a text the table lacks stays as written.</summary>
    public static string T(string text) =>
        _language != "pt-BR" && Table.TryGetValue(text, out var texts) ? (_language == "en" ? texts.En : texts.Es) : text;

    /// <summary>
    /// Recurses through the logical tree, not the visual tree. It therefore reaches the controls
    /// declared in the window even before their templates are applied. Strings in the tree are
    /// skipped because they are not DependencyObjects.
    /// </summary>
    private static void Translate(DependencyObject element)
    {
        // Only the first matching case runs for each element. A Window is handled by its Title
        // alone, and a headered control with a string header only has its header translated here.
        switch (element)
        {
            case Window window:
                window.Title = T(window.Title);
                break;
            // The text is assigned only when the table gives a different text, so text blocks
            // whose text is not a table key are never written to.
            case TextBlock block when T(block.Text) != block.Text:
                block.Text = T(block.Text);
                break;
            // Expanders, group boxes and tabs.
            case HeaderedContentControl headered when headered.Header is string header:
                // For example, with "en" a group box headed "Corte" becomes "Cut".
                headered.Header = T(header);
                break;
            // Buttons, labels, check boxes and combo items.
            case ContentControl control when control.Content is string content:
                // For example, a button reading "Cancelar" becomes "Cancel" in English and keeps
                // "Cancelar" in Spanish, because the Spanish entry is the same word.
                control.Content = T(content);
                break;
        }
        // Children are visited after their parent, so a parent that is replaced or retitled above
        // does not stop its subtree from being translated.
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            Translate(child);
    }
}
