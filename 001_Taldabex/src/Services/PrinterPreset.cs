namespace Taldabex.Services
{
    /// <summary>
    /// Um perfil salvo de configuração durante o trabalho de encaixe (impressora,
    /// tipo de mídia, perfil de cor, cor e corte).
    /// Não guarda arquivos nem a fila de produção: serve para reproduzir o ajuste
    /// operacional usado em um trabalho parecido.
    /// </summary>
    public class PrinterPreset
    {
        /// <summary>
        /// Name is what lists show, through ToString.
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Printer, MediaType and Color have no default and stay null until assigned.
        /// </summary>
        public string Printer { get; set; }
        public string MediaType { get; set; }
        public string Color { get; set; }
        public bool CutAfter { get; set; }
        public bool ColorManagementEnabled { get; set; }
        public string? ColorProfilePath { get; set; }
        /// <summary>Modo de renderização ICC em texto para facilitar revisão humana do JSON.</summary>
        public string RenderingIntent { get; set; } = "Perceptual";
        /// <summary>
        /// Defaults match a new preset: perceptual intent with black point compensation on.
        /// </summary>
        public bool BlackPointCompensation { get; set; } = true;
        public string? DevModeBase64 { get; set; }

        public override string ToString() => Name;
    }
}
