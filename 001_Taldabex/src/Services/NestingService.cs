using Taldabex.Models;

namespace Taldabex.Services;

/// <summary>
/// Encaixe em prateleiras: os itens seguem da esquerda para a direita e, quando não cabem mais
/// na largura útil, começam uma nova fileira abaixo da mais alta da fileira atual.
/// </summary>
public sealed class NestingService
{
    /// <summary>Places every item by its turned bounds and returns the media length used, in mm,
    /// bottom margin included.</summary>
    public double Arrange(IReadOnlyList<SourceItem> items, double mediaWidthMm, double marginMm, double gapMm)
    {
        var right = mediaWidthMm - marginMm;
        double x = marginMm, y = marginMm, shelfHeight = 0;
        foreach (var item in items)
        {
            var width = item.BoundsWidthMm;
            var height = item.BoundsHeightMm;
            // An item wider than the usable width still gets a shelf of its own.
            if (x > marginMm && x + width > right)
            {
                x = marginMm;
                y += shelfHeight + gapMm;
                shelfHeight = 0;
            }
            item.CenterXMm = x + width / 2;
            item.CenterYMm = y + height / 2;
            x += width + gapMm;
            shelfHeight = Math.Max(shelfHeight, height);
        }
        return y + shelfHeight + marginMm;
    }
}
