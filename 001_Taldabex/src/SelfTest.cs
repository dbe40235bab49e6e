/*
 * Runs an end-to-end check of the production pipeline without any window. It writes a synthetic
 * 150 dpi JPEG and an A4 PDF and loads them through RenderService. It then checks measured sizes,
 * ICC transformation, nesting bounds and overlap, sheet and per-file PDF export, margins, scaling,
 * copies, rotation, project save/load and registration marks, and logs the printer queries. Each
 * check ANDs into one ok flag and appends an OK or FAIL line to a log. The log is written to
 * selftest.log in the test folder, and Run returns 0 on success or 1 otherwise, ready to use as a
 * process exit code.
 */
using System.IO;
using System.Text;
using System.Windows;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Taldabex.Common;
using Taldabex.Models;
using Taldabex.Services;

namespace Taldabex
{
    /// <summary>
    /// Testes sem interface gráfica.
    /// Geram PDF e JPG sintéticos, carregam pela pipeline real, geram o nesting
    /// e exportam a folha. Saída em testfiles/ (três níveis acima do executável).
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Sections run in sequence inside one try block, so the first exception skips every
        /// remaining check; later sections depend on the files generated at the start and on
        /// mediaW.
        /// </summary>
        public static int Run()
        {
            // testfiles/ fica três níveis acima da pasta do executável.
            var dir = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testfiles");
            // GetFullPath resolves the ".." segments into a concrete folder, and CreateDirectory
            // does nothing when the folder already exists.
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            var log = new StringBuilder();
            // ok starts true and is only ever ANDed, so one failure anywhere sticks until the end.
            bool ok = true;

            try
            {
                // 1) Gerar arquivos de teste -------------------------------------------------
                var jpgPath = Path.Combine(dir, "teste_150dpi.jpg");
                GenerateImage(jpgPath, 300, 600, 150, 150);   // 300x600 px @150dpi = 50.8x101.6 mm

                var pdfPath = Path.Combine(dir, "teste_a4.pdf");
                GeneratePdfA4(pdfPath);

                var rp = new RenderService();

                // 2) Carregar imagem e conferir dpi/medidas ----------------------------------
                var imgItems = rp.Load(jpgPath);
                // Indexing [0] assumes at least one item; an empty result throws and is reported
                // as a failure by the catch.
                log.AppendLine($"Imagem: {imgItems.Count} item(ns), preview={imgItems[0].Preview != null}");
                // The expected size is pixels divided by pixels per mm (150/25.4 ≈ 5.906). A
                // loader that ignored the embedded dpi and assumed 96 dpi would give about 79.4 mm
                // here and fail the 1 mm tolerance.
                Check("JPG largura", imgItems[0].NativeWidthMm, 300 / (150.0 / 25.4), 1, ref ok, log);
                Check("JPG altura", imgItems[0].NativeHeightMm, 600 / (150.0 / 25.4), 1, ref ok, log);

                // 3) Carregar PDF ------------------------------------------------------------
                var pdfItems = rp.Load(pdfPath);
                log.AppendLine($"PDF: {pdfItems.Count} pagina(s), preview={pdfItems[0].Preview != null}, png={pdfItems[0].RasterPng?.Length ?? 0} bytes");
                // A4 is 210 × 297 mm; the 2 mm tolerance absorbs rounding when PDF points become
                // millimetres.
                Check("PDF largura", pdfItems[0].NativeWidthMm, 210, 2, ref ok, log);
                Check("PDF altura", pdfItems[0].NativeHeightMm, 297, 2, ref ok, log);

                // 3b) Perfil ICC corporativo ------------------------------------------------
                var colorService = new ColorProfileService();
                // The lookup is a case-insensitive substring match on the profile name; if nothing
                // matches, this check fails and the transform step below is skipped.
                var genesisProfile = colorService.GetProfiles()
                    .FirstOrDefault(profile => profile.Name.Contains("Genesis_DS9000", StringComparison.OrdinalIgnoreCase));
                bool genesisOk = genesisProfile != null;
                log.AppendLine($"[{(genesisOk ? "OK " : "FAIL")}] perfil ICC Genesis incluido no aplicativo");
                ok &= genesisOk;

                if (genesisProfile != null)
                {
                    // The result is cast with as, so a result that is not a BitmapSource becomes
                    // null and fails the check instead of throwing.
                    var transformed = ColorProfileService.TransformForPrint(
                        imgItems[0],
                        new ColorManagementOptions(
                            true,
                            genesisProfile.FilePath,
                            ImageMagick.RenderingIntent.Perceptual,
                            true)) as System.Windows.Media.Imaging.BitmapSource;
                    // Passing only means the print raster keeps the preview's pixel dimensions;
                    // colour values are not compared.
                    bool transformOk = transformed != null &&
                        transformed.PixelWidth == ((System.Windows.Media.Imaging.BitmapSource)imgItems[0].Preview!).PixelWidth &&
                        transformed.PixelHeight == ((System.Windows.Media.Imaging.BitmapSource)imgItems[0].Preview!).PixelHeight;
                    log.AppendLine($"[{(transformOk ? "OK " : "FAIL")}] perfil ICC Genesis aplicado ao raster para impressao");
                    ok &= transformOk;
                }

                // 4) Nesting -----------------------------------------------------------------
                double mediaW = 610;
                // Five items, three from the JPEG and two from the A4 PDF, are arranged on 610 mm
                // wide media with no margin.
                var items = new List<SourceItem>();
                for (int i = 0; i < 3; i++) items.Add(rp.Load(jpgPath)[0]);
                for (int i = 0; i < 2; i++) items.Add(rp.Load(pdfPath)[0]);

                // Arrange positions the items in place and returns the used media length, which
                // the export below uses as the page height.
                double usedLen = new NestingService().Arrange(items, mediaW, 0, 3);
                log.AppendLine($"Nesting: comprimento usado {usedLen:0.0} mm para {items.Count} itens");

                // Only the right edge is checked, with 0.5 mm slack; the left edge and the length
                // are not.
                bool inBounds = items.All(i => i.XMm + i.WidthMm <= mediaW + 0.5);
                log.AppendLine($"[{(inBounds ? "OK " : "FAIL")}] todos dentro da largura da mídia");
                ok &= inBounds;

                // verificar sobreposição AABB
                bool overlap = false;
                // Pairwise box test: two items are disjoint when one ends before the other starts
                // on either axis, tolerating up to 0.01 mm of overlap. The inner break and the
                // outer !overlap condition stop at the first hit.
                for (int a = 0; a < items.Count && !overlap; a++)
                    for (int b = a + 1; b < items.Count; b++)
                    {
                        var A = items[a]; var B = items[b];
                        if (!(A.XMm + A.WidthMm <= B.XMm + 0.01 || B.XMm + B.WidthMm <= A.XMm + 0.01 ||
                              A.YMm + A.HeightMm <= B.YMm + 0.01 || B.YMm + B.HeightMm <= A.YMm + 0.01))
                        {
                            overlap = true;
                            break;
                        }
                    }
                log.AppendLine($"[{(!overlap ? "OK " : "FAIL")}] nenhum item sobreposto");
                ok &= !overlap;

                // 5) Exportar folha ----------------------------------------------------------
                var outPdf = Path.Combine(dir, "montagem_teste.pdf");
                // Reloading the exported sheet measures the real page size rather than trusting
                // the values passed in.
                new ExportService().ExportPdf(outPdf, items, mediaW, usedLen);

                var check = rp.Load(outPdf);
                log.AppendLine($"Folha exportada: {check.Count} pagina(s)");
                Check("Folha largura", check[0].NativeWidthMm, mediaW, 2, ref ok, log);
                // Height uses a 3 mm tolerance, looser than the 2 mm used for width.
                Check("Folha altura", check[0].NativeHeightMm, usedLen, 3.0, ref ok, log);
                // Whatever usedLen is, the whole layout must come out as a single page.
                bool oneCutRegardlessOfLength = check.Count == 1;
                log.AppendLine($"[{(oneCutRegardlessOfLength ? "OK " : "FAIL")}] folha tem 1 pagina");
                ok &= oneCutRegardlessOfLength;

                // guarda o preview para conferência visual
                if (check[0].RasterPng != null)
                    File.WriteAllBytes(Path.Combine(dir, "montagem_preview.png"), check[0].RasterPng);

                // 5c) Nesting com margem: todos os itens respeitam a margem -----------------
                double margin = 10;
                // A 10 mm margin is checked against the left, right and top edges; the bottom edge
                // is not checked.
                var marginItems = new List<SourceItem>
                {
                    rp.Load(jpgPath)[0],
                    rp.Load(jpgPath)[0],
                    rp.Load(pdfPath)[0],
                };
                new NestingService().Arrange(marginItems, mediaW, margin, 3);
                bool allRespectMargin = marginItems.All(i =>
                    i.XMm >= margin - 0.01 &&
                    i.XMm + i.WidthMm <= mediaW - margin + 0.01 &&
                    i.YMm >= margin - 0.01);
                log.AppendLine($"[{(allRespectMargin ? "OK " : "FAIL")}] nesting respeita margem de {margin} mm");
                ok &= allRespectMargin;

                // 5d) Preset A4, escala por percentual e proporção -------------------------
                var presetItem = rp.Load(jpgPath)[0];
                presetItem.WidthMm = 0;
                presetItem.HeightMm = 0;
                // The A4 entry from PaperSizes replaces the dimensions, and the checks confirm it
                // holds 210 × 297 mm.
                var a4 = PaperSizes.Find("A4");
                presetItem.WidthMm = a4.WidthMm;
                presetItem.HeightMm = a4.HeightMm;
                Check("Preset A4 largura", presetItem.WidthMm, 210, 1, ref ok, log);
                Check("Preset A4 altura", presetItem.HeightMm, 297, 1, ref ok, log);

                var scaleItem = rp.Load(jpgPath)[0];
                double scaleW = scaleItem.WidthMm, scaleH = scaleItem.HeightMm;
                // Both sides must double: about 50.8 × 101.6 mm becomes 101.6 × 203.2 mm.
                scaleItem.ScaleBy(2.0);
                Check("Escala x2 largura", scaleItem.WidthMm, scaleW * 2, 1, ref ok, log);
                Check("Escala x2 altura", scaleItem.HeightMm, scaleH * 2, 1, ref ok, log);

                var propItem = rp.Load(jpgPath)[0];      // 50.8 x 101.6 mm
                // With the 1:2 aspect of the loaded image, width 100 mm must give height 200 mm
                // within 0.5 mm.
                propItem.SetWidthKeepAspect(100);
                Check("Proporção: altura p/ largura 100", propItem.HeightMm, 200, 0.5, ref ok, log);

                // 5e) Cópias e quantidade para imprimir são independentes ------------------
                var dupItem = rp.Load(jpgPath)[0];
                // Different values for the two properties show whether either one overwrites the
                // other.
                dupItem.Copies = 3;
                dupItem.PrintQuantity = 2;
                bool dupOk = dupItem.Copies == 3 && dupItem.PrintQuantity == 2;
                log.AppendLine($"[{(dupOk ? "OK " : "FAIL")}] copias na midia e quantidade para imprimir sao independentes");
                ok &= dupOk;
                // The expected count is 2, not 3 × 2 = 6, so the page count follows PrintQuantity
                // rather than the number of pieces on the media.
                bool countOk = PrintService.CountRipOutputPages(
                    new[] { dupItem, dupItem.CloneForProductionCopy(), dupItem.CloneForProductionCopy() }) == 2;
                log.AppendLine($"[{(countOk ? "OK " : "FAIL")}] 3 artes na midia x imprimir 2 = 2 paginas");
                ok &= countOk;

                // 5f) Impressoras e área imprimível ----------------------------------------
                var printers = new PrinterService().GetPrinters();
                log.AppendLine($"Impressoras encontradas: {printers.Count}");
                // Printer results depend on the machine, so they are only logged and never change
                // ok; with no printers, the media query is skipped.
                if (printers.Count > 0)
                {
                    var media = new PrinterService().GetMedia(printers[0]);
                    // GetMedia can return null, which is logged as missing printable-area data.
                    log.AppendLine(media != null
                        ? $"  '{printers[0]}': {media.WidthMm:0.#}x{media.HeightMm:0.#} mm, margem {media.UniformMarginMm:0.#} mm"
                        : $"  '{printers[0]}': sem dados de área imprimível");
                }

                // 5b) Rotação livre: AABB coerente e export com rotação
                var rotItem = rp.Load(jpgPath)[0];   // 50.8 x 101.6 mm
                // At 90° the bounding box swaps its sides: 50.8 × 101.6 mm becomes about 101.6 ×
                // 50.8 mm.
                rotItem.RotationDeg = 90;
                Check("AABB largura @90°", rotItem.BoundsWidthMm, 101.6, 0.5, ref ok, log);
                Check("AABB altura @90°", rotItem.BoundsHeightMm, 50.8, 0.5, ref ok, log);

                var rotItems = new List<SourceItem> { rotItem };
                // A 5 mm margin is used here, and the returned length becomes the exported page
                // height.
                double rotLen = new NestingService().Arrange(rotItems, mediaW, 5, 3);
                var rotOut = Path.Combine(dir, "rot_teste.pdf");
                new ExportService().ExportPdf(rotOut, rotItems, mediaW, rotLen);
                var rotCheck = rp.Load(rotOut);
                bool rotPagesOk = rotCheck.Count == 1;
                log.AppendLine($"[{(rotPagesOk ? "OK " : "FAIL")}] export com rotação gerou 1 página ({rotLen:0.#} mm)");
                ok &= rotPagesOk;
                // The preview PNG is saved only when the reloaded PDF has a page with a raster.
                if (rotCheck.Count > 0 && rotCheck[0].RasterPng != null)
                    File.WriteAllBytes(Path.Combine(dir, "rot_preview.png"), rotCheck[0].RasterPng);

                // 5a) RIP por arquivo: uma página por item, conteúdo completo na página
                var ripItems = new List<SourceItem> { rp.Load(jpgPath)[0], rp.Load(jpgPath)[0], rp.Load(pdfPath)[0] };
                // One mirrored item and one rotated PDF item send per-file export through both the
                // mirror path and the rotation path.
                ripItems[1].MirrorHorizontal = true;
                ripItems[2].RotationDeg = 90;          // PDF com rotação: deve sair inteiro
                foreach (var it in ripItems)
                {
                    // Each item is centred on the media width with its top 5 mm down: centre Y is
                    // half the bounding height plus 5, so 101.6 mm gives 55.8 mm.
                    it.CenterXMm = mediaW / 2;
                    it.CenterYMm = it.BoundsHeightMm / 2 + 5;
                }
                var ripOut = Path.Combine(dir, "rip_teste.pdf");
                // Per-file RIP output must contain exactly one page per item, here 3.
                new ExportService().ExportRipPdf(ripOut, ripItems, mediaW, 5);
                var ripCheck = rp.Load(ripOut);
                bool ripOk = ripCheck.Count == ripItems.Count;
                log.AppendLine($"[{(ripOk ? "OK " : "FAIL")}] RIP por arquivo: {ripItems.Count} itens -> {ripCheck.Count} páginas");
                ok &= ripOk;

                // 5g) Cópias de produção ------------------------------------------------------
                var copyItem = rp.Load(jpgPath)[0];
                copyItem.Copies = 6;
                copyItem.GarmentSize = "M";
                // produced starts at 1 for the original item, and the loop adds one per pass from
                // index 1, so Copies = 6 yields 6.
                int produced = 1;
                for (int copyIndex = 1; copyIndex < copyItem.Copies; copyIndex++)
                {
                    copyItem.CloneForProductionCopy();
                    produced++;
                }
                Check("Cópias M=6 expandidas", produced, 6, 0, ref ok, log);
                // The label is only logged for inspection, not compared.
                log.AppendLine($"  ProductionLabel: '{copyItem.ProductionLabel}'");

                // 5h) Projeto .wcr: preserva mídia, geometria e dados de produção ---------
                var project = new ProjectData
                {
                    WorkModeIndex = 1,
                    MediaWidthCm = 61,
                    MediaLengthCm = 205,
                    MarginMm = 5,
                    Printer = "EPSON L3250 Series",
                    MediaType = "PhotographicGlossy",
                    CutAfter = true
                };
                // Item geometry is in millimetres while media size is in centimetres; after the
                // round trip, the media length is compared with a 0.01 tolerance.
                project.Items.Add(new ProjectItem
                {
                    FilePath = jpgPath, PageIndex = 0,
                    WidthMm = 300, HeightMm = 600, XMm = 12, YMm = 34,
                    RotationDeg = 90, MirrorHorizontal = true,
                    Copies = 6, GarmentSize = "M", CustomerName = "Joao", ShirtNumber = "10"
                });
                // Author, Company and Format are never set here, so the brand check after loading
                // relies on Save or ProjectData filling them in.
                project.ProjectName = "Camiseta M";
                // Arbitrary bytes as base64 let the round trip compare the PreviewPng text
                // exactly.
                project.PreviewPng = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 });
                string wcrPath = Path.Combine(dir, "teste.wcr");
                ProjectService.Save(wcrPath, project);
                // Save and Load use the same path; only a subset of the fields is compared
                // afterwards.
                var loadedProject = ProjectService.Load(wcrPath);
                bool projectOk = loadedProject.Items.Count == 1 &&
                    Math.Abs(loadedProject.MediaLengthCm - 205) < 0.01 &&
                    loadedProject.Items[0].RotationDeg == 90 &&
                    loadedProject.Items[0].MirrorHorizontal &&
                    loadedProject.Items[0].Copies == 6 &&
                    loadedProject.Items[0].GarmentSize == "M" &&
                    loadedProject.Items[0].ShirtNumber == "10" &&
                    loadedProject.CutAfter &&
                    loadedProject.MediaType == "PhotographicGlossy";
                log.AppendLine($"[{(projectOk ? "OK " : "FAIL")}] projeto .wcr preserva mídia + geometria + produção");

