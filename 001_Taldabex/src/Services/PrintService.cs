using Taldabex.Models;

namespace Taldabex.Services;

public sealed class PrintService
{
    /// <summary>Pages that "RIP por arquivo" outputs: each original item PrintQuantity times; its
    /// production copies share its page.</summary>
    public static int CountRipOutputPages(IEnumerable<SourceItem> items) =>
        items.Where(item => !item.IsProductionCopy).Sum(item => item.PrintQuantity);
}
