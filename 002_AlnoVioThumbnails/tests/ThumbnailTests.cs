/*
 * Drives the thumbnail handler the same way the example program does: bytes wrapped in
 * FileBytesStream, then Initialize and GetThumbnail. One test checks the fit and the white
 * background of a real preview, one checks that unusable files give no bitmap, and one checks that
 * the registry keys are added and removed for each project extension.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using AlnoVio.Thumbnails;
using AlnoVio.Thumbnails.Example;
using Microsoft.Win32;
using Xunit;

namespace AlnoVio.Thumbnails.Tests;

public class ThumbnailTests
{
    /// <summary>
    /// Passes 0 as the stream mode and ignores the second out value; the result is the HBITMAP, or
    /// IntPtr.Zero when there is no thumbnail.
    /// </summary>
    private static IntPtr Thumbnail(byte[] data, uint size)
    {
        var handler = new PelteZaThumbnail();
        handler.Initialize(new FileBytesStream(data), 0);
        handler.GetThumbnail(size, out var hbitmap, out _);
        return hbitmap;
    }

    private static string PreviewPngBase64()
    {
        // 200×100: the left half opaque red, the right half fully transparent.
        using var picture = new Bitmap(200, 100, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(picture))
        {
            g.Clear(Color.Transparent);
            g.FillRectangle(Brushes.Red, 0, 0, 100, 100);
        }
        using var png = new MemoryStream();
        picture.Save(png, ImageFormat.Png);
        return Convert.ToBase64String(png.ToArray());
    }

    [Fact]
    public void ProjectPreviewBecomesThumbnailFittedToSizeOnWhite()
    {
        // Only the fields the handler reads are present; Items is empty.
        var project = Encoding.UTF8.GetBytes("{\"ProjectName\":\"Camiseta\",\"Items\":[],\"PreviewPng\":\"" + PreviewPngBase64() + "\"}");

        var hbitmap = Thumbnail(project, 96);

        Assert.NotEqual(IntPtr.Zero, hbitmap);
        using var thumbnail = new Bitmap(Image.FromHbitmap(hbitmap));
        // 200×100 fitted into 96 keeps the 2:1 ratio: 96 wide and 48 high.
        Assert.Equal(96, thumbnail.Width);
        Assert.Equal(48, thumbnail.Height);
        // At 96 px wide the red half covers x 0–47, so x 20 should be red and x 80 should come
        // from the transparent half, which is expected to show as white.
        var red = thumbnail.GetPixel(20, 24);
        Assert.True(red.R > 200 && red.G < 40 && red.B < 40, $"left half is {red}");
        var white = thumbnail.GetPixel(80, 24);
        Assert.True(white.R > 240 && white.G > 240 && white.B > 240, $"transparent half is {white}");
    }

    /// <summary>
    /// The cases are a missing PreviewPng, truncated JSON, text that is not base64, base64 that is
    /// not a usable image, and an empty file; each must give IntPtr.Zero and not throw.
    /// </summary>
    [Theory]
    [InlineData("{\"ProjectName\":\"sem miniatura\"}")]
    [InlineData("{\"PreviewPng\": ")]
    [InlineData("{\"PreviewPng\":\"não é base64!\"}")]
    [InlineData("{\"PreviewPng\":\"AAECAwQ=\"}")]
    [InlineData("")]
    public void FileWithoutUsablePreviewGivesNoBitmap(string content)
    {
        Assert.Equal(IntPtr.Zero, Thumbnail(Encoding.UTF8.GetBytes(content), 96));
    }

    [Fact]
    public void RegistrationWritesAndRemovesHandlerKeyForEachProjectExtension()
    {
        // Key under each extension in HKEY_CLASSES_ROOT whose default value must be the handler's
        // ClsId in braces.
        const string handlerKey = @"\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}";
        var extensions = new[] { ".wcr", ".crw", ".alnovio" };

        // Writes to HKEY_CLASSES_ROOT, so the test needs write access to it.
        PelteZaThumbnail.Register(typeof(PelteZaThumbnail));
        try
        {
            foreach (var extension in extensions)
            {
                using var key = Registry.ClassesRoot.OpenSubKey(extension + handlerKey);
                Assert.NotNull(key);
                Assert.Equal("{" + PelteZaThumbnail.ClsId + "}", key!.GetValue(""));
            }
        }
        finally
        {
            // Inside finally, so the keys are removed even when an assertion above fails.
            PelteZaThumbnail.Unregister(typeof(PelteZaThumbnail));
        }

        // After Unregister, no extension may keep the key.
        foreach (var extension in extensions)
        {
            using var key = Registry.ClassesRoot.OpenSubKey(extension + handlerKey);
            Assert.Null(key);
        }
    }
}