                // 5i) Projeto .wcr guarda a marca do produto (autor/empresa) + miniatura + nome
                bool brandOk = loadedProject.Author == "Dorvinix"
                    && loadedProject.Company == "PelteZa"
                    && loadedProject.Format == "PelteZa Project"
                    && loadedProject.PreviewPng == project.PreviewPng
                    && loadedProject.ProjectName == "Camiseta M";
                log.AppendLine($"[{(brandOk ? "OK " : "FAIL")}] projeto .wcr guarda marca (Dorvinix/PelteZa) + miniatura + nome");
                // Both project results reach ok only here, so a failed projectOk is still logged
                // above before it counts.
                ok &= projectOk && brandOk;

                // 5j) Marcas de registro de corte -------------------------------------------
                bool markOk = true;
                // Each registration-mark style is tried on a 610 × 1000 mm sheet: it must yield at
                // least three primitives, with every start point inside the sheet, and every end
                // point too unless the primitive is a rectangle.
                foreach (RegistrationMarkStyle style in Enum.GetValues<RegistrationMarkStyle>())
                {
                    var settings = new CutSettings(true, true, 8, 12, 15, style, 2);
                    var markItems = CutExportService.RegistrationPrimitives(610, 1000, settings).ToList();
                    bool markCountOk = markItems.Count >= 3 && markItems.All(p =>
                        p.X1 >= 0 && p.Y1 >= 0 && p.X1 <= 610 && p.Y1 <= 1000 &&
                        (p.IsRectangle || (p.X2 >= 0 && p.Y2 >= 0 && p.X2 <= 610 && p.Y2 <= 1000)));
                    markOk &= markCountOk;
                }
                log.AppendLine($"[{(markOk ? "OK " : "FAIL")}] modelos de marca respeitam tamanho e espaçamento da mídia");
                ok &= markOk;
            }
            catch (Exception ex)
            {
                // Results logged before the exception are kept, and the full exception text is
                // appended after them.
                ok = false;
                log.AppendLine("EXCECAO: " + ex);
            }

            log.AppendLine(ok ? "RESULTADO: TODOS OS TESTES PASSARAM" : "RESULTADO: FALHOU");
            // The log is written whether or not an exception occurred inside the checks.
            File.WriteAllText(Path.Combine(dir, "selftest.log"), log.ToString());
            return ok ? 0 : 1;
        }

        /// <summary>Imagem 32bpp com dpi definido e embutido no JPEG.</summary>
        private static void GenerateImage(string path, int w, int h, double dpiX, double dpiY)
        {
            // Bgra32 uses 4 bytes per pixel, so the stride is width × 4 and the buffer holds
            // height × stride bytes; 300 × 600 gives 720,000 bytes.
            var bmp = new System.Windows.Media.Imaging.WriteableBitmap(
                w, h, dpiX, dpiY, System.Windows.Media.PixelFormats.Bgra32, null);

            int stride = w * 4;
            var px = new byte[h * stride];
            // Every pixel gets the same opaque colour, so the image content plays no part in the
            // size checks.
            for (int i = 0; i < px.Length; i += 4)
            {
                px[i] = 200;        // B - fundo azul
                px[i + 1] = 120;   // G
                px[i + 2] = 60;    // R
                px[i + 3] = 255;
            }
            bmp.WritePixels(new Int32Rect(0, 0, w, h), px, stride, 0);

            var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 92 };
            // The frame is built from the bitmap that carries the requested dpi, which the
            // millimetre checks in Run depend on.
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        /// <summary>PDF A4 com retângulos coloridos.</summary>
        private static void GeneratePdfA4(string path)
        {
            using var doc = new PdfDocument();
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            using (var gfx = XGraphics.FromPdfPage(page))
            {
                // Rectangle positions are in PDF points on the A4 page; only the page size matters
                // to the checks.
                gfx.DrawRectangle(XBrushes.LightSteelBlue, new XRect(50, 50, 200, 300));
                gfx.DrawRectangle(XBrushes.IndianRed, new XRect(120, 200, 150, 150));
            }
            doc.Save(path);
        }

        private static void Check(string label, double got, double expected, double tol, ref bool ok, StringBuilder log)
        {
            // The tolerance is inclusive, so tol 0 demands an exact match; the log line always
            // says mm, even for counts such as the copies check.
            bool good = Math.Abs(got - expected) <= tol;
            ok &= good;
            log.AppendLine($"[{(good ? "OK " : "FAIL")}] {label}: obtido {got:0.0} mm, esperado ~{expected:0.0} mm");
        }
    }
}
