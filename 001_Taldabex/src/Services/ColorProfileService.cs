/*
 * Manages ICC/ICM profiles in a per-user ColorProfiles folder and applies one to an item before
 * printing. GetProfiles first seeds that folder from profiles shipped under the app's Assets
 * directory, then lists the ones that parse. Import checks a user-chosen file and copies it into
 * the same folder. TransformForPrint converts an item's image from sRGB to the chosen profile with
 * Magick.NET and returns a frozen WPF bitmap.
 */
using System.IO;
using ImageMagick;
using Taldabex.Models;

namespace Taldabex.Services;

public sealed class ColorProfileService
{
    public static string ProfilesDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoVio", "ColorProfiles");

    public IReadOnlyList<ColorProfileInfo> GetProfiles()
    {
        EnsureBundledProfiles();
        // This call is still needed after seeding, because seeding returns early when no bundled
        // folder exists.
        Directory.CreateDirectory(ProfilesDirectory);
        var profiles = new List<ColorProfileInfo>();
        foreach (var path in Directory.EnumerateFiles(ProfilesDirectory)
            .Where(path => path.EndsWith(".icc", StringComparison.OrdinalIgnoreCase) ||
                           path.EndsWith(".icm", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var magickProfile = new ColorProfile(path);
                profiles.Add(new(Path.GetFileName(path), path, magickProfile.Description ?? ""));
            }
            catch
            {
                // Ignora arquivos corrompidos ou inválidos na pasta do usuário.
            }
        }

        // Sorting uses the display text, so a profile with a description is placed by that
        // description rather than by its file name.
        return profiles.OrderBy(profile => profile.ToString(), StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void EnsureBundledProfiles()
    {
        var bundledDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "ColorProfiles");
        if (!Directory.Exists(bundledDirectory))
        {
            return;
        }

        Directory.CreateDirectory(ProfilesDirectory);
        foreach (var sourcePath in Directory.EnumerateFiles(bundledDirectory).Where(path =>
                     path.EndsWith(".icc", StringComparison.OrdinalIgnoreCase) ||
                     path.EndsWith(".icm", StringComparison.OrdinalIgnoreCase)))
        {
            var destination = Path.Combine(ProfilesDirectory, Path.GetFileName(sourcePath));
            // Existing files are never overwritten, so a user's import that shares a name with a
            // bundled profile survives later listings.
            if (!File.Exists(destination))
            {
                File.Copy(sourcePath, destination);
            }
        }
    }

    public ColorProfileInfo Import(string sourcePath)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Perfil de cores não encontrado.", sourcePath);
        if (!sourcePath.EndsWith(".icc", StringComparison.OrdinalIgnoreCase) &&
            !sourcePath.EndsWith(".icm", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Selecione um perfil .ICC ou .ICM.");
        }

        // Reading the description parses the profile, so an unreadable one throws here and is never
        // placed in the profiles folder.
        var description = new ColorProfile(sourcePath).Description ?? "";
        Directory.CreateDirectory(ProfilesDirectory);
        var destination = Path.Combine(ProfilesDirectory, Path.GetFileName(sourcePath));
        // Overwrites any profile with the same file name already in the folder, including a seeded
        // bundled one.
        File.Copy(sourcePath, destination, true);
        return new(Path.GetFileName(destination), destination, description);
    }

    public static System.Windows.Media.ImageSource TransformForPrint(SourceItem item, ColorManagementOptions options)
    {
        // When conversion is off or the profile file is missing, the existing preview is returned
        // unchanged.
        if (!options.IsActive) return item.Preview;
        // Prefers the item's rasterized PNG bytes, falls back to reading the image file, and
        // throws when neither exists.
        var bytes = item.RasterPng ?? (item.ImagePath != null
            ? File.ReadAllBytes(item.ImagePath)
            : throw new InvalidDataException($"Não foi possível preparar '{item.FileName}' para conversão de cor."));
        using var image = new MagickImage(bytes);
        image.RenderingIntent = options.Intent;
        image.BlackPointCompensation = options.BlackPointCompensation;

        var source = ColorProfiles.SRGB;
        var destination = new ColorProfile(options.ProfilePath!);
        // Converts from the built-in sRGB profile using the intent and black point compensation
        // set above. A false result becomes an exception rather than an unconverted image.
        if (!image.TransformColorSpace(source, destination, ColorTransformMode.HighRes))
        {
            throw new InvalidOperationException($"O perfil não pôde ser aplicado a '{item.FileName}'.");
        }

        // Strips any embedded ICC/ICM profile before the image is re-encoded as PNG.
        image.RemoveProfile("icc");
        image.RemoveProfile("icm");
        image.Format = MagickFormat.Png;
        var output = image.ToByteArray();
        var preview = new System.Windows.Media.Imaging.BitmapImage();
        using (var memory = new MemoryStream(output))
        {
            preview.BeginInit();
            // OnLoad decodes the whole stream during EndInit, which lets the MemoryStream be
            // disposed afterwards. Freeze makes the bitmap immutable and usable from other
            // threads.
            preview.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            preview.StreamSource = memory;
            preview.EndInit();
            preview.Freeze();
            return preview;
        }
    }
}
