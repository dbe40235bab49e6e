/*
 * Keeps a fixed list of named paper sizes in millimetres, width before height, and finds one by
 * name ignoring case; an unknown name throws ArgumentException instead of returning null.
 */
namespace Taldabex.Common;

public sealed record PaperSize(string Name, double WidthMm, double HeightMm)
{
    /// <summary>
    /// Only the name is returned, so boxes bound to these records show the name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Tamanhos de papel usados como presets de mídia e de item.</summary>
public static class PaperSizes
{
    public static IReadOnlyList<PaperSize> All { get; } = new PaperSize[]
    {
        new("A0", 841, 1189),
        new("A1", 594, 841),
        new("A2", 420, 594),
        new("A3", 297, 420),
        new("A4", 210, 297),
        new("A5", 148, 210),
        new("A6", 105, 148),
        new("Letter", 215.9, 279.4),
    };

    public static PaperSize Find(string name) =>
        All.FirstOrDefault(size => string.Equals(size.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Tamanho de papel desconhecido: {name}", nameof(name));
}
