using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using AlnoVio.Thumbnails;
using AlnoVio.Thumbnails.Example;

// Does Explorer's part for one file: hands the project to the thumbnail handler as a stream,
// asks for a thumbnail and saves the bitmap it returns as PNG.
if (args.Length < 2)
{
    Console.Error.WriteLine("uso: ThumbnailExample <arquivo de projeto> <saida.png> [tamanho, padrao 256]");
    return 2;
}

var size = args.Length > 2 ? uint.Parse(args[2]) : 256u;
var handler = new PelteZaThumbnail();
handler.Initialize(new FileBytesStream(File.ReadAllBytes(args[0])), 0);
handler.GetThumbnail(size, out var hbitmap, out _);
if (hbitmap == IntPtr.Zero)
{
    Console.WriteLine($"{args[0]}: o arquivo não tem pré-visualização.");
    return 1;
}

using var image = Image.FromHbitmap(hbitmap);
image.Save(args[1], ImageFormat.Png);
Console.WriteLine($"{args[1]}: {image.Width}x{image.Height} px");
return 0;
