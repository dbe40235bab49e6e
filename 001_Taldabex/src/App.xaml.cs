/*
 * Startup reads saved settings and then checks command-line flags in a fixed order. The language,
 * self-test, printers, inspect and load-test flags each run one task, write its result or exit
 * code, and shut down without opening the main window. Without such a flag, a splash screen is
 * shown, then the main window, which opens any project and image files passed as arguments. Global
 * exception handlers are attached after the language step, so a language switch runs without them,
 * and they append every caught exception to a crash log under the user's application data folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Taldabex.Services;

namespace Taldabex;

public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The settings are needed both to save a new language and to apply the saved one.
        var preStartup = AppSettings.Load();

        // The flag needs a following value, or it is ignored. Only "en" and "es" are kept; any
        // other value, such as "fr", is saved as pt-BR.
        var setLangIndex = Array.IndexOf(e.Args, "--set-language");
        if (setLangIndex >= 0 && setLangIndex + 1 < e.Args.Length)
        {
            var newLang = e.Args[setLangIndex + 1];
            preStartup.Language = newLang == "en" || newLang == "es" ? newLang : "pt-BR";
            preStartup.Save();
            Shutdown(0);
            return;
        }

        // The language is applied before any window is built.
        LocalizationService.SetLanguage(preStartup.Language);

        // Only the dispatcher handler keeps the app running after an error, because it marks the
        // exception handled; the other two only log it.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        if (e.Args.Contains("--selftest"))
        {
            // The self-test result becomes the process exit code.
            var code = SelfTest.Run();
            Shutdown(code);
            return;
        }

        // Writes each printer's default media, resolutions, media types and colour modes, with
        // "(não exposto)" for empty lists, to testfiles three folders above the base directory.
        if (e.Args.Contains("--printers"))
        {
            var printerService = new PrinterService();
            var sb = new System.Text.StringBuilder();
            foreach (var printer in printerService.GetPrinters())
            {
                var media = printerService.GetMedia(printer);
                var (resolutions, types, colors) = printerService.GetQuality(printer);
                sb.AppendLine($"=== {printer} ===");
                sb.AppendLine(media != null
                    ? $"  Mídia padrão: {media.WidthMm:0.#}×{media.HeightMm:0.#} mm | margem ~{media.UniformMarginMm:0.#} mm"
                    : "  (sem dados de mídia)");
                sb.AppendLine($"  Resoluções: {(resolutions.Count > 0 ? string.Join(" | ", resolutions) : "(não exposto)")}");
                sb.AppendLine($"  Tipos de mídia: {(types.Count > 0 ? string.Join(" | ", types) : "(não exposto)")}");
                sb.AppendLine($"  Cor: {(colors.Count > 0 ? string.Join(" | ", colors) : "(não exposto)")}");
                sb.AppendLine();
            }
            var printersPath = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testfiles", "printers.log");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(printersPath))!);
            File.WriteAllText(Path.GetFullPath(printersPath), sb.ToString());
            Shutdown(0);
            return;
        }

        var inspectIndex = Array.IndexOf(e.Args, "--inspect");
        if (inspectIndex >= 0 && inspectIndex + 1 < e.Args.Length)
        {
            InspectPdf(e.Args[inspectIndex + 1]);
            Shutdown(0);
            return;
        }

        // Only the Load call is timed. Memory is the managed heap size divided by 1,000,000, so
        // 52,400,000 bytes prints as 52 MB.
        var loadTestIndex = Array.IndexOf(e.Args, "--loadtest");
        if (loadTestIndex >= 0 && loadTestIndex + 1 < e.Args.Length)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var report = new System.Text.StringBuilder();
            try
            {
                var service = new RenderService();
                var items = service.Load(e.Args[loadTestIndex + 1]);
                sw.Stop();
                report.AppendLine($"OK: {items.Count} item(ns) em {sw.ElapsedMilliseconds} ms");
                foreach (var it in items)
                    report.AppendLine($"  {it.NativeWidthMm / 10.0:0.#}×{it.NativeHeightMm / 10.0:0.#} cm | {it.NativePixelWidth}×{it.NativePixelHeight}px | DPI efetivo {it.EffectiveDpi:0} | PNG {(it.RasterPng?.Length ?? 0) / 1024} KB");
                report.AppendLine($"Memória do processo: {GC.GetTotalMemory(false) / 1_000_000} MB");
            }
            catch (Exception ex)
            {
                // A failure goes into the report, and the report file is still written.
                report.AppendLine("ERRO: " + ex);
            }
            var loadTestPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testfiles", "loadtest.txt"));
            File.WriteAllText(loadTestPath, report.ToString());
            Shutdown(0);
            return;
        }

        var splash = new SplashWindow();
        splash.Show();
        // Because the method is async, the splash stays up at least 1200 ms while the dispatcher
        // keeps running.
        await Task.Delay(1200);

        var main = new MainWindow();
        main.Show();
        splash.Close();

        if (e.Args.Contains("--demo"))
        {
            var demoDir = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testfiles");
            demoDir = Path.GetFullPath(demoDir);
            main.LoadPaths(new[]
            {
                Path.Combine(demoDir, "teste_150dpi.jpg"),
                Path.Combine(demoDir, "teste_a4.pdf")
            });
        }

        // Arguments not starting with "--" that name existing files are taken, plus the existing
        // file after "--open". That file may then appear twice, which Distinct below removes,
        // ignoring case.
        var paths = e.Args.Where(a => !a.StartsWith("--") && File.Exists(a)).ToList();
        var openIndex = Array.IndexOf(e.Args, "--open");
        if (openIndex >= 0 && openIndex + 1 < e.Args.Length && File.Exists(e.Args[openIndex + 1]))
            paths.Add(e.Args[openIndex + 1]);

        var projectPaths = paths.Where(IsProjectFile).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var imagePaths = paths.Where(p => !IsProjectFile(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Only the first project file is opened; image files load after it.
        if (projectPaths.Count > 0)
            main.OpenProjectPath(projectPaths[0], createBackup: false);

        if (imagePaths.Count > 0)
            main.LoadPaths(imagePaths);
    }

    private static bool IsProjectFile(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".wcr", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".crw", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".alnovio", StringComparison.OrdinalIgnoreCase);
    }

    private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogException(e.Exception);
        MessageBox.Show("O AlnoVio encontrou um erro, mas registrou os detalhes para analise.\n\nArquivo de log: " + LogPath(), "Erro no AlnoVio", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }

    /// <summary>
    /// ExceptionObject need not be an Exception, and is then not logged.
    /// </summary>
    private static void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
            LogException(exception);
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogException(e.Exception);
        // Marking it observed stops the runtime from treating the exception as unhandled.
        e.SetObserved();
    }

    private static string LogPath()
    {
        var base_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoVio", "logs");
        // The folder is created on each call, so logging works even if it was deleted.
        Directory.CreateDirectory(base_);
        return Path.Combine(base_, "crash.log");
    }

    private static void LogException(Exception ex)
    {
        // Errors while logging are swallowed so that a handler never throws.
        try { File.AppendAllText(LogPath(), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n"); }
        catch { }
    }

    /// <summary>
    /// Renders at most the first 8 pages at 60 DPI and derives page size from pixels: 496 px / 60 ×
    /// 25.4 gives about 210 mm.
    /// </summary>
    private static void InspectPdf(string path)
    {
        var outDir = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testfiles", "inspect");
        outDir = Path.GetFullPath(outDir);
        Directory.CreateDirectory(outDir);
        var report = new System.Text.StringBuilder();
        try
        {
            var bytes = File.ReadAllBytes(path);
            var count = PDFtoImage.Conversion.GetPageCount(bytes);
            report.AppendLine($"Arquivo: {Path.GetFileName(path)} — {count} páginas");
            for (var index = 0; index < Math.Min(count, 8); index++)
            {
                using var bitmap = PDFtoImage.Conversion.ToImage(bytes, page: index, options: new PDFtoImage.RenderOptions { Dpi = 60 });
                var widthMm = bitmap.Width / 60.0 * 25.4;
                var heightMm = bitmap.Height / 60.0 * 25.4;
                report.AppendLine($"  p.{index + 1}: {widthMm:0.#} × {heightMm:0.#} mm ({widthMm / 10:0.#} × {heightMm / 10:0.#} cm)");
                using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
                File.WriteAllBytes(Path.Combine(outDir, $"p{index + 1}.png"), data.ToArray());
            }
        }
        catch (Exception ex) { report.AppendLine("ERRO: " + ex); }
        // info.txt is written even when reading or rendering failed.
        File.WriteAllText(Path.Combine(outDir, "info.txt"), report.ToString());
    }
}
