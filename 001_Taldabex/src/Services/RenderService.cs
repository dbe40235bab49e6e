/*
 * Turns a file on disk into the items used for layout. Load chooses the path by the lowercase
 * extension: a PDF is read once and each page is rendered to PNG at 300 dpi, giving one item per
 * page, while a listed image format is decoded into a single frozen frame. Millimetre sizes come
 * from the image's dpi or from the PDF page size in points. The native and working sizes start out
 * equal. Any failure, including an unknown extension, is rethrown as InvalidDataException naming
 * the file.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Taldabex.Models;

namespace Taldabex.Services;

/// <summary>
/// Carrega arte do disco: uma imagem vira um item, um PDF vira um item por página.
/// </summary>
public sealed class RenderService
{
    /// <summary>
    /// Resolution for rendering PDF pages; it is cast to int when passed on. At this value a page
    /// 210 mm wide becomes about 2480 px (210 / 25.4 × 300).
    /// </summary>
    private const double PdfRenderDpi = 300;
    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif" };

    public List<SourceItem> Load(string path)
    {
        try
        {
            // GetExtension keeps the dot, and lowering it lets ".PNG" match the list; a path with
            // no extension gives an empty string and ends in NotSupportedException.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".pdf")
                return LoadPdf(path);
            if (ImageExtensions.Contains(extension))
                return new List<SourceItem> { LoadImage(path) };
            throw new NotSupportedException("formato não suportado.");
        }
        catch (Exception ex)
        {
            // Wraps every exception, including the unsupported-format one, so callers only need to
            // catch InvalidDataException; the inner exception is kept.
            throw new InvalidDataException($"Não foi possível abrir '{Path.GetFileName(path)}': {ex.Message}", ex);
        }
    }

    private static SourceItem LoadImage(string path)
    {
        BitmapFrame frame;
        // OnLoad decodes all pixels while the stream is open, so disposing it afterwards is
        // allowed; Freeze makes the frame read-only and usable from other threads.
        using (var stream = File.OpenRead(path))
            frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        // WPF reports 96 dpi for a file that stores no resolution.
        var widthMm = frame.PixelWidth / frame.DpiX * 25.4;
        // Example: 960 px tall at 96 dpi gives 960 / 96 × 25.4 = 254 mm.
        var heightMm = frame.PixelHeight / frame.DpiY * 25.4;
        return new SourceItem
        {
            FilePath = path,
            ImagePath = path,
            Preview = frame,
            NativeWidthMm = widthMm,
            NativeHeightMm = heightMm,
            NativePixelWidth = frame.PixelWidth,
            NativePixelHeight = frame.PixelHeight,
            WidthMm = widthMm,
            HeightMm = heightMm,
        };
    }

    private static List<SourceItem> LoadPdf(string path)
    {
        // The same byte array goes to the page-size query and to every page render, so the file is
        // read only once.
        var bytes = File.ReadAllBytes(path);
        var sizes = PDFtoImage.Conversion.GetPageSizes(bytes);
        var items = new List<SourceItem>();
        // One item per page; a PDF that reports no pages returns an empty list.
        for (var index = 0; index < sizes.Count; index++)
        {
            using var png = new MemoryStream();
            // Each page is rendered on its own; its PNG bytes are kept as RasterPng and also
            // decoded for the preview.
            PDFtoImage.Conversion.SavePng(png, bytes, index, options: new PDFtoImage.RenderOptions { Dpi = (int)PdfRenderDpi });
            var raster = png.ToArray();
            var preview = DecodePng(raster);
            // Page sizes are in PDF points of 1/72 inch.
            var widthMm = sizes[index].Width / 72.0 * 25.4;
            // Example: a page 595 pt wide is 595 / 72 × 25.4 ≈ 209.9 mm.
            var heightMm = sizes[index].Height / 72.0 * 25.4;
            items.Add(new SourceItem
            {
                FilePath = path,
                PageIndex = index,
                IsPdf = true,
                Preview = preview,
                RasterPng = raster,
                NativeWidthMm = widthMm,
                NativeHeightMm = heightMm,
                NativePixelWidth = preview.PixelWidth,
                NativePixelHeight = preview.PixelHeight,
                WidthMm = widthMm,
                HeightMm = heightMm,
            });
        }
        return items;
    }

    private static BitmapSource DecodePng(byte[] png)
    {
        var image = new BitmapImage();
        using (var memory = new MemoryStream(png))
        {
            image.BeginInit();
            // OnLoad makes EndInit decode right away, so the MemoryStream can be disposed when the
            // using block ends.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = memory;
            image.EndInit();
        }
        image.Freeze();
        return image;
    }
}
