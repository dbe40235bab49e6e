/*
 * Reads one page of a PDF and returns the stroked paths painted in a cut colour, as move, line,
 * curve and close commands measured in millimetres from the page's top-left corner. Extract opens
 * the file, maps the page's colour space resources and hands the page content as text to Parse.
 * Parse walks that text token by token, holding operands until an operator arrives and tracking
 * transform, line width and stroke colour across q and Q. Results are cached per full path and
 * page, and reused while the file's last write time is unchanged.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;

namespace Taldabex.Services;

public enum CutVectorCommandKind { Move, Line, Curve, Close }

/// <summary>
/// Close carries no point; Curve uses Point as its end point, with Control1 and Control2 as the
/// Bézier handles.
/// </summary>
public record struct CutVectorCommand(
    CutVectorCommandKind Kind,
    Point Point,
    Point Control1 = default,
    Point Control2 = default);

/// <summary>
/// Holds everything built up before one stroking operator, so it may contain several Move commands
/// when re or repeated m add subpaths.
/// </summary>
public sealed record CutVectorPath(IReadOnlyList<CutVectorCommand> Commands);

public sealed class PdfCutContourService
{
    /// <summary>
    /// Converts PDF points (1/72 inch) to millimetres, so 72 pt gives 25.4 mm.
    /// </summary>
    private const double PointToMm = 25.4 / 72.0;

    /// <summary>
    /// The stored write time lets a changed file be parsed again instead of returning older paths.
    /// </summary>
    private readonly Dictionary<(string Path, int PageIndex), (DateTime Modified, IReadOnlyList<CutVectorPath> Paths)> _cache = new();

    /// <summary>
    /// Returns an empty list when the file is absent or the page index is outside the document, and
    /// those results are not cached.
    /// </summary>
    public IReadOnlyList<CutVectorPath> Extract(string filePath, int pageIndex)
    {
        if (!File.Exists(filePath))
            return Array.Empty<CutVectorPath>();

        var key = (Path.GetFullPath(filePath), pageIndex);
        var modified = File.GetLastWriteTimeUtc(filePath);
        // The lock covers only the lookup and the store; parsing runs outside it, so two callers
        // missing the same key may both parse, and the later store replaces the earlier.
        lock (_cache)
        {
            if (_cache.TryGetValue(key, out var cached) && cached.Modified == modified)
                return cached.Paths;
        }

        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
        if (pageIndex < 0 || pageIndex >= document.PageCount)
            return Array.Empty<CutVectorPath>();

        var page = document.Pages[pageIndex];
        var content = ContentReader.ReadContent(page).ToContent();
        // CS names a colour space through a page resource key, so each key is mapped to the space
        // it stands for, such as [ /Separation /CutContour /DeviceCMYK 5 0 R ].
        var colorSpaces = page.Resources.Elements.GetDictionary("/ColorSpace")?.Elements
            .ToDictionary(entry => entry.Key, entry => ((entry.Value as PdfReference)?.Value ?? entry.Value)?.ToString() ?? "");
        // ASCII decoding turns any byte above 127 into '?'; Parse reads only operator and number
        // tokens. A page with no /ColorSpace dictionary passes an empty map, so CS keeps the raw
        // token as the space name.
        var paths = Parse(System.Text.Encoding.ASCII.GetString(content), page.Height.Point, colorSpaces ?? new Dictionary<string, string>());

        lock (_cache)
            _cache[key] = (modified, paths);
        return paths;
    }

    /// <summary>
    /// Operands collect in tokens until an operator token arrives; the operator reads its values
    /// from the end of that list. Path commands collect in currentCommands and become one
    /// CutVectorPath only when a stroking operator paints them in a cut colour.
    /// </summary>
    private static IReadOnlyList<CutVectorPath> Parse(string content, double pageHeightPt, IReadOnlyDictionary<string, string> colorSpaces)
    {
        var result = new List<CutVectorPath>();
        var currentCommands = new List<CutVectorCommand>();
        var tokens = new List<string>();
        var state = new GraphicsState();
        var stateStack = new Stack<GraphicsState>();

        // Splitting is on whitespace only, so every token that is not in the operator list is kept
        // as an operand.
        foreach (var token in content.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
        {
            if (!IsOperator(token))
            {
                tokens.Add(token);
                continue;
            }

            switch (token)
            {
                // GraphicsState and its Matrix are value types, so Push stores a full copy and Q
                // restores transform, width and colour exactly as they were at q.
                case "q":
                    stateStack.Push(state);
                    break;
                // A Q with an empty stack changes nothing and only drops the pending operands.
                case "Q" when stateStack.Count > 0:
                    state = stateStack.Pop();
                    break;
                case "cm":
                {
                    // The last six numbers are prepended, so they apply before the transforms
                    // already in force; 1 0 0 1 10 20 cm shifts later points by 10 and 20 units.
                    var values = Numbers(tokens, 6);
                    if (values is not null)
                        state.Transform.Prepend(new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]));
                    break;
                }
                case "w":
                {
                    // The width is kept in user units as written, not scaled by the transform, and
                    // is compared with 2 when a path is stroked.
                    var width = LastNumber(tokens);
                    if (width is not null)
                        state.LineWidth = width.Value;
                    break;
                }
                case "CS":
                {
                    // Only the colour space is kept, a resource key replaced by the space it names;
                    // SC or SCN later checks it for a separation named CutContour.
                    var name = tokens.LastOrDefault() ?? "";
                    state.StrokeColorSpace = colorSpaces.TryGetValue(name, out var space) ? space : name;
                    break;
                }
                // Only a CMYK stroke of 0 1 0 0 counts as a cut stroke.
                case "K":
                    state.IsCutStroke = IsProcessMagenta(tokens);
                    break;
                // Only an RGB stroke of 1 0 1 counts as a cut stroke.
                case "RG":
                    state.IsCutStroke = IsRgbMagenta(tokens);
                    break;
                // Besides either magenta, any operands count once the current stroke space names
                // CutContour, whatever tint they give.
                case "SC" or "SCN":
                    state.IsCutStroke = IsProcessMagenta(tokens) || IsRgbMagenta(tokens) || state.StrokeColorSpace.Contains("CutContour", StringComparison.OrdinalIgnoreCase);
                    break;
                case "G":
                    state.IsCutStroke = false;
                    break;
                // Points are transformed when recorded, so a later cm does not move points already
                // in the path.
                case "m" when PointFrom(tokens, state.Transform) is { } start:
                    currentCommands.Add(Command(CutVectorCommandKind.Move, ToTopLeft(start, pageHeightPt)));
                    break;
                case "l" when PointFrom(tokens, state.Transform) is { } end:
                    currentCommands.Add(Command(CutVectorCommandKind.Line, ToTopLeft(end, pageHeightPt)));
                    break;
                case "c" when Numbers(tokens, 6) is { } curve:
                {
                    var c1 = ToTopLeft(state.Transform.Transform(new Point(curve[0], curve[1])), pageHeightPt);
                    var c2 = ToTopLeft(state.Transform.Transform(new Point(curve[2], curve[3])), pageHeightPt);
                    var end = ToTopLeft(state.Transform.Transform(new Point(curve[4], curve[5])), pageHeightPt);
                    currentCommands.Add(new CutVectorCommand(CutVectorCommandKind.Curve, end, c1, c2));
                    break;
                }
                // The first control is the Point of the last recorded command, and v is skipped
                // while no command exists.
                case "v" when Numbers(tokens, 4) is { } shortcut && currentCommands.Count > 0:
                {
                    var current = currentCommands[^1].Point;
                    var c2 = ToTopLeft(state.Transform.Transform(new Point(shortcut[0], shortcut[1])), pageHeightPt);
                    var end = ToTopLeft(state.Transform.Transform(new Point(shortcut[2], shortcut[3])), pageHeightPt);
                    currentCommands.Add(new CutVectorCommand(CutVectorCommandKind.Curve, end, current, c2));
                    break;
                }
                case "y" when Numbers(tokens, 4) is { } shortcut:
                {
                    var c1 = ToTopLeft(state.Transform.Transform(new Point(shortcut[0], shortcut[1])), pageHeightPt);
                    var end = ToTopLeft(state.Transform.Transform(new Point(shortcut[2], shortcut[3])), pageHeightPt);
                    // The end point is repeated as the second control, which is how y is defined.
                    currentCommands.Add(new CutVectorCommand(CutVectorCommandKind.Curve, end, c1, end));
                    break;
                }
                // Each corner is transformed on its own, so a rotating or skewing matrix gives the
                // right quadrilateral; 10 20 30 40 re has corners (10,20), (40,20), (40,60) and
                // (10,60) before transformation.
                case "re" when Numbers(tokens, 4) is { } rect:
                {
                    var p1 = ToTopLeft(state.Transform.Transform(new Point(rect[0], rect[1])), pageHeightPt);
                    var p2 = ToTopLeft(state.Transform.Transform(new Point(rect[0] + rect[2], rect[1])), pageHeightPt);
                    var p3 = ToTopLeft(state.Transform.Transform(new Point(rect[0] + rect[2], rect[1] + rect[3])), pageHeightPt);
                    var p4 = ToTopLeft(state.Transform.Transform(new Point(rect[0], rect[1] + rect[3])), pageHeightPt);
                    currentCommands.Add(Command(CutVectorCommandKind.Move, p1));
                    currentCommands.Add(Command(CutVectorCommandKind.Line, p2));
                    currentCommands.Add(Command(CutVectorCommandKind.Line, p3));
                    currentCommands.Add(Command(CutVectorCommandKind.Line, p4));
                    currentCommands.Add(Command(CutVectorCommandKind.Close, default));
                    break;
                }
                case "h":
                    currentCommands.Add(Command(CutVectorCommandKind.Close, default));
                    break;
                // s closes the subpath and is then kept or dropped exactly like S.
                case "s":
                    currentCommands.Add(Command(CutVectorCommandKind.Close, default));
                    goto case "S";
                case "S":
                    // Kept only with a cut colour, a width of at most 2 and at least two commands;
                    // the list is cleared in every case so the next path starts empty.
                    if (state.IsCutStroke && state.LineWidth <= 2 && currentCommands.Count >= 2)
                        result.Add(new CutVectorPath(currentCommands.ToArray()));
                    currentCommands.Clear();
                    break;
                // A Close is added unless the path already ends with one, then the fill-and-stroke
                // branch decides.
                case "b*":
                case "b":
                    if (currentCommands.Count == 0 || currentCommands[^1].Kind != CutVectorCommandKind.Close)
                        currentCommands.Add(Command(CutVectorCommandKind.Close, default));
                    goto case "B";
                case "B*":
                case "B":
                    if (state.IsCutStroke && state.LineWidth <= 2 && currentCommands.Count >= 2)
                        result.Add(new CutVectorPath(currentCommands.ToArray()));
                    currentCommands.Clear();
                    break;
                // Fill-only and no-paint operators discard the path, so filled shapes never become
                // cut paths even in a cut colour.
                case "f*":
                case "f":
                case "n":
                    currentCommands.Clear();
                    break;
            }

            // Every listed operator consumes the pending operands, including W, W*, cs, scn and
            // the marked-content operators that have no case.
            tokens.Clear();
        }

        return result;
    }

    /// <summary>
    /// Tokens outside this set are treated as operands; each handler reads only the trailing values
    /// it needs, so extra earlier tokens are ignored.
    /// </summary>
    private static bool IsOperator(string token) => token is
        "b" or "B" or "b*" or "B*" or "BDC" or "BMC" or "c" or "cm" or "cs" or "CS" or "d" or "Do" or "EMC" or "f" or "f*" or
        "G" or "gs" or "h" or "j" or "J" or "K" or "l" or "m" or "M" or "n" or "q" or "Q" or "RG" or "re" or "s" or
        "S" or "SC" or "scn" or "SCN" or "v" or "w" or "W" or "W*" or "y";

    private static bool IsProcessMagenta(List<string> values)
    {
        var numbers = Numbers(values, 4);
        // Cyan, yellow and black must lie within 0.001 of zero and magenta must reach 0.995.
        return numbers is not null && Math.Abs(numbers[0]) < 0.001 && numbers[1] >= 0.995 && Math.Abs(numbers[2]) < 0.001 && Math.Abs(numbers[3]) < 0.001;
    }

    private static bool IsRgbMagenta(List<string> values)
    {
        var numbers = Numbers(values, 3);
        // Red and blue must reach 0.995 and green must lie within 0.001 of zero.
        return numbers is not null && numbers[0] >= 0.995 && Math.Abs(numbers[1]) < 0.001 && numbers[2] >= 0.995;
    }

    private static Point? PointFrom(List<string> values, Matrix transform)
    {
        var numbers = Numbers(values, 2);
        return numbers is null ? null : transform.Transform(new Point(numbers[0], numbers[1]));
    }

    /// <summary>
    /// Takes exactly count values from the end of the list and returns null if too few exist or any
    /// fails to parse; /CS0 0 1 0 0 with count 4 gives [0, 1, 0, 0]. The invariant culture keeps
    /// '.' as the decimal separator on every locale.
    /// </summary>
    private static double[]? Numbers(List<string> values, int count)
    {
        if (values.Count < count)
            return null;
        var result = new double[count];
        var offset = values.Count - count;
        for (int i = 0; i < count; i++)
        {
            if (!double.TryParse(values[offset + i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                return null;
        }
        return result;
    }

    /// <summary>
    /// Only the final token is read, so earlier leftover tokens do not block w.
    /// </summary>
    private static double? LastNumber(List<string> values)
    {
        return values.Count > 0 && double.TryParse(values[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Flips the y axis to a top-left origin and converts to millimetres: on an 842 pt page, (72,
    /// 742) becomes (25.4, 35.28).
    /// </summary>
    private static Point ToTopLeft(Point pdfPoint, double pageHeightPt) =>
        new(pdfPoint.X * PointToMm, (pageHeightPt - pdfPoint.Y) * PointToMm);

    /// <summary>
    /// Builds a command with no control points, as used for moves, lines and closes.
    /// </summary>
    private static CutVectorCommand Command(CutVectorCommandKind kind, Point point) =>
        new(kind, point, default, default);

    /// <summary>
    /// The initialisers run through the declared parameterless constructor, so new GraphicsState()
    /// starts with the identity matrix, width 1, no cut colour and an empty space name.
    /// </summary>
    private struct GraphicsState
    {
        public Matrix Transform = Matrix.Identity;
        public double LineWidth = 1;
        public bool IsCutStroke;
        public string StrokeColorSpace = "";

        public GraphicsState()
        {
        }
    }
}
