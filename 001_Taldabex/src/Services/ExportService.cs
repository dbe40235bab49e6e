using System.IO;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Taldabex.Models;

namespace Taldabex.Services;

/// <summary>
/// Exporta a folha em PDF: montagem conjunta (uma página do tamanho da mídia) ou RIP por arquivo
/// (uma página por arte, com suas cópias de produção).
/// </summary>
public sealed class ExportService
{
    private const double PointsPerMm = 72 / 25.4;
    // PDFsharp embeds these from the file as they are; other formats go through a PNG of the preview.
    private static readonly string[] DirectImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };

    /// <summary>One page of the media's size, whatever its length, with every item at its place.
    /// With marks on, the registration marks of the cut file are drawn too.</summary>
    public void ExportPdf(string path, IReadOnlyList<SourceItem> items, double mediaWidthMm, double mediaLengthMm, CutSettings? marks = null)
    {
        using var sources = new SourceCache();
        using var document = new PdfDocument();
        AddPage(document, sources, items, mediaWidthMm, mediaLengthMm, marks);
        document.Save(path);
    }

    /// <summary>A page per original item, holding it and its production copies, as long as its
    /// lowest piece plus the margin, output PrintQuantity times.</summary>
    public void ExportRipPdf(string path, IReadOnlyList<SourceItem> items, double mediaWidthMm, double marginMm, CutSettings? marks = null)
    {
        using var sources = new SourceCache();
        using var document = new PdfDocument();
        foreach (var pieces in RipPages(items))
        {
            var lengthMm = RipPageLengthMm(pieces, marginMm);
            for (var copy = 0; copy < pieces[0].PrintQuantity; copy++)
                AddPage(document, sources, pieces, mediaWidthMm, lengthMm, marks);
        }
        document.Save(path);
    }

    /// <summary>The pieces of each RIP page: an original item first, then its production copies.</summary>
    public static IEnumerable<List<SourceItem>> RipPages(IReadOnlyList<SourceItem> items) =>
        items.Where(item => !item.IsProductionCopy)
            .Select(original => items.Where(item => item.ProductionSource == original).Prepend(original).ToList());

    /// <summary>A RIP page ends at its lowest piece plus the margin.</summary>
    public static double RipPageLengthMm(IEnumerable<SourceItem> pieces, double marginMm) =>
        pieces.Max(piece => piece.CenterYMm + piece.BoundsHeightMm / 2) + marginMm;

    private static void AddPage(PdfDocument document, SourceCache sources, IEnumerable<SourceItem> items, double widthMm, double lengthMm, CutSettings? marks)
    {
        var page = document.AddPage();
        page.Width = XUnit.FromMillimeter(widthMm);
        page.Height = XUnit.FromMillimeter(lengthMm);
        using var gfx = XGraphics.FromPdfPage(page);
        foreach (var item in items)
            DrawItem(gfx, sources.For(item), item);
        if (marks is { RegistrationMarksEnabled: true })
            DrawMarks(gfx, widthMm, lengthMm, marks);
    }

    /// <summary>Mirror first, then turn about the item's centre, then move to its place: the order
    /// CutExportService maps contours in.</summary>
    private static void DrawItem(XGraphics gfx, XImage source, SourceItem item)
    {
        var state = gfx.Save();
        gfx.TranslateTransform(item.CenterXMm * PointsPerMm, item.CenterYMm * PointsPerMm);
        gfx.RotateTransform(item.RotationDeg);
        gfx.ScaleTransform(item.MirrorHorizontal ? -1 : 1, item.MirrorVertical ? -1 : 1);
        var width = item.WidthMm * PointsPerMm;
        var height = item.HeightMm * PointsPerMm;
        // PDFsharp draws a /Rotate 90 or 270 page turned, but scaled by its unturned size from the box's bottom-left corner.
        if (source is XPdfForm form && form.Page!.Rotate % 180 != 0)
            gfx.ScaleAtTransform(form.PointWidth / form.PointHeight, form.PointHeight / form.PointWidth, -width / 2, height / 2);
        gfx.DrawImage(source, -width / 2, -height / 2, width, height);
        gfx.Restore(state);
    }

    private static void DrawMarks(XGraphics gfx, double widthMm, double lengthMm, CutSettings marks)
    {
        foreach (var mark in CutExportService.RegistrationPrimitives(widthMm, lengthMm, marks))
        {
            var pen = new XPen(XColors.Black, Math.Max(mark.StrokeWidthMm, 0.1) * PointsPerMm);
            if (!mark.IsRectangle)
                gfx.DrawLine(pen, mark.X1 * PointsPerMm, mark.Y1 * PointsPerMm, mark.X2 * PointsPerMm, mark.Y2 * PointsPerMm);
            else if (mark.IsFilled)
                gfx.DrawRectangle(XBrushes.Black, mark.X1 * PointsPerMm, mark.Y1 * PointsPerMm, mark.X2 * PointsPerMm, mark.Y2 * PointsPerMm);
            else
                gfx.DrawRectangle(pen, mark.X1 * PointsPerMm, mark.Y1 * PointsPerMm, mark.X2 * PointsPerMm, mark.Y2 * PointsPerMm);
        }
    }

    /// <summary>Each source file is embedded once per document; a PDF file's form is turned to
    /// the page that each item draws.</summary>
    private sealed class SourceCache : IDisposable
    {
        private readonly Dictionary<string, XImage> _images = new(StringComparer.OrdinalIgnoreCase);

        public XImage For(SourceItem item)
        {
            if (!_images.TryGetValue(item.FilePath, out var image))
            {
                image = item.IsPdf ? XPdfForm.FromFile(item.FilePath) : LoadImage(item);
                _images[item.FilePath] = image;
            }
            if (image is XPdfForm form)
                form.PageIndex = item.PageIndex;
            return image;
        }

        private static XImage LoadImage(SourceItem item)
        {
            if (item.ImagePath != null && DirectImageExtensions.Contains(Path.GetExtension(item.ImagePath).ToLowerInvariant()))
                return XImage.FromFile(item.ImagePath);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(item.Preview!));
            var png = new MemoryStream();
            encoder.Save(png);
            png.Position = 0;
            return XImage.FromStream(png);
        }

        public void Dispose()
        {
            foreach (var image in _images.Values)
                image.Dispose();
        }
    }
}
