/*
 * Prints through the Windows print queue as an XPS job. Print builds a print ticket, either from a
 * saved DEVMODE or from the queue's own ticket, and sets the media size, type and colour on it. If
 * the printer offers it, Print also adds a roll cut at the end of the job, and the queue then
 * validates the ticket. The pages are drawn as WPF visuals in millimetres, with images
 * colour-converted once per file and page, and written in a single batch. The validated ticket is
 * then kept for saving with a preset.
 */
using System.IO;
using System.Printing;
using System.Printing.Interop;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Taldabex.Models;

namespace Taldabex.Services;

/// <summary>
/// Impressão pela fila do Windows (XPS): montagem conjunta em uma página, ou as páginas do RIP
/// por arquivo, com as imagens convertidas pelo perfil ICC escolhido.
/// </summary>
public sealed class PrintService
{
    /// <summary>
    /// WPF uses 96 device-independent pixels per inch, so this is about 3.78 DIPs per millimetre. A
    /// 600 mm wide medium is about 2267.7 DIPs.
    /// </summary>
    private const double DipsPerMm = 96 / 25.4;
    private const string PrintSchemaFramework = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    private const string PrintSchemaKeywords = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";
    /// <summary>
    /// Only the part after the prefix is matched, because drivers declare the keyword namespace
    /// under different prefixes.
    /// </summary>
    private const string RollCutFeature = "JobRollCutAtEndOfJob";
    private const string RollCutOption = "CutSheetAtImageEdge";

    /// <summary>The validated ticket of the last job sent; a printer preset keeps its DEVMODE.</summary>
    public PrintTicket? LastTicket { get; private set; }

    /// <summary>Pages that "RIP por arquivo" outputs: each original item PrintQuantity times; its
    /// production copies share its page.</summary>
    public static int CountRipOutputPages(IEnumerable<SourceItem> items) =>
        items.Where(item => !item.IsProductionCopy).Sum(item => item.PrintQuantity);

    /// <summary>
    /// Called with no items, it returns before any queue is opened, so nothing is sent.
    /// </summary>
    public PrintResult Print(string printerName, IReadOnlyList<SourceItem> items, bool ripPerFile,
        double mediaWidthMm, double mediaLengthMm, double marginMm, string? mediaType, string? color,
        bool cutAfter, ColorManagementOptions colors, CutSettings marks, string? devModeBase64)
    {
        if (items.Count == 0)
            return new PrintResult(false, false);

        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(printerName);
        // The queue's ticket is cloned so that the settings changed below stay off the queue's own
        // ticket object.
        var ticket = devModeBase64 != null
            ? FromDevMode(printerName, devModeBase64)
            : (queue.UserPrintTicket ?? queue.DefaultPrintTicket).Clone();
        ticket.PageMediaSize = new PageMediaSize(mediaWidthMm * DipsPerMm, mediaLengthMm * DipsPerMm);
        // The names are those GetQuality lists: the enum names of the printer's capabilities.
        if (Enum.TryParse<PageMediaType>(mediaType, out var pageMediaType))
            ticket.PageMediaType = pageMediaType;
        if (Enum.TryParse<OutputColor>(color, out var outputColor))
            ticket.OutputColor = outputColor;

        // The cut is requested only when the printer's capabilities offer the cut-at-image-edge
        // option.
        var cutRequested = cutAfter && ListsRollCut(Load(queue.GetPrintCapabilitiesAsXml()));
        if (cutRequested)
            ticket = WithRollCut(ticket);
        var validated = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket, ticket).ValidatedPrintTicket;
        // Validation can drop settings the driver rejects, so the cut is reported as applied only
        // if the validated ticket still holds it.
        var cutApplied = cutRequested && ListsRollCut(Load(validated.GetXmlStream()));

        // Production copies share their original's converted image.
        var images = new Dictionary<(string, int), ImageSource?>();
        ImageSource? ImageFor(SourceItem item)
        {
            var key = (item.FilePath, item.PageIndex);
            // A null result from the conversion is cached as well, so a failing source is not
            // converted again for each copy.
            if (!images.TryGetValue(key, out var image))
                images[key] = image = ColorProfileService.TransformForPrint(item, colors);
            return image;
        }

        var collator = PrintQueue.CreateXpsDocumentWriter(queue).CreateVisualsCollator(validated, validated);
        // Batching makes all the pages one job. EndBatchWrite closes it.
        collator.BeginBatchWrite();
        if (ripPerFile)
        {
            foreach (var pieces in ExportService.RipPages(items))
            {
                var lengthMm = ExportService.RipPageLengthMm(pieces, marginMm);
                // Each RIP page gets its own clone, so its length does not change the validated
                // ticket used by other pages or stored in LastTicket.
                var pageTicket = validated.Clone();
                pageTicket.PageMediaSize = new PageMediaSize(mediaWidthMm * DipsPerMm, lengthMm * DipsPerMm);
                // pieces[0] is the original, so its PrintQuantity decides. An original with
                // quantity 3 and two production copies gives three identical pages, each holding
                // three pieces.
                for (var copy = 0; copy < pieces[0].PrintQuantity; copy++)
                    collator.Write(PageVisual(pieces, ImageFor, mediaWidthMm, lengthMm, marks), pageTicket);
            }
        }
        else
        {
            collator.Write(PageVisual(items, ImageFor, mediaWidthMm, mediaLengthMm, marks), validated);
        }
        collator.EndBatchWrite();

