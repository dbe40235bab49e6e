using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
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
    private const double GapMm = 3;
    private const double DefaultMediaWidthCm = 61;
    private const double DefaultMediaLengthCm = 100;
    private const double DefaultMarginMm = 5;

    private readonly AppSettings _settings = AppSettings.Load();
    private readonly RenderService _render = new();
    private readonly NestingService _nesting = new();
    private readonly List<SourceItem> _items = new();
    private SourceItem? _selected;

    public MainWindow()
    {
        InitializeComponent();
        DrawSheet();
    }

    private double MediaWidthMm => (_settings.MediaWidthCm ?? DefaultMediaWidthCm) * 10;
    private double MediaLengthMm => (_settings.MediaLengthCm ?? DefaultMediaLengthCm) * 10;
    private double MarginMm => _settings.MarginMm ?? DefaultMarginMm;

    private static string BackupPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoVio", "backup.wcr");

    /// <summary>Loads each file and lays everything out; files that fail are named together at
    /// the end and the others still load.</summary>
    public void LoadPaths(IEnumerable<string> paths)
    {
        var failed = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                _items.AddRange(_render.Load(path));
            }
            catch (Exception ex)
            {
                failed.Add(ex.Message);
            }
        }
        Arrange();
        if (failed.Count > 0)
            MessageBox.Show(this, T("Não foi possível abrir:") + "\n\n" + string.Join("\n", failed), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Shows the project's preview first; on Abrir the current work is backed up when
    /// asked, then the project's items are rebuilt from their files.</summary>
    public void OpenProjectPath(string path, bool createBackup)
    {
        ProjectData project;
        try
        {
            project = ProjectService.Load(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, T("Não foi possível abrir:") + "\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (new ProjectPreviewWindow(project, path) { Owner = this }.ShowDialog() != true)
            return;

        if (createBackup && _items.Count > 0)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(BackupPath)!);
            ProjectService.Save(BackupPath, BuildProject("backup"));
        }

        _items.Clear();
        _selected = null;
        _settings.WorkModeIndex = project.WorkModeIndex;
        _settings.MediaWidthCm = project.MediaWidthCm;
        _settings.MediaLengthCm = project.MediaLengthCm;
        _settings.MarginMm = project.MarginMm;
        _settings.LastPrinter = project.Printer ?? "";
        _settings.LastMediaType = project.MediaType ?? "";
        _settings.CutAfter = project.CutAfter;

        var missing = new List<string>();
        var hasCopies = false;
        foreach (var saved in project.Items)
        {
            SourceItem? item;
            try
            {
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
            item.WidthMm = saved.WidthMm;
            item.HeightMm = saved.HeightMm;
            item.XMm = saved.XMm;
            item.YMm = saved.YMm;
            item.RotationDeg = saved.RotationDeg;
            item.MirrorHorizontal = saved.MirrorHorizontal;
            item.MirrorVertical = saved.MirrorVertical;
            item.Copies = Math.Max(1, saved.Copies);
            item.PrintQuantity = saved.PrintQuantity;
            item.GarmentSize = saved.GarmentSize;
            item.CustomerName = saved.CustomerName;
            item.ShirtNumber = saved.ShirtNumber;
            _items.Add(item);
            for (var copy = 1; copy < item.Copies; copy++)
                _items.Add(item.CloneForProductionCopy());
            hasCopies |= item.Copies > 1;
        }

        if (hasCopies)
            Arrange();
        else
            DrawSheet();
        if (missing.Count > 0)
            MessageBox.Show(this, T("Arquivos não encontrados:") + "\n\n" + string.Join("\n", missing), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>The current work as a project: each original item with its number of copies.</summary>
    private ProjectData BuildProject(string name)
    {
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

    private void Arrange()
    {
        _nesting.Arrange(_items, MediaWidthMm, MarginMm, GapMm);
        DrawSheet();
    }

    /// <summary>Redraws the media and every item, turned and mirrored as SourceItem says.</summary>
    private void DrawSheet()
    {
        SheetCanvas.Children.Clear();
        SheetCanvas.Width = MediaWidthMm;
        SheetCanvas.Height = MediaLengthMm;
        SheetCanvas.Children.Add(new Rectangle { Width = MediaWidthMm, Height = MediaLengthMm, Fill = Brushes.White });
        foreach (var item in _items)
        {
            var image = new Image { Source = item.Preview, Stretch = Stretch.Fill, Tag = item };
            Place(image, item);
            SheetCanvas.Children.Add(image);
        }
        if (_selected != null)
        {
            var outline = new Rectangle { Stroke = Brushes.DodgerBlue, StrokeThickness = 1, IsHitTestVisible = false };
            Place(outline, _selected);
            SheetCanvas.Children.Add(outline);
        }
    }

    /// <summary>Mirror, then turn about the box's centre, then move to the item's place.</summary>
    private static void Place(FrameworkElement element, SourceItem item)
    {
        element.Width = item.WidthMm;
        element.Height = item.HeightMm;
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(item.MirrorHorizontal ? -1 : 1, item.MirrorVertical ? -1 : 1));
        transform.Children.Add(new RotateTransform(item.RotationDeg));
        element.RenderTransform = transform;
        Canvas.SetLeft(element, item.XMm);
        Canvas.SetTop(element, item.YMm);
    }

    private void Sheet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _selected = (e.OriginalSource as FrameworkElement)?.Tag as SourceItem;
        DrawSheet();
    }
}
