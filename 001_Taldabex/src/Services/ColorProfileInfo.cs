/*
 * Describes one ICC/ICM profile, displayed by its description or else by its file name.
 */
namespace Taldabex.Services;

public sealed record ColorProfileInfo(string Name, string FilePath, string Description)
{
    public override string ToString() => string.IsNullOrWhiteSpace(Description) ? Name : Description;
}
