/*
 * Holds the user's interface and print preferences and stores them as indented JSON in a
 * settings.json file under the roaming ApplicationData folder. Load returns defaults when the file
 * is absent or unreadable. When it does read a file, it first rewrites a fixed set of mis-decoded
 * Portuguese words in the text fields. Save writes the whole object back, creating the folder
 * first.
 */
using System.IO;
using System.Text.Json;

namespace Taldabex.Services;

public class AppSettings
{
    public bool CutPanelExpanded { get; set; }
    public bool AutoRotateMedia { get; set; }
    public string LastPrinter { get; set; }
    public string LastMediaType { get; set; }
    public string LastColor { get; set; }
    /// <summary>
    /// Initializers act as defaults, because the deserializer builds the object with these values
    /// and overwrites only the properties present in the JSON. Keys missing from an older file
    /// therefore keep them.
    /// </summary>
    public string Language { get; set; } = "pt-BR";
    public string Theme { get; set; } = "System";
    public bool MediaPanelExpanded { get; set; } = true;
    public bool PrinterPanelExpanded { get; set; } = true;
    public bool ItemPanelExpanded { get; set; } = true;
    public bool AutoFitMedia { get; set; } = true;
    public bool AutoCenterMedia { get; set; } = true;
    public bool AutoLengthMedia { get; set; } = true;
    public string RenderingIntent { get; set; } = "Perceptual";
    public bool BlackPointCompensation { get; set; } = true;
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public List<PrinterPreset> PrinterPresets { get; set; } = new();
    public List<ColorProfileAssignment> ColorProfileAssignments { get; set; } = new();
    public string MediaPreset { get; set; }
    public double? MediaWidthCm { get; set; }
    public double? MediaLengthCm { get; set; }
    public double? MarginMm { get; set; }
    public int? WorkModeIndex { get; set; }
    public bool CutAfter { get; set; }
    public bool ColorManagementEnabled { get; set; }
    public string ColorProfilePath { get; set; }
    public string SkippedUpdateVersion { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoVio",
        "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserializes to null, so the fallback keeps
                // Load from returning null.
                var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
                settings.NormalizeLegacyEncoding();
                return settings;
            }
        }
        catch { }
        // Any failure while reading, parsing or normalizing is swallowed and yields a fresh
        // default instance, so a corrupt file silently resets every setting.
        return new();
    }

    private void NormalizeLegacyEncoding()
    {
        LastMediaType = FixLegacyMojibake(LastMediaType);
        LastColor = FixLegacyMojibake(LastColor);
        MediaPreset = FixLegacyMojibake(MediaPreset);
        foreach (var preset in PrinterPresets)
        {
            // Preset names and assignment keys become empty strings when null, while the other
            // fields may stay null.
            preset.Name = FixLegacyMojibake(preset.Name) ?? "";
            preset.MediaType = FixLegacyMojibake(preset.MediaType);
            preset.Color = FixLegacyMojibake(preset.Color);
        }
        foreach (var profile in ColorProfileAssignments)
        {
            profile.MediaType = FixLegacyMojibake(profile.MediaType) ?? "";
            profile.ColorMode = FixLegacyMojibake(profile.ColorMode) ?? "";
        }
    }

    /// <summary>
    /// Null passes through unchanged. Otherwise each listed broken spelling is replaced with its
    /// corrected form by exact ordinal match, and all other text is left as is.
    /// </summary>
    private static string FixLegacyMojibake(string text) => text?
        .Replace("padrÃ£o", "padrão", StringComparison.Ordinal)
        .Replace("mÃ\u00ADdia", "mídia", StringComparison.Ordinal)
        .Replace("MÃ\u00ADdia", "Mídia", StringComparison.Ordinal)
        .Replace("configuraÃ§Ã£o", "configuração", StringComparison.Ordinal)
        .Replace("ConfiguraÃ§Ã£o", "Configuração", StringComparison.Ordinal);

    public void Save()
    {
        try
        {
            // Failures here or in the write are swallowed, so a save that cannot reach the disk is
            // lost without notice.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions
                {
                    WriteIndented = true,
                }));
        }
        catch { }
    }
}
