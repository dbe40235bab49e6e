/*
 * Shows a summary of a saved project before it is loaded. The summary has the name (falling back
 * to the file name), the item count, media size, work mode, printer, media type, format, author,
 * company and creation time, plus a thumbnail decoded from base64 PNG text. When the thumbnail is
 * empty or fails to decode, the image is collapsed and a placeholder text is shown instead. The
 * buttons only set DialogResult, so ShowDialog returns true for open and false for cancel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Taldabex.Services;

namespace Taldabex
{
    /// <summary>
    /// Janela de pré-visualização mostrada ao abrir um projeto salvo: exibe a
    /// miniatura da folha de montagem e os dados do trabalho antes de carregar.
    /// </summary>
    public partial class ProjectPreviewWindow : Window
    {
        /// <param name="filePath">Caminho do arquivo usado como base do nome, caso o projeto não tenha um.</param>
        public ProjectPreviewWindow(ProjectData data, string filePath)
        {
            InitializeComponent();

            // Only a null ProjectName falls back, so an empty name stays empty;
            // "C:\jobs\camisa.wcr" would give "camisa".
            NameText.Text = data.ProjectName ?? Path.GetFileNameWithoutExtension(filePath);

            var size = $"{data.MediaWidthCm:0.#} × {data.MediaLengthCm:0.#} cm";
            // Index 0 is per-file RIP; every other index is shown as joint layout.
            var mode = data.WorkModeIndex == 0 ? "RIP por arquivo" : "Montagem conjunta";
            InfoText.Text =
                $"{data.Items.Count} item(ns) · Mídia {size} · {mode}" +
                (string.IsNullOrEmpty(data.Printer) ? "" : "\nImpressora: " + data.Printer) +
                (string.IsNullOrEmpty(data.MediaType) ? "" : " · " + data.MediaType);

            BrandText.Text =
                $"{data.Format} · autor {data.Author} · {data.Company} · {data.CreatedAt}";

            if (!string.IsNullOrEmpty(data.PreviewPng))
            {
                // Invalid base64 or undecodable image data reaches the catch and shows the
                // placeholder instead of breaking the window.
                try
                {
                    var bytes = Convert.FromBase64String(data.PreviewPng);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image no longer
                    // depends on the MemoryStream afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(bytes);
                    bmp.EndInit();
                    // A frozen bitmap is read-only, which lets WPF share it across threads.
                    if (bmp.CanFreeze) bmp.Freeze();
                    PreviewImage.Source = bmp;
                }
                catch { ShowNoPreview(); }
            }
            else
            {
                ShowNoPreview();
            }
        }

        private void ShowNoPreview()
        {
            PreviewImage.Visibility = Visibility.Collapsed;
            NoPreviewText.Visibility = Visibility.Visible;
        }

        private void Open_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
