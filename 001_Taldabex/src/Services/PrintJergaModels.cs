/*
 * Describes printer media size and margins in millimetres, with one uniform margin taken as the
 * largest side, and the media width and length limits.
 */
namespace Taldabex.Services;

public record PrinterMedia(
    double WidthMm,
    double HeightMm,
    double MarginLeftMm,
    double MarginTopMm,
    double MarginRightMm,
    double MarginBottomMm)
{
    public double UniformMarginMm => Math.Max(Math.Max(MarginLeftMm, MarginRightMm), Math.Max(MarginTopMm, MarginBottomMm));
}

public record PrinterMediaLimits(
    double MinWidthMm,
    double MaxWidthMm,
    double MinLengthMm,
    double MaxLengthMm);
