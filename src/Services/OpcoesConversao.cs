/*
 * Holds the conversion settings set in the windows; colours, the signature image and the collar
 * may be null, collar darkening starts at 0.45 and the site signature starts on.
 */
namespace KitConverter.Services;

// Parâmetros do processamento, escolhidos nas janelas.
public sealed class OpcoesConversao
{
    public Cor? CorFundo { get; set; }
    public Cor? CorCamisa { get; set; }
    public double EscurecerGola { get; set; } = 0.45;
    public bool GolaPolo { get; set; }
    public Imagem? ImagemAssinatura { get; set; }
    public bool AssinaturaSite { get; set; } = true;
    public bool Tecido { get; set; }
    public bool GolaPintada { get; set; }
    public int? Gola { get; set; }
    public bool Fm27 { get; set; }
}
