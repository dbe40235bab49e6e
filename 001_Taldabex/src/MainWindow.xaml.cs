/*
 * Lays out art files on a roll or sheet of media and sends the result to PDF, SVG cut files or a
 * printer. Files or projects become SourceItem entries in _items, including production copies.
 * Arrange re-nests them through NestingService, may centre them and may set the media length, then
 * DrawSheet rebuilds the canvas. Panel handlers write into one AppSettings object, which is saved
 * on close. Programmatic fills raise _updating so that selection handlers return early. Export and
 * print calls hand the items and the current settings to the services.
 */
using System.Globalization;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Taldabex.Common;
using Taldabex.Models;
using Taldabex.Services;
using static Taldabex.Services.LocalizationService;

namespace Taldabex;

/// <summary>
/// Janela principal: a mídia desenhada em escala (1 unidade do Canvas = 1 mm) com cada arte
/// no seu lugar.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Spacing between nested items, in millimetres, passed to NestingService.Arrange.
    /// </summary>
    private const double GapMm = 3;
    /// <summary>
    /// Used when the setting is null, so an empty setting gives 61 cm, or 610 mm of width.
    /// </summary>
    private const double DefaultMediaWidthCm = 61;
    private const double DefaultMediaLengthCm = 100;
    private const double DefaultMarginMm = 5;
    // Space between RIP pages on the screen only.
    private const double PageGapMm = 20;

    /// <summary>
    /// Loaded once and changed in place by every handler; it is written back only in
    /// Window_Closing.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly RenderService _render = new();
    private readonly NestingService _nesting = new();
    private readonly ExportService _export = new();
    private readonly CutExportService _cutExport = new();
    private readonly PrintService _print = new();
    private readonly PrinterService _printers = new();
    private readonly ColorProfileService _profiles = new();
    /// <summary>
    /// Holds originals and their production copies together; BuildProject skips the copies and
    /// keeps each original's Copies count instead.
    /// </summary>
    private readonly List<SourceItem> _items = new();
    // The ticket last printed with on each printer, whose DEVMODE a new preset keeps.
    private readonly Dictionary<string, PrintTicket> _lastTickets = new();
    /// <summary>
    /// The item that is outlined and shown in the item panel; null when nothing is picked.
    /// </summary>
    private SourceItem? _selected;
    /// <summary>
    /// The preset last chosen or saved. Print uses its stored DEVMODE only while its printer is
    /// still the current one.
    /// </summary>
    private PrinterPreset? _appliedPreset;
    // Set while controls are filled from the settings, so their change handlers stay quiet.
    private bool _updating;

    public MainWindow()
    {
        InitializeComponent();
        // The item sources are set before ShowSettings, so the selections it makes can find their
        // entries.
        MediaPresetBox.ItemsSource = PaperSizes.All;
        ItemPresetBox.ItemsSource = PaperSizes.All;
        PrinterBox.ItemsSource = _printers.GetPrinters();
        ProfileBox.ItemsSource = _profiles.GetProfiles();
        // These names are parsed by ColorOptions into ImageMagick's RenderingIntent, and a name
        // that fails to parse falls back to Perceptual.
        IntentBox.ItemsSource = new[] { "Perceptual", "Relative", "Saturation", "Absolute" };
        PresetBox.ItemsSource = _settings.PrinterPresets;
        MediaExpander.IsExpanded = _settings.MediaPanelExpanded;
        ItemExpander.IsExpanded = _settings.ItemPanelExpanded;
        PrinterExpander.IsExpanded = _settings.PrinterPanelExpanded;
        CutExpander.IsExpanded = _settings.CutPanelExpanded;
        // ShowSettings raises _updating, so the SelectionChanged handlers fired by its selections
        // do not write back or re-arrange.
        ShowSettings();
        ShowItem();
        DrawSheet();
    }

    /// <summary>
    /// Settings are kept in centimetres and the window works in millimetres. For example, 61 cm
    /// becomes 610 mm.
    /// </summary>
    private double MediaWidthMm => (_settings.MediaWidthCm ?? DefaultMediaWidthCm) * 10;
    private double MediaLengthMm => (_settings.MediaLengthCm ?? DefaultMediaLengthCm) * 10;
    private double MarginMm => _settings.MarginMm ?? DefaultMarginMm;
    /// <summary>
    /// Work mode index 0 is RIP. A null index counts as 1, so it is not RIP.
    /// </summary>
    private bool IsRip => (_settings.WorkModeIndex ?? 1) == 0;

    /// <summary>
    /// This is the roaming application-data folder. OpenProjectPath creates the folder before it
    /// writes the backup.
    /// </summary>
    private static string BackupPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoVio", "backup.wcr");

    /// <summary>Loads each file and lays everything out; files that fail are named together at
    /// the end and the others still load.</summary>
    public void LoadPaths(IEnumerable<string> paths)
    {
        // Collects exception messages rather than paths, so each entry reads as the loader's own
        // error text.
        var failed = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                // One file may give several items. Each item is fitted to the media width before
                // it joins the list.
                foreach (var item in _render.Load(path))
                {
                    FitToMedia(item);
                    _items.Add(item);
                }
            }
            catch (Exception ex)
            {
                failed.Add(ex.Message);
            }
        }
        // Runs even when every file failed, which re-nests all items already present.
        Arrange();
        if (failed.Count > 0)
            ShowMessage(T("Não foi possível abrir:") + "\n\n" + string.Join("\n", failed), MessageBoxImage.Warning);
    }

    /// <summary>Shows the project's preview first; on Abrir the current work is backed up when
    /// asked, then the project's items are rebuilt from their files.</summary>
    public void OpenProjectPath(string path, bool createBackup)
    {
        ProjectData project;
        try
        {
            // A project that will not load stops here, before any current work is touched.
            project = ProjectService.Load(path);
        }
        catch (Exception ex)
        {
            ShowMessage(T("Não foi possível abrir:") + "\n\n" + ex.Message, MessageBoxImage.Warning);
            return;
        }
        // Any result but true, such as cancel or close, leaves the current work as it was.
        if (new ProjectPreviewWindow(project, path) { Owner = this }.ShowDialog() != true)
            return;

        // The backup is the work about to be replaced. It is written only when there is something
        // to lose.
        if (createBackup && _items.Count > 0)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(BackupPath)!);
            ProjectService.Save(BackupPath, BuildProject("backup"));
        }

        // The selection is dropped as well, because it points into the list just cleared.
        _items.Clear();
        _selected = null;
        // Only these settings come from the project; colour, colour-management and preset state
        // stay as they were.
        _settings.WorkModeIndex = project.WorkModeIndex;
        _settings.MediaWidthCm = project.MediaWidthCm;
        _settings.MediaLengthCm = project.MediaLengthCm;
        _settings.MarginMm = project.MarginMm;
        _settings.LastPrinter = project.Printer ?? "";
        _settings.LastMediaType = project.MediaType ?? "";
        _settings.CutAfter = project.CutAfter;
        // Refreshes the panels under _updating, so their handlers do not fire Arrange midway
        // through the load.
        ShowSettings();

        var missing = new List<string>();
        var hasCopies = false;
        foreach (var saved in project.Items)
        {
            SourceItem? item;
            try
            {
                // ElementAtOrDefault gives null when the saved page index is past the file's
                // pages. That case, like a load error, lands in missing.
                item = _render.Load(saved.FilePath).ElementAtOrDefault(saved.PageIndex);
            }
            catch
            {
                item = null;
            }
            if (item == null)
            {
                missing.Add(saved.FilePath);
                continue;
            }
            // The saved geometry replaces what Load produced, and FitToMedia is not called, so
            // saved sizes stay as saved.
            item.WidthMm = saved.WidthMm;
            item.HeightMm = saved.HeightMm;
            item.XMm = saved.XMm;
            item.YMm = saved.YMm;
            item.RotationDeg = saved.RotationDeg;
            item.MirrorHorizontal = saved.MirrorHorizontal;
            item.MirrorVertical = saved.MirrorVertical;
            // A saved count below 1 is raised to 1, so each loaded item has at least itself.
            item.Copies = Math.Max(1, saved.Copies);
            item.PrintQuantity = saved.PrintQuantity;
            item.GarmentSize = saved.GarmentSize;
            item.CustomerName = saved.CustomerName;
            item.ShirtNumber = saved.ShirtNumber;
            _items.Add(item);
            // Starts at 1 because the original counts as the first copy. For example, Copies = 3
            // adds the original and two clones.
            for (var copy = 1; copy < item.Copies; copy++)
                _items.Add(item.CloneForProductionCopy());
            hasCopies |= item.Copies > 1;
        }

        // The clones need places, so Arrange re-nests every item, and that overrides the saved
        // positions too. Without copies, the saved positions are drawn as they are.
        if (hasCopies)
            Arrange();
        else
            DrawSheet();
        ShowItem();
        if (missing.Count > 0)
            ShowMessage(T("Arquivos não encontrados:") + "\n\n" + string.Join("\n", missing), MessageBoxImage.Warning);
    }

    /// <summary>The current work as a project: each original item with its number of copies.</summary>
    private ProjectData BuildProject(string name)
    {
        // Values are stored after defaults apply, so a null work mode is saved as 1 and empty
        // media sizes are saved as 61 × 100 cm.
        var project = new ProjectData
        {
            ProjectName = name,
            WorkModeIndex = _settings.WorkModeIndex ?? 1,
            MediaWidthCm = MediaWidthMm / 10,
            MediaLengthCm = MediaLengthMm / 10,
            MarginMm = MarginMm,
            Printer = _settings.LastPrinter,
            MediaType = _settings.LastMediaType,
            CutAfter = _settings.CutAfter,
        };
        // Production copies are left out; the original's Copies field is enough for
        // OpenProjectPath to clone them again.
        foreach (var item in _items.Where(item => !item.IsProductionCopy))
        {
            project.Items.Add(new ProjectItem
            {
                FilePath = item.FilePath,
                PageIndex = item.PageIndex,
                WidthMm = item.WidthMm,
                HeightMm = item.HeightMm,
                XMm = item.XMm,
                YMm = item.YMm,
                RotationDeg = item.RotationDeg,
                MirrorHorizontal = item.MirrorHorizontal,
                MirrorVertical = item.MirrorVertical,
                Copies = item.Copies,
                PrintQuantity = item.PrintQuantity,
                GarmentSize = item.GarmentSize,
                CustomerName = item.CustomerName,
                ShirtNumber = item.ShirtNumber,
            });
        }
        return project;
    }

    /// <summary>Turns an item wider than the usable width when it fits turned, then scales down
    /// what is still too wide, as the media panel's switches say.</summary>
    private void FitToMedia(SourceItem item)
    {
        // Usable width is the media minus both margins. For example, 610 − 2×5 = 600 mm.
        var usable = MediaWidthMm - 2 * MarginMm;
        // Turns a piece that is too wide but whose height would fit. For example, 700×400 on 600
        // mm usable is turned to 90°.
        if (_settings.AutoRotateMedia && item.BoundsWidthMm > usable && item.HeightMm <= usable)
            item.RotationDeg = 90;
        // Reads BoundsWidthMm again after any turn and scales by usable/bounds. For example, 800
        // mm wide on 600 usable scales by 0.75.
        if (_settings.AutoFitMedia && item.BoundsWidthMm > usable)
            item.ScaleBy(usable / item.BoundsWidthMm);
    }

    /// <summary>Lays everything out again; in RIP mode each file and its production copies on
    /// their own page, as ExportRipPdf prints them.</summary>
    private void Arrange()
    {
        // In RIP mode each page is nested on its own and the media length is the longest page.
        // DefaultIfEmpty(0) keeps Max from throwing when there are no pages.
        var length = IsRip
            ? ExportService.RipPages(_items).Select(ArrangeAndCenter).DefaultIfEmpty(0).Max()
            : ArrangeAndCenter(_items);
        // Media length follows the layout only when there are items. The millimetres are rounded
        // up, then turned into centimetres, so 1234.2 mm becomes 1235 mm, or 123.5 cm, before
        // ClampMedia applies printer limits.
        if (_settings.AutoLengthMedia && _items.Count > 0)
        {
            _settings.MediaLengthCm = Math.Ceiling(length) / 10;
            ClampMedia();
        }
        DrawSheet();
    }

    private double ArrangeAndCenter(IReadOnlyList<SourceItem> items)
    {
        // Nests the given items in place and returns the length they use.
        var length = _nesting.Arrange(items, MediaWidthMm, MarginMm, GapMm);
        if (_settings.AutoCenterMedia && items.Count > 0)
        {
            // The span is taken over bounding boxes, so turned items count at their turned width.
            var left = items.Min(item => item.CenterXMm - item.BoundsWidthMm / 2);
            var right = items.Max(item => item.CenterXMm + item.BoundsWidthMm / 2);
            // Centres on the full media width, not the usable width. For example, width 600 with a
            // span from 5 to 405 gives shift 95, and the span moves to 100–500.
            var shift = (MediaWidthMm - (right - left)) / 2 - left;
            foreach (var item in items)
                item.CenterXMm += shift;
        }
        return length;
    }

    /// <summary>Redraws the media and every item, turned and mirrored as SourceItem says. In RIP
    /// mode each page is drawn below the one before.</summary>
    private void DrawSheet()
    {
        SheetCanvas.Children.Clear();
        // RIP pages each get the length RipPageLengthMm computes. Otherwise one page of the media
        // length holds all items, and an empty RIP list falls back to that single page.
        var pages = IsRip && _items.Count > 0
            ? ExportService.RipPages(_items).Select(pieces => (Items: pieces, Length: ExportService.RipPageLengthMm(pieces, MarginMm))).ToList()
            : new List<(List<SourceItem> Items, double Length)> { (_items, MediaLengthMm) };
        double top = 0;
        foreach (var (items, length) in pages)
        {
            var page = new Rectangle { Width = MediaWidthMm, Height = length, Fill = Brushes.White };
            Canvas.SetTop(page, top);
            SheetCanvas.Children.Add(page);
            foreach (var item in items)
            {
                // Tag carries the item, so Sheet_MouseLeftButtonDown can tell which item was
                // clicked.
                var image = new Image { Source = item.Preview, Stretch = Stretch.Fill, Tag = item };
                Place(image, item, top);
                SheetCanvas.Children.Add(image);
            }
            // The outline is drawn only on the page holding the selection, after the images so it
            // is on top. It ignores hits, so clicks go through to the image below.
            if (_selected != null && items.Contains(_selected))
            {
                var outline = new Rectangle { Stroke = Brushes.DodgerBlue, StrokeThickness = 1, IsHitTestVisible = false };
                Place(outline, _selected, top);
                SheetCanvas.Children.Add(outline);
            }
            // Adds a gap after every page, and the canvas height then removes the final one. There
            // is always at least one page, so the height is at least that page's length.
            top += length + PageGapMm;
        }
        SheetCanvas.Width = MediaWidthMm;
        SheetCanvas.Height = top - PageGapMm;
    }

    /// <summary>Mirror, then turn about the box's centre, then move to the item's place.</summary>
    private static void Place(FrameworkElement element, SourceItem item, double pageTop)
    {
        // The size is the unturned box. The centre origin makes mirror and turn happen in place,
        // so XMm and YMm stay the top-left of the unturned box.
        element.Width = item.WidthMm;
        element.Height = item.HeightMm;
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(item.MirrorHorizontal ? -1 : 1, item.MirrorVertical ? -1 : 1));
        transform.Children.Add(new RotateTransform(item.RotationDeg));
        element.RenderTransform = transform;
        Canvas.SetLeft(element, item.XMm);
        Canvas.SetTop(element, pageTop + item.YMm);
    }

    private void Sheet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click on a page, on empty canvas or on anything untagged clears the selection, because
        // Tag is then not a SourceItem.
        _selected = (e.OriginalSource as FrameworkElement)?.Tag as SourceItem;
        DrawSheet();
        ShowItem();
    }

    /// <summary>
    /// Formats with at most two decimals in the current culture. ApplyItem_Click compares box text
    /// with this same output to detect edits.
    /// </summary>
    private static string Cm(double mm) => (mm / 10).ToString("0.##", CultureInfo.CurrentCulture);
    private static string Mm(double mm) => mm.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>The number in a box, in the user's culture; text that is no number keeps the fallback.</summary>
    private static double Number(TextBox box, double fallback) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : fallback;

    private void ShowMessage(string text, MessageBoxImage icon = MessageBoxImage.Information) =>
        MessageBox.Show(this, text, Title, MessageBoxButton.OK, icon);

    /// <summary>Fills the media and printer panels from the settings.</summary>
    private void ShowSettings()
    {
        // Reset to false at the end rather than restored. ShowColorSettings, called inside, saves
        // and restores the flag instead, so it does not lower it early.
        _updating = true;
        // Matches the saved preset name exactly; no match leaves the preset box empty.
        MediaPresetBox.SelectedItem = PaperSizes.All.FirstOrDefault(size => size.Name == _settings.MediaPreset);
        MediaWidthBox.Text = Cm(MediaWidthMm);
        MediaLengthBox.Text = Cm(MediaLengthMm);
        MarginBox.Text = Mm(MarginMm);
        WorkModeBox.SelectedIndex = _settings.WorkModeIndex ?? 1;
        AutoRotateBox.IsChecked = _settings.AutoRotateMedia;
        AutoFitBox.IsChecked = _settings.AutoFitMedia;
        AutoCenterBox.IsChecked = _settings.AutoCenterMedia;
        AutoLengthBox.IsChecked = _settings.AutoLengthMedia;
        PrinterBox.SelectedItem = _settings.LastPrinter;
        ShowPrinterDetails();
        CutAfterBox.IsChecked = _settings.CutAfter;
        ShowColorSettings();
        _updating = false;
    }

    /// <summary>The chosen printer's default media, as --printers words it, and its media types
    /// and colours.</summary>
    private void ShowPrinterDetails()
    {
        var printer = _settings.LastPrinter;
        if (string.IsNullOrEmpty(printer))
        {
            PrinterMediaText.Text = "";
            MediaTypeBox.ItemsSource = null;
            ColorBox.ItemsSource = null;
            return;
        }
        var media = _printers.GetMedia(printer);
        PrinterMediaText.Text = media != null
            ? $"{T("Mídia padrão")}: {media.WidthMm:0.#}×{media.HeightMm:0.#} mm | {T("margem")} ~{media.UniformMarginMm:0.#} mm"
            : T("(sem dados de mídia)");
        // The first part of the result is not used here.
        var (_, mediaTypes, colors) = _printers.GetQuality(printer);
        MediaTypeBox.ItemsSource = mediaTypes;
        MediaTypeBox.SelectedItem = _settings.LastMediaType;
        ColorBox.ItemsSource = colors;
        ColorBox.SelectedItem = _settings.LastColor;
    }

    private void ShowColorSettings()
    {
        var updating = _updating;
        _updating = true;
        ColorManagementBox.IsChecked = _settings.ColorManagementEnabled;
        // Matches the saved profile path ignoring case against the profiles currently listed.
        ProfileBox.SelectedItem = ((IEnumerable<ColorProfileInfo>)ProfileBox.ItemsSource)
            .FirstOrDefault(profile => string.Equals(profile.FilePath, _settings.ColorProfilePath, StringComparison.OrdinalIgnoreCase));
        IntentBox.SelectedItem = _settings.RenderingIntent;
        BlackPointBox.IsChecked = _settings.BlackPointCompensation;
        _updating = updating;
    }

    /// <summary>Keeps the media within the chosen printer's limits, when it has any, and shows it.</summary>
    private void ClampMedia()
    {
        // Limits apply only for a chosen printer that reports them. For example, with a maximum
        // width of 1620 mm, 200 cm is clamped to 162 cm.
        if (!string.IsNullOrEmpty(_settings.LastPrinter) && _printers.GetMediaLimits(_settings.LastPrinter) is { } limits)
        {
            _settings.MediaWidthCm = Math.Clamp(MediaWidthMm, limits.MinWidthMm, limits.MaxWidthMm) / 10;
            _settings.MediaLengthCm = Math.Clamp(MediaLengthMm, limits.MinLengthMm, limits.MaxLengthMm) / 10;
        }
        // The boxes are rewritten in every case, so text that failed to parse is replaced by the
        // value actually in use.
        MediaWidthBox.Text = Cm(MediaWidthMm);
        MediaLengthBox.Text = Cm(MediaLengthMm);
        MarginBox.Text = Mm(MarginMm);
    }

    private void ApplyMedia()
    {
        // Text that is not a number keeps the current value, because the current size is the
        // fallback.
        _settings.MediaWidthCm = Number(MediaWidthBox, MediaWidthMm / 10);
        _settings.MediaLengthCm = Number(MediaLengthBox, MediaLengthMm / 10);
        _settings.MarginMm = Number(MarginBox, MarginMm);
        ClampMedia();
        Arrange();
    }

    private void ApplyMedia_Click(object sender, RoutedEventArgs e) => ApplyMedia();

    private void MediaPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is not a PaperSize, so it is ignored here.
        if (_updating || MediaPresetBox.SelectedItem is not PaperSize size)
            return;
        _settings.MediaPreset = size.Name;
        // The preset's sizes go through the boxes, so ApplyMedia parses and clamps them the same
        // way as typed sizes.
        MediaWidthBox.Text = Cm(size.WidthMm);
        MediaLengthBox.Text = Cm(size.HeightMm);
        ApplyMedia();
    }

    private void WorkMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
            return;
        _settings.WorkModeIndex = WorkModeBox.SelectedIndex;
        Arrange();
    }

    private void AutoOption_Click(object sender, RoutedEventArgs e)
    {
        // One handler serves all four boxes, so it re-reads every box on any click.
        _settings.AutoRotateMedia = AutoRotateBox.IsChecked == true;
        _settings.AutoFitMedia = AutoFitBox.IsChecked == true;
        _settings.AutoCenterMedia = AutoCenterBox.IsChecked == true;
        _settings.AutoLengthMedia = AutoLengthBox.IsChecked == true;
        Arrange();
    }

    /// <summary>Fills the item panel from the selected item.</summary>
    private void ShowItem()
    {
        var item = _selected;
        ItemPanel.IsEnabled = item != null;
        ItemNameText.Text = item == null ? T("Nenhum item selecionado")
            : item.IsPdf ? $"{item.FileName} · p.{item.PageIndex + 1}" : item.FileName;
        DpiText.Text = item == null ? "" : $"{T("DPI efetivo")}: {item.EffectiveDpi:0}";
        LabelText.Text = item?.ProductionLabel ?? "";
        // Clearing the preset lets the same preset be picked again later.
        // ItemPreset_SelectionChanged ignores the null selection.
        ItemPresetBox.SelectedItem = null;
        ItemWidthBox.Text = item == null ? "" : Cm(item.WidthMm);
        ItemHeightBox.Text = item == null ? "" : Cm(item.HeightMm);
        // 100 means no extra scaling, so an Apply that leaves this box alone changes nothing here.
        ScaleBox.Text = "100";
        RotationBox.Text = item?.RotationDeg.ToString("0.#", CultureInfo.CurrentCulture) ?? "";
        MirrorHorizontalBox.IsChecked = item?.MirrorHorizontal == true;
        MirrorVerticalBox.IsChecked = item?.MirrorVertical == true;
        QuantityBox.Text = item?.PrintQuantity.ToString(CultureInfo.CurrentCulture) ?? "";
        GarmentSizeBox.Text = item?.GarmentSize ?? "";
        CustomerBox.Text = item?.CustomerName ?? "";
        ShirtNumberBox.Text = item?.ShirtNumber ?? "";
    }

    private void ItemPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ItemPresetBox.SelectedItem is not PaperSize size)
            return;
        ItemWidthBox.Text = Cm(size.WidthMm);
        ItemHeightBox.Text = Cm(size.HeightMm);
    }

    private void ApplyItem_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } item)
            return;
        // A size box counts as changed only when its text differs from what ShowItem wrote.
        var widthChanged = ItemWidthBox.Text != Cm(item.WidthMm);
        var heightChanged = ItemHeightBox.Text != Cm(item.HeightMm);
        // Box text is in centimetres and is turned into millimetres. Text that fails to parse
        // keeps the current size.
        var width = Number(ItemWidthBox, item.WidthMm / 10) * 10;
        var height = Number(ItemHeightBox, item.HeightMm / 10) * 10;
        // With the aspect kept, a width edit wins over a height edit. A height edit scales by the
        // ratio, so 200 → 300 mm scales everything by 1.5.
        if (KeepAspectBox.IsChecked == true && widthChanged)
            item.SetWidthKeepAspect(width);
        else if (KeepAspectBox.IsChecked == true && heightChanged)
            item.ScaleBy(height / item.HeightMm);
        else
        {
            if (widthChanged) item.WidthMm = width;
            if (heightChanged) item.HeightMm = height;
        }
        // A percentage applied on top of the size change. For example, 50 halves the item. Zero,
        // negative or 100 does nothing.
        var scale = Number(ScaleBox, 100);
        if (scale > 0 && scale != 100)
            item.ScaleBy(scale / 100);
        item.RotationDeg = Number(RotationBox, item.RotationDeg);
        item.MirrorHorizontal = MirrorHorizontalBox.IsChecked == true;
        item.MirrorVertical = MirrorVerticalBox.IsChecked == true;
        // Truncated to a whole number, then raised to at least 1, so 2.7 gives 2 and 0 gives 1.
        item.PrintQuantity = Math.Max(1, (int)Number(QuantityBox, item.PrintQuantity));
        item.GarmentSize = GarmentSizeBox.Text.Trim();
        item.CustomerName = CustomerBox.Text.Trim();
        item.ShirtNumber = ShirtNumberBox.Text.Trim();
        // Rewrites the boxes, so the next Apply sees no size change. Only a redraw follows, so the
        // item is not re-nested.
        ShowItem();
        DrawSheet();
    }

    private void AddCopies_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } item)
            return;
        // A selected copy sends the request to its original, so clones always come from the
        // original and its Copies count stays the one BuildProject saves.
        var original = item.ProductionSource ?? item;
        var dialog = new CopyCountWindow { Owner = this, Title = T("Adicionar cópias") };
        if (dialog.ShowDialog() != true)
            return;
        // Clones are appended to the end of the list. Arrange then finds places for them.
        for (var copy = 0; copy < dialog.Count; copy++)
            _items.Add(original.CloneForProductionCopy());
        original.Copies += dialog.Count;
        Arrange();
        ShowItem();
    }

    private void Printer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
            return;
        _settings.LastPrinter = PrinterBox.SelectedItem as string ?? "";
        // Guarded, because refilling the media-type and colour boxes would otherwise run their
        // handler and overwrite the saved type and colour.
        _updating = true;
        ShowPrinterDetails();
        _updating = false;
        // The profile rule is chosen for the new printer first. ApplyMedia then re-clamps to that
        // printer's limits and re-nests.
        ApplyProfileRule();
        ApplyMedia();
    }

    private void MediaTypeOrColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
            return;
        // One handler serves both boxes, so both values are stored on any change. A cleared box
        // stores an empty string.
        _settings.LastMediaType = MediaTypeBox.SelectedItem as string ?? "";
        _settings.LastColor = ColorBox.SelectedItem as string ?? "";
        ApplyProfileRule();
    }

    /// <summary>The most specific enabled rule that matches the printer, media type and colour (an
    /// empty field matches any) sets the profile, intent and compensation.</summary>
    private void ApplyProfileRule()
    {
        static bool Matches(string field, string? value) =>
            string.IsNullOrEmpty(field) || string.Equals(field, value, StringComparison.OrdinalIgnoreCase);
        var rule = _settings.ColorProfileAssignments
            .Where(rule => rule.Enabled && Matches(rule.Printer, _settings.LastPrinter)
                && Matches(rule.MediaType, _settings.LastMediaType) && Matches(rule.ColorMode, _settings.LastColor))
            .OrderByDescending(rule => new[] { rule.Printer, rule.MediaType, rule.ColorMode }.Count(field => !string.IsNullOrEmpty(field)))
            .FirstOrDefault();
        // With no matching rule, the colour settings stay as they were.
        if (rule == null)
            return;
        _settings.ColorProfilePath = rule.ProfilePath;
        _settings.RenderingIntent = rule.RenderingIntent;
        _settings.BlackPointCompensation = rule.BlackPointCompensation;
        ShowColorSettings();
    }

    private void PrintOption_Click(object sender, RoutedEventArgs e)
    {
        // One handler for the checkboxes. It only stores values and does not redraw or re-arrange.
        _settings.CutAfter = CutAfterBox.IsChecked == true;
        _settings.ColorManagementEnabled = ColorManagementBox.IsChecked == true;
        _settings.BlackPointCompensation = BlackPointBox.IsChecked == true;
    }

    private void ColorSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
            return;
        // No selected profile stores an empty path, and no selected intent stores Perceptual.
        _settings.ColorProfilePath = (ProfileBox.SelectedItem as ColorProfileInfo)?.FilePath ?? "";
        _settings.RenderingIntent = IntentBox.SelectedItem as string ?? "Perceptual";
    }

    private void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = T("Perfis ICC") + " (*.icc;*.icm)|*.icc;*.icm" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // Import may throw, and its message is shown. The list is reloaded so the new profile
            // can be found and selected by ShowColorSettings.
            var profile = _profiles.Import(dialog.FileName);
            _settings.ColorProfilePath = profile.FilePath;
            ProfileBox.ItemsSource = _profiles.GetProfiles();
            ShowColorSettings();
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, MessageBoxImage.Warning);
        }
    }

    /// <summary>Stores the current colour settings as the rule for this printer, media type and
    /// colour, replacing the rule for the same three.</summary>
    private void AssignProfile_Click(object sender, RoutedEventArgs e)
    {
        var rule = new ColorProfileAssignment
        {
            Printer = _settings.LastPrinter ?? "",
            MediaType = _settings.LastMediaType ?? "",
            ColorMode = _settings.LastColor ?? "",
            ProfilePath = _settings.ColorProfilePath,
            Enabled = true,
            RenderingIntent = _settings.RenderingIntent,
            BlackPointCompensation = _settings.BlackPointCompensation,
        };
        // Replacement compares the three fields exactly and case-sensitively, while
        // ApplyProfileRule matches ignoring case.
        _settings.ColorProfileAssignments.RemoveAll(old =>
            old.Printer == rule.Printer && old.MediaType == rule.MediaType && old.ColorMode == rule.ColorMode);
        _settings.ColorProfileAssignments.Add(rule);
        StatusText.Text = T("Perfil associado à impressora, mídia e cor.");
    }

    private void Preset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || PresetBox.SelectedItem is not PrinterPreset preset)
            return;
        _appliedPreset = preset;
        _settings.LastPrinter = preset.Printer;
        _settings.LastMediaType = preset.MediaType;
        _settings.LastColor = preset.Color;
        _settings.CutAfter = preset.CutAfter;
        _settings.ColorManagementEnabled = preset.ColorManagementEnabled;
        _settings.ColorProfilePath = preset.ColorProfilePath ?? "";
        _settings.RenderingIntent = preset.RenderingIntent;
        _settings.BlackPointCompensation = preset.BlackPointCompensation;
        // Panels are refreshed under _updating. ApplyMedia then clamps to the preset printer's
        // limits and re-nests.
        ShowSettings();
        ApplyMedia();
    }

    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        var name = PromptWindow.Ask(this, T("Salvar preset"), T("Nome do preset:"));
        // Null means the prompt was cancelled.
        if (name == null)
            return;
        var printer = _settings.LastPrinter;
        var preset = new PrinterPreset
        {
            Name = name,
            Printer = printer,
            MediaType = _settings.LastMediaType,
            Color = _settings.LastColor,
            CutAfter = _settings.CutAfter,
            ColorManagementEnabled = _settings.ColorManagementEnabled,
            ColorProfilePath = _settings.ColorProfilePath,
            RenderingIntent = _settings.RenderingIntent,
            BlackPointCompensation = _settings.BlackPointCompensation,
            DevModeBase64 = !string.IsNullOrEmpty(printer) && _lastTickets.TryGetValue(printer, out var ticket)
                ? PrintService.ToDevModeBase64(printer, ticket)
                : null,
        };
        // A preset with the same name, compared case-sensitively, is replaced.
        _settings.PrinterPresets.RemoveAll(old => old.Name == name);
        _settings.PrinterPresets.Add(preset);
        _appliedPreset = preset;
        // Guarded, so selecting the just-saved preset does not run Preset_SelectionChanged and
        // re-apply it.
        _updating = true;
        PresetBox.Items.Refresh();
        PresetBox.SelectedItem = preset;
        _updating = false;
    }

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        if (PresetBox.SelectedItem is not PrinterPreset preset)
            return;
        _settings.PrinterPresets.Remove(preset);
        // Forgets the applied preset, so Print stops sending its DEVMODE.
        if (_appliedPreset == preset)
            _appliedPreset = null;
        PresetBox.Items.Refresh();
    }

    /// <summary>
    /// Boxes that do not parse fall back to 5 for mark size, 10 and 10 for spacing and 0 for
    /// offset. No style selected (index −1) becomes style 0.
    /// </summary>
    private CutSettings CutSettingsFromPanel() => new(
        MarksBox.IsChecked == true,
        ContoursBox.IsChecked == true,
        Number(MarkSizeBox, 5),
        Number(SpacingXBox, 10),
        Number(SpacingYBox, 10),
        (RegistrationMarkStyle)Math.Max(0, MarkStyleBox.SelectedIndex),
        Number(OffsetBox, 0));

    /// <summary>
    /// An intent name that does not parse falls back to Perceptual.
    /// </summary>
    private ColorManagementOptions ColorOptions() => new(
        _settings.ColorManagementEnabled,
        _settings.ColorProfilePath,
        Enum.TryParse<ImageMagick.RenderingIntent>(_settings.RenderingIntent, out var intent) ? intent : ImageMagick.RenderingIntent.Perceptual,
        _settings.BlackPointCompensation);

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = T("Imagens e PDF") + "|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif;*.pdf",
        };
        if (dialog.ShowDialog(this) == true)
            LoadPaths(dialog.FileNames);
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        // Three project extensions are accepted on open, but SaveProject_Click writes only .wcr.
        var dialog = new OpenFileDialog { Filter = T("Projetos") + " (*.wcr;*.crw;*.alnovio)|*.wcr;*.crw;*.alnovio" };
        if (dialog.ShowDialog(this) == true)
            OpenProjectPath(dialog.FileName, createBackup: true);
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = T("Projeto") + " (*.wcr)|*.wcr", DefaultExt = ".wcr" };
        if (dialog.ShowDialog(this) != true)
            return;
        var project = BuildProject(System.IO.Path.GetFileNameWithoutExtension(dialog.FileName));
        // The project carries a picture of the sheet, which ProjectPreviewWindow can show before
        // opening.
        project.PreviewPng = SheetPreviewPng();
        ProjectService.Save(dialog.FileName, project);
        StatusText.Text = T("Projeto salvo:") + " " + dialog.FileName;
    }

    /// <summary>The sheet as drawn, without the selection, as a Base64 PNG at most 512 px on its
    /// long side.</summary>
    private string SheetPreviewPng()
    {
        var selected = _selected;
        // The selection is hidden for the snapshot and restored after, so the outline is left out
        // of the preview.
        _selected = null;
        DrawSheet();
        SheetCanvas.UpdateLayout();
        // Scales the longest side to 512. For example, a 610×1000 mm canvas gives 0.512, which is
        // 312×512 px. Max(1) keeps each side at least one pixel.
        var scale = 512 / Math.Max(SheetCanvas.Width, SheetCanvas.Height);
        var width = Math.Max(1, (int)(SheetCanvas.Width * scale));
        var height = Math.Max(1, (int)(SheetCanvas.Height * scale));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The absolute viewbox maps the whole canvas, in millimetre units, onto the bitmap.
            var sheet = new VisualBrush(SheetCanvas)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, SheetCanvas.Width, SheetCanvas.Height),
            };
            dc.DrawRectangle(sheet, null, new Rect(0, 0, width, height));
        }
        // At 96 dpi one device-independent unit is one pixel, so the bitmap is exactly width by
        // height pixels.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var png = new MemoryStream();
        encoder.Save(png);
        _selected = selected;
        DrawSheet();
        return Convert.ToBase64String(png.ToArray());
    }

    private void Arrange_Click(object sender, RoutedEventArgs e) => Arrange();

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // With nothing to export, it returns without a message.
        if (_items.Count == 0)
            return;
        var dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", DefaultExt = ".pdf" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // RIP export makes pages from the items with the margin. Normal export uses the fixed
            // media length.
            if (IsRip)
                _export.ExportRipPdf(dialog.FileName, _items, MediaWidthMm, MarginMm, CutSettingsFromPanel());
            else
                _export.ExportPdf(dialog.FileName, _items, MediaWidthMm, MediaLengthMm, CutSettingsFromPanel());
            StatusText.Text = T("PDF exportado:") + " " + dialog.FileName;
        }
        catch (Exception ex)
        {
            ShowMessage(T("Falha ao exportar:") + "\n\n" + ex.Message, MessageBoxImage.Warning);
        }
    }

    private void ExportCut_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "SVG (*.svg)|*.svg", DefaultExt = ".svg" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            var settings = CutSettingsFromPanel();
            var written = new List<string>();
            if (IsRip)
            {
                // One cut file per RIP page, each as long as that page and with its own marks.
                foreach (var pieces in ExportService.RipPages(_items))
                {
                    // Numbered from 1 before the add. For example, job.svg becomes job-1.svg,
                    // job-2.svg and so on.
                    written.Add(System.IO.Path.ChangeExtension(dialog.FileName, null) + $"-{written.Count + 1}.svg");
                    _cutExport.ExportSvg(written[^1], pieces, MediaWidthMm, ExportService.RipPageLengthMm(pieces, MarginMm), settings);
                }
            }
            else
            {
                written.Add(dialog.FileName);
                _cutExport.ExportSvg(dialog.FileName, _items, MediaWidthMm, MediaLengthMm, settings);
            }
            // Only the first written file is shown. An empty RIP list shows no name.
            StatusText.Text = T("Arquivo de corte exportado:") + " " + written.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ShowMessage(T("Falha ao exportar:") + "\n\n" + ex.Message, MessageBoxImage.Warning);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var printer = _settings.LastPrinter;
        // Nothing is sent without both a printer and items.
        if (string.IsNullOrEmpty(printer) || _items.Count == 0)
        {
            ShowMessage(T("Escolha uma impressora e adicione arquivos."));
            return;
        }
        try
        {
            var result = _print.Print(printer, _items, IsRip, MediaWidthMm, MediaLengthMm, MarginMm,
                _settings.LastMediaType, _settings.LastColor, _settings.CutAfter, ColorOptions(), CutSettingsFromPanel(),
                _appliedPreset?.Printer == printer ? _appliedPreset.DevModeBase64 : null);
            // Keeps the ticket just used, so SavePreset_Click can store its DEVMODE for this
            // printer.
            if (_print.LastTicket != null)
                _lastTickets[printer] = _print.LastTicket;
            // Picks the message by whether anything was sent, then by whether a cut was asked for
            // and whether the printer applied it.
            var text = !result.Sent ? T("Nada foi enviado para impressão.")
                : !_settings.CutAfter ? T("Enviado para impressão.")
                : result.CutApplied ? T("Enviado para impressão, com corte ao final.")
                : T("Enviado para impressão; a impressora não aceitou o corte.");
            ShowMessage(text);
        }
        catch (Exception ex)
        {
            ShowMessage(T("Falha ao imprimir:") + "\n\n" + ex.Message, MessageBoxImage.Warning);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this, Title = T("Sobre") }.ShowDialog();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Panel states and every other setting change reach disk only here, when the window
        // closes.
        _settings.MediaPanelExpanded = MediaExpander.IsExpanded;
        _settings.ItemPanelExpanded = ItemExpander.IsExpanded;
        _settings.PrinterPanelExpanded = PrinterExpander.IsExpanded;
        _settings.CutPanelExpanded = CutExpander.IsExpanded;
        _settings.Save();
    }
}
