using System.IO;
using System.Windows.Media.Imaging;

namespace Taldabex.Models;

/// <summary>
/// Uma arte posicionada na mídia: a origem (imagem ou página de PDF) e a geometria em mm.
/// </summary>
public class SourceItem
{
    public string FilePath { get; init; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public int PageIndex { get; init; }
    public bool IsPdf { get; init; }
    /// <summary>The image file for an image; null for a PDF page.</summary>
    public string? ImagePath { get; init; }
    /// <summary>Full-resolution raster, frozen so it can cross threads.</summary>
    public BitmapSource? Preview { get; init; }
    /// <summary>PNG of a rendered PDF page; null for images.</summary>
    public byte[]? RasterPng { get; init; }
    public double NativeWidthMm { get; init; }
    public double NativeHeightMm { get; init; }
    public int NativePixelWidth { get; init; }
    public int NativePixelHeight { get; init; }

    /// <summary>Printed size, in mm.</summary>
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    /// <summary>Top-left corner of the unrotated box; the item turns about the box's centre.</summary>
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double RotationDeg { get; set; }
    public bool MirrorHorizontal { get; set; }
    public bool MirrorVertical { get; set; }

    /// <summary>Pieces of this art on the media, the item itself included.</summary>
    public int Copies { get; set; } = 1;
    /// <summary>Times the item is printed.</summary>
    public int PrintQuantity { get; set; } = 1;
    public string? GarmentSize { get; set; }
    public string? CustomerName { get; set; }
    public string? ShirtNumber { get; set; }
    /// <summary>The item this one is a production copy of; null for an original.</summary>
    public SourceItem? ProductionSource { get; private set; }
    public bool IsProductionCopy => ProductionSource != null;

    /// <summary>Pixels per inch at the current printed width.</summary>
    public double EffectiveDpi => WidthMm > 0 ? NativePixelWidth / (WidthMm / 25.4) : 0;

    /// <summary>Width of the axis-aligned box of the turned item.</summary>
    public double BoundsWidthMm => Math.Abs(WidthMm * Cos) + Math.Abs(HeightMm * Sin);
    public double BoundsHeightMm => Math.Abs(WidthMm * Sin) + Math.Abs(HeightMm * Cos);
    private double Cos => Math.Cos(RotationDeg * Math.PI / 180);
    private double Sin => Math.Sin(RotationDeg * Math.PI / 180);

    public double CenterXMm
    {
        get => XMm + WidthMm / 2;
        set => XMm = value - WidthMm / 2;
    }

    public double CenterYMm
    {
        get => YMm + HeightMm / 2;
        set => YMm = value - HeightMm / 2;
    }

    public string ProductionLabel => string.Join(" · ",
        new[] { GarmentSize, CustomerName, ShirtNumber }.Where(text => !string.IsNullOrWhiteSpace(text)));

    public void ScaleBy(double factor)
    {
        WidthMm *= factor;
        HeightMm *= factor;
    }

    public void SetWidthKeepAspect(double widthMm)
    {
        // The native aspect stands in when the current size has collapsed to zero.
        var aspect = WidthMm > 0 ? HeightMm / WidthMm : NativeHeightMm / NativeWidthMm;
        WidthMm = widthMm;
        HeightMm = widthMm * aspect;
    }

    /// <summary>A new piece of the same art, size, turn, mirror and production data.</summary>
    public SourceItem CloneForProductionCopy() => new()
    {
        FilePath = FilePath,
        PageIndex = PageIndex,
        IsPdf = IsPdf,
        ImagePath = ImagePath,
        Preview = Preview,
        RasterPng = RasterPng,
        NativeWidthMm = NativeWidthMm,
        NativeHeightMm = NativeHeightMm,
        NativePixelWidth = NativePixelWidth,
        NativePixelHeight = NativePixelHeight,
        WidthMm = WidthMm,
        HeightMm = HeightMm,
        RotationDeg = RotationDeg,
        MirrorHorizontal = MirrorHorizontal,
        MirrorVertical = MirrorVertical,
        PrintQuantity = PrintQuantity,
        GarmentSize = GarmentSize,
        CustomerName = CustomerName,
        ShirtNumber = ShirtNumber,
        ProductionSource = this,
    };
}
