namespace Taldabex.Services;

/// <summary>Conteúdo de um arquivo de projeto (.wcr, .crw, .alnovio), gravado em JSON.</summary>
public class ProjectData
{
    public string? Format { get; set; }
    public string? Author { get; set; }
    public string? Company { get; set; }
    public string? CreatedAt { get; set; }
    public string? ProjectName { get; set; }
    /// <summary>Base64 PNG of the sheet; the Explorer thumbnail handler reads it by this name.</summary>
    public string? PreviewPng { get; set; }
    /// <summary>0 is "RIP por arquivo", 1 "Montagem conjunta".</summary>
    public int WorkModeIndex { get; set; }
    public double MediaWidthCm { get; set; }
    public double MediaLengthCm { get; set; }
    public double MarginMm { get; set; }
    public string? Printer { get; set; }
    public string? MediaType { get; set; }
    public bool CutAfter { get; set; }
    public List<ProjectItem> Items { get; set; } = new();
}

public class ProjectItem
{
    public string FilePath { get; set; } = "";
    public int PageIndex { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double RotationDeg { get; set; }
    public bool MirrorHorizontal { get; set; }
    public bool MirrorVertical { get; set; }
    public int Copies { get; set; } = 1;
    public int PrintQuantity { get; set; } = 1;
    public string? GarmentSize { get; set; }
    public string? CustomerName { get; set; }
    public string? ShirtNumber { get; set; }
}
