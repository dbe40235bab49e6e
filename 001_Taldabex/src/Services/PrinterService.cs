/*
 * Queries local Windows print queues through System.Printing to list printers, describe quality
 * options and read default media size and margins, alongside a fixed limits table keyed by printer
 * name. Each method that reads a queue opens its own LocalPrintServer and queue and shares no
 * state with the others. Failures come back as an empty list, empty lists or null rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;

namespace Taldabex.Services;

public class PrinterService
{
    // DIPs are 1/96 inch; convert to millimetres (25.4 mm per inch / 96).
    private const double DipToMm = 25.4 / 96.0;

    /// <summary>
    /// Returns full queue names sorted with the default string comparer; if enumeration throws, the
    /// caller gets an empty list instead.
    /// </summary>
    public List<string> GetPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues()
                         .Select(q => q.FullName)
                         .OrderBy(n => n)
                         .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Matching is a case-insensitive substring test, so any queue name containing "T3100X" gets
    /// the same fixed limits, and every other name yields null.
    /// </summary>
    public PrinterMediaLimits? GetMediaLimits(string printerName)
    {
        if (printerName.Contains("SC-T3100X", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("T3100X", StringComparison.OrdinalIgnoreCase))
            return new PrinterMediaLimits(89, 610, 127, 91000);
        return null;
    }

    public (List<string> Resolutions, List<string> MediaTypes, List<string> OutputColors) GetQuality(string printerName)
    {
        var resolutions  = new List<string>();
        var mediaTypes   = new List<string>();
        var outputColors = new List<string>();

        try
        {
            using var server = new LocalPrintServer();
            using var queue  = server.GetPrintQueue(printerName);
            var caps = queue.GetPrintCapabilities();

            foreach (var r in caps.PageResolutionCapability)
            {
                // If X or Y is absent only the qualitative label remains; with both absent an
                // empty string is still added.
                var primary   = r.X != null && r.Y != null ? $"{r.X}×{r.Y} dpi" : "";
                var qualitive = r.QualitativeResolution?.ToString() ?? "";
                resolutions.Add(string.Join(" ", new[] { primary, qualitive }.Where(s => s.Length > 0)));
            }

            foreach (var mt  in caps.PageMediaTypeCapability) mediaTypes.Add(mt.ToString());
            foreach (var oc  in caps.OutputColorCapability)   outputColors.Add(oc.ToString());
        }
        catch { }

        // Distinct drops repeated labels, such as two capabilities that render to the same text.
        return (resolutions.Distinct().ToList(),
                mediaTypes.Distinct().ToList(),
                outputColors.Distinct().ToList());
    }

    public PrinterMedia? GetMedia(string printerName)
    {
        // Dimensions: prefer the default print ticket's page size, then fall back
        // to the imageable area's extent; sizes and margins are returned in millimetres.
        try
        {
            using var server = new LocalPrintServer();
            using var queue  = server.GetPrintQueue(printerName);

            var ticket = queue.DefaultPrintTicket;

            // Ticket sizes are in 1/96-inch units whatever the variable names say; a missing size
            // becomes 0 so the imageable area can supply it below.
            double widthMm  = ticket.PageMediaSize?.Width  ?? 0;
            double heightMm = ticket.PageMediaSize?.Height ?? 0;

            // Scaling by DipToMm gives millimetres, e.g. an A4 width of about 793.7 units becomes
            // 210.
            double widthIn  = widthMm  * DipToMm;
            double heightIn = heightMm * DipToMm;

            double marginLeftMm    = 0;
            double marginTopMm     = 0;
            double marginRightMm   = 0;
            double marginBottomMm  = 0;

            var caps   = queue.GetPrintCapabilities();
            var imgArea = caps.PageImageableArea;

            if (imgArea != null)
            {
                marginLeftMm  = imgArea.OriginWidth                                  * DipToMm;
                marginTopMm   = imgArea.OriginHeight                                 * DipToMm;
                // The right margin is the page left over after origin and extent, e.g. 793.7 − 16
                // − 761.7 = 16 units, about 4.2 mm; it stays 0 when the ticket gave no width.
                if (widthMm  > 0)
                    marginRightMm  = (widthMm  - imgArea.OriginWidth - imgArea.ExtentWidth)  * DipToMm;
                if (heightMm > 0)
                    marginBottomMm = (heightMm - imgArea.OriginHeight - imgArea.ExtentHeight) * DipToMm;

                // With no ticket size the page is taken as origin plus extent, which leaves the
                // right and bottom margins at 0.
                if (widthIn  <= 0)
                    widthIn  = (imgArea.OriginWidth + imgArea.ExtentWidth)  * DipToMm;
                if (heightIn <= 0)
                    heightIn = (imgArea.OriginHeight + imgArea.ExtentHeight) * DipToMm;
            }

            // Clamping keeps margins non-negative when origin plus extent overruns the ticket
            // size.
            marginLeftMm   = Math.Max(0, marginLeftMm);
            marginTopMm    = Math.Max(0, marginTopMm);
            marginRightMm  = Math.Max(0, marginRightMm);
            marginBottomMm = Math.Max(0, marginBottomMm);

            // Null means neither the ticket nor the imageable area gave a positive size.
            if (widthIn <= 0 || heightIn <= 0) return null;

            return new PrinterMedia(widthIn, heightIn, marginLeftMm, marginTopMm, marginRightMm, marginBottomMm);
        }
        catch
        {
            // Any exception, such as an unknown queue name, also yields null.
            return null;
        }
    }
}
