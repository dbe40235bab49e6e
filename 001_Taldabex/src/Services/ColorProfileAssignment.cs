namespace Taldabex.Services
{
    /// <summary>
    /// Regra de atribuição automática entre impressora/mídia e perfil ICC.
    /// Campos vazios significam "qualquer": permite criar tanto uma regra ampla
    /// por impressora quanto uma regra específica por mídia ou modo de cor.
    /// </summary>
    public class ColorProfileAssignment
    {
        public string Printer { get; set; } = "";
        public string MediaType { get; set; } = "";
        public string ColorMode { get; set; } = "";
        /// <summary>
        /// No default; stays null until set, unlike the empty-string match fields above.
        /// </summary>
        public string ProfilePath { get; set; }
        public bool Enabled { get; set; }
        public string RenderingIntent { get; set; } = "Perceptual";
        /// <summary>
        /// Same defaults as a printer preset.
        /// </summary>
        public bool BlackPointCompensation { get; set; } = true;
    }
}