        // Set only after the batch is written. It holds the job-wide ticket, without per-page
        // media sizes.
        LastTicket = validated;
        return new PrintResult(true, cutApplied);
    }

    /// <summary>
    /// Base64 text of the DEVMODE, which FromDevMode turns back into a ticket when Print gets it as
    /// devModeBase64.
    /// </summary>
    public static string ToDevModeBase64(string printerName, PrintTicket ticket)
    {
        using var converter = new PrintTicketConverter(printerName, PrintTicketConverter.MaxPrintSchemaVersion);
        return Convert.ToBase64String(converter.ConvertPrintTicketToDevMode(ticket, BaseDevModeType.UserDefault));
    }

    private static PrintTicket FromDevMode(string printerName, string devModeBase64)
    {
        using var converter = new PrintTicketConverter(printerName, PrintTicketConverter.MaxPrintSchemaVersion);
        return converter.ConvertDevModeToPrintTicket(Convert.FromBase64String(devModeBase64));
    }

    private static XmlDocument Load(Stream xml)
    {
        var document = new XmlDocument();
        document.Load(xml);
        return document;
    }

    /// <summary>Whether a capabilities document or a ticket holds the roll-cut feature with the
    /// cut-at-image-edge option. Prefixes vary between drivers, so names are matched after the colon.</summary>
    private static bool ListsRollCut(XmlDocument document) =>
        RollCutFeatures(document).Any(feature => feature.GetElementsByTagName("Option", PrintSchemaFramework)
            .Cast<XmlElement>().Any(option => option.GetAttribute("name").EndsWith(":" + RollCutOption)));

    private static List<XmlElement> RollCutFeatures(XmlDocument document) =>
        document.GetElementsByTagName("Feature", PrintSchemaFramework).Cast<XmlElement>()
            .Where(feature => feature.GetAttribute("name").EndsWith(":" + RollCutFeature)).ToList();

    private static PrintTicket WithRollCut(PrintTicket ticket)
    {
        var document = Load(ticket.GetXmlStream());
        var root = document.DocumentElement!;
        // Existing roll-cut features are removed first, so the ticket ends up with a single one,
        // holding the option added below.
        foreach (var feature in RollCutFeatures(document))
            feature.ParentNode!.RemoveChild(feature);
        // An empty prefix means the keyword namespace is not declared, so it is declared on the
        // root as "psk".
        var keywords = root.GetPrefixOfNamespace(PrintSchemaKeywords);
        if (string.IsNullOrEmpty(keywords))
        {
            keywords = "psk";
            root.SetAttribute("xmlns:psk", PrintSchemaKeywords);
        }
        // The new elements take the root's prefix, which is bound to the Print Schema framework
        // namespace in which they are created.
        var cut = document.CreateElement(root.Prefix, "Feature", PrintSchemaFramework);
        cut.SetAttribute("name", keywords + ":" + RollCutFeature);
        var option = document.CreateElement(root.Prefix, "Option", PrintSchemaFramework);
        option.SetAttribute("name", keywords + ":" + RollCutOption);
        cut.AppendChild(option);
        root.AppendChild(cut);
        var stream = new MemoryStream();
        document.Save(stream);
        stream.Position = 0;
        return new PrintTicket(stream);
    }

    /// <summary>One page in DIPs: each item mirrored, turned about its centre and moved to its
    /// place, then the registration marks when they are on.</summary>
    private static DrawingVisual PageVisual(IEnumerable<SourceItem> items, Func<SourceItem, ImageSource?> imageFor,
        double widthMm, double lengthMm, CutSettings marks)
    {
        var visual = new DrawingVisual();
        using var dc = visual.RenderOpen();
        // After this scale, every coordinate below is in millimetres.
        dc.PushTransform(new ScaleTransform(DipsPerMm, DipsPerMm));
        // Anything outside the medium, such as an item overhanging its edge, is clipped away.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, widthMm, lengthMm)));
        foreach (var item in items)
        {
            // The pushed transforms apply innermost first: mirror, then turn about the centre,
            // then move to the place. ExportService uses the same order, so print and PDF match.
            dc.PushTransform(new TranslateTransform(item.CenterXMm, item.CenterYMm));
            dc.PushTransform(new RotateTransform(item.RotationDeg));
            dc.PushTransform(new ScaleTransform(item.MirrorHorizontal ? -1 : 1, item.MirrorVertical ? -1 : 1));
            dc.DrawImage(imageFor(item), new Rect(-item.WidthMm / 2, -item.HeightMm / 2, item.WidthMm, item.HeightMm));
            // Three pops undo the three pushes for this item, so the next item starts again from
            // millimetre page space.
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
        if (marks.RegistrationMarksEnabled)
        {
            foreach (var mark in CutExportService.RegistrationPrimitives(widthMm, lengthMm, marks))
            {
                // The stroke width is in millimetres because of the outer scale. Square caps
                // extend each line by half the stroke at both ends.
                var pen = new Pen(Brushes.Black, mark.StrokeWidthMm) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square };
                if (!mark.IsRectangle)
                    dc.DrawLine(pen, new Point(mark.X1, mark.Y1), new Point(mark.X2, mark.Y2));
                else
                    dc.DrawRectangle(mark.IsFilled ? Brushes.Black : null, mark.IsFilled ? null : pen, new Rect(mark.X1, mark.Y1, mark.X2, mark.Y2));
            }
        }
        return visual;
    }
}
