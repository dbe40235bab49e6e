using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Taldabex.Services;

/// <summary>Grava e lê projetos; .wcr, .crw e .alnovio têm o mesmo formato.</summary>
public static class ProjectService
{
    public static void Save(string path, ProjectData data)
    {
        data.Format = "PelteZa Project";
        data.Author = "Dorvinix";
        data.Company = "PelteZa";
        if (string.IsNullOrEmpty(data.CreatedAt))
            data.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // File.WriteAllText writes UTF-8 without a byte order mark.
        File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static ProjectData Load(string path) =>
        JsonSerializer.Deserialize<ProjectData>(File.ReadAllText(path))
        ?? throw new InvalidDataException($"'{Path.GetFileName(path)}' não é um projeto válido.");
}
