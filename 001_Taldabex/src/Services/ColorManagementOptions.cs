/*
 * Bundles the color conversion settings; IsActive is true only when conversion is enabled and the
 * profile path names an existing file.
 */
using System.IO;
using ImageMagick;

namespace Taldabex.Services;

public sealed record ColorManagementOptions(
    bool Enabled,
    string? ProfilePath,
    RenderingIntent Intent,
    bool BlackPointCompensation)
{
    public bool IsActive => Enabled && !string.IsNullOrWhiteSpace(ProfilePath) && File.Exists(ProfilePath);
}
