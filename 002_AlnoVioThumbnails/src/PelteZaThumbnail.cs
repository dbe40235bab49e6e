/*
 * Provides a Windows Shell thumbnail handler for project files. Registration writes this class's
 * CLSID under each listed extension's thumbnail ShellEx key. Initialize buffers the whole stream
 * into `_data`. GetThumbnail then parses that buffer as UTF-8 JSON, decodes the base64 PNG in its
 * "PreviewPng" property and scales it to fit the requested size. `_data` is the only shared state,
 * so Initialize must run first, and any parse or decode failure yields a zero bitmap handle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace AlnoVio.Thumbnails;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
internal interface IInitializeWithStream
{
    void Initialize(IStream pstream, int grfMode);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("e357fccd-a995-4576-b01f-234630154e96")]
internal interface IThumbnailProvider
{
    void GetThumbnail(uint cx, out nint phbmp, out int pdwAlpha);
}

internal enum STATFLAG { STATFLAG_NONAME = 1 }

[ComVisible(true)]
[Guid(ClsId)]
[ClassInterface(ClassInterfaceType.None)]
public class PelteZaThumbnail : IInitializeWithStream, IThumbnailProvider
{
    public const string ClsId = "9C5B2E7A-4D3F-4E8B-9A1C-7F2E6D8B3A55";
    /// <summary>
    /// Null until Initialize runs, in which case GetThumbnail returns without a bitmap.
    /// </summary>
    private byte[]? _data;
    // Explorer looks up HKCR\<extension>\ShellEx\{IThumbnailProvider IID} for a handler's CLSID.
    private const string ThumbnailHandlerKey = @"ShellEx\{e357fccd-a995-4576-b01f-234630154e96}";
    private static readonly string[] ProjectExtensions = { ".wcr", ".crw", ".alnovio" };

    [ComRegisterFunction]
    public static void Register(Type type)
    {
        foreach (var extension in ProjectExtensions)
        {
            // CreateSubKey also creates missing intermediate keys. The key's default value holds
            // the braced CLSID.
            using var key = Registry.ClassesRoot.CreateSubKey(extension + "\\" + ThumbnailHandlerKey);
            key.SetValue("", "{" + ClsId + "}");
        }
    }

    [ComUnregisterFunction]
    public static void Unregister(Type type)
    {
        foreach (var extension in ProjectExtensions)
            Registry.ClassesRoot.DeleteSubKey(extension + "\\" + ThumbnailHandlerKey, false);
    }

    public void Initialize(IStream pstream, int grfMode)
    {
        _data = ReadAllBytes(pstream);
    }

    public void GetThumbnail(uint cx, out nint phbmp, out int pdwAlpha)
    {
        phbmp = IntPtr.Zero;
        // The value 1 tells the Shell the bitmap is plain RGB with no alpha, matching the
        // Format32bppRgb bitmap built below.
        pdwAlpha = 1;

        if (_data == null || _data.Length == 0)
            return;

        string? previewPng64 = null;
        try
        {
            // Malformed JSON throws here and is caught below, producing no thumbnail.
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(_data));
            if (doc.RootElement.TryGetProperty("PreviewPng", out var p) && p.ValueKind == JsonValueKind.String)
                previewPng64 = p.GetString();
        }
        catch
        {
            return;
        }

        if (string.IsNullOrEmpty(previewPng64))
            return;

        try
        {
            using var ms = new MemoryStream(Convert.FromBase64String(previewPng64));
            using var src = new Bitmap(ms);

            int size = (int)cx;
            // Fits the image inside a cx-by-cx square while keeping its aspect ratio. For example,
            // a 400x200 preview with cx 256 gives scale min(0.64, 1.28) = 0.64, so the output is
            // 256x128.
            double scale = Math.Min(size / (double)src.Width, size / (double)src.Height);
            // Very thin images could round to zero, which Bitmap rejects, so each side is at least
            // 1.
            int w = Math.Max(1, (int)Math.Round(src.Width * scale));
            int h = Math.Max(1, (int)Math.Round(src.Height * scale));

            using var bmp32 = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(bmp32))
            {
                // Without this clear, transparent parts of the PNG would have no defined colour in
                // the alpha-less target; they show as white.
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, w, h);
            }
            // GetHbitmap creates a separate GDI bitmap, so the returned handle stays valid after
            // bmp32 is disposed.
            phbmp = bmp32.GetHbitmap();
        }
        catch
        {
            phbmp = IntPtr.Zero;
        }
    }

    private static byte[] ReadAllBytes(IStream stream)
    {
        STATSTG stat;
        stream.Stat(out stat, (int)STATFLAG.STATFLAG_NONAME);
        // A zero size, or one that turns negative on the narrowing cast, falls back to a 4 MiB
        // buffer.
        int size = (int)stat.cbSize;
        if (size <= 0)
            size = 4 * 1024 * 1024;

        var buf = new byte[size];
        // The stream writes the byte count into this native int, which the finally block frees.
        IntPtr pcbRead = Marshal.AllocCoTaskMem(sizeof(int));
        try
        {
            stream.Read(buf, size, pcbRead);
            int read = Marshal.ReadInt32(pcbRead);
            // Trims the buffer to the bytes actually read. For example, a 4 MiB fallback buffer
            // with 10,000 bytes read becomes 10,000 bytes long.
            if (read > 0 && read < size)
                Array.Resize(ref buf, read);
            return buf;
        }
        finally
        {
            Marshal.FreeCoTaskMem(pcbRead);
        }
    }
}
