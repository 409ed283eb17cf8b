/*
 * Converts EA FC 26 kit textures. An FC kit folder holds one colour texture per garment, named
 * alike: the jersey (jersey_*_color.png) and, beside it, shorts_*_color.png and socks_*_color.png.
 * Layout maps in Fm27's map format place each texture's parts in the FM26 layout, and the jersey's
 * in the PES layout; what no texture covers can take the shirt's main colour. The FM27 kit is the
 * FM26 one run through Fm27.DeFcViaFm26. The PES texture a conversion hands on, which collar
 * swaps and the FM27 step read, is that FM26 kit drawn back into the PES layout with its collar
 * band painted in the kit's colour. The members that take the jersey's path only find the sibling
 * textures, load them and hand the images on.
 */
using System.Runtime.InteropServices;

namespace KitConverter.Services;

public static class Fc26
{
    /// <summary>
    /// Maps from the jersey, shorts and socks textures onto the FM26 layout at 1024, loaded on
    /// first use.
    /// </summary>
    private static readonly Lazy<(int x0, int y0, int w, ushort[] q)> CamisaFm26 = new(() => Fm27.LerMapa("camisa_fc26_fm26.gz"));
    private static readonly Lazy<(int x0, int y0, int w, ushort[] q)> CalcaoFm26 = new(() => Fm27.LerMapa("calcao_fc26_fm26.gz"));
    private static readonly Lazy<(int x0, int y0, int w, ushort[] q)> MeiaoFm26 = new(() => Fm27.LerMapa("meiao_fc26_fm26.gz"));

    /// <summary>
    /// Map from the jersey onto the PES layout at half its 2048 size; ParaPes doubles the result.
    /// </summary>
    private static readonly Lazy<(int x0, int y0, int w, ushort[] q)> CamisaPes = new(() => Fm27.LerMapa("camisa_fc26_pes.gz"));

    /// <summary>
    /// The FC kit in the FM26 layout, from the jersey at <paramref name="arquivo"/> and the shorts
    /// and socks textures beside it. The kit comes out at 1024, or enlarged to 2048 with
    /// <paramref name="emHd"/>; <paramref name="soCamisa"/> leaves the sibling textures out;
    /// <paramref name="restoNaCorDaCamisa"/> gives whatever no texture covers the shirt's main
    /// colour. The site signature of <paramref name="op"/> is written as the PES conversion writes
    /// it. The result's PES texture is the FM26 kit drawn into the PES layout, its collar band
    /// painted in the kit's colour as Conversor paints an FC kit's.
    /// </summary>
    public static ResultadoConversao Converter(Imagem camisa, string arquivo, OpcoesConversao op, bool emHd, bool soCamisa, bool restoNaCorDaCamisa)
    {
        var (calcao, meiao) = soCamisa ? (null, null) : AbrirIrmaos(arquivo);
        return Converter(camisa, calcao, meiao, op, emHd, restoNaCorDaCamisa);
    }

    /// <summary>
    /// The FC kit in the FM27 layout: the FM26 kit of Converter (jersey and the textures beside
    /// it) through Fm27.DeFcViaFm26.
    /// </summary>
    public static Imagem ConverterFm27(Imagem camisa, string arquivo, OpcoesConversao op, bool restoNaCorDaCamisa)
    {
        var (calcao, meiao) = AbrirIrmaos(arquivo);
        return ConverterFm27(camisa, calcao, meiao, op, restoNaCorDaCamisa);
    }

    /// <summary>
    /// The jersey in the PES layout, 2048²: its torso and sleeves where the PES mesh reads them,
    /// transparent elsewhere.
    /// </summary>
    public static Imagem ParaPes(Imagem camisa)
    {
        var meia = new Imagem(1024, 1024);
        Fm27.PintarMapa(meia, camisa, CamisaPes.Value);
        // Each half-scale pixel becomes a 2×2 block, so the parts keep sharp edges instead of
        // blending into the transparent pixels around them.
        var pes = new Imagem(2048, 2048);
        var de = MemoryMarshal.Cast<byte, uint>(meia.Px);
        var para = MemoryMarshal.Cast<byte, uint>(pes.Px.AsSpan());
        for (int i = 0; i < para.Length; i++)
            para[i] = de[i / 2048 / 2 * 1024 + i % 2048 / 2];
        return pes;
    }

    /// <summary>
    /// Fills the transparent pixels of a 1024 kit in the FM26 layout: the shorts and socks parts
    /// from their textures when given, then, with <paramref name="restoNaCorDaCamisa"/>, every
    /// pixel still transparent with the main colour the kit had before (its shirt). Opaque pixels
    /// are kept.
    /// </summary>
    public static void Completar(Imagem kit, Imagem? calcao, Imagem? meiao, bool restoNaCorDaCamisa)
    {
        Cor? corDaCamisa = restoNaCorDaCamisa ? Conversor.CorPrincipal(kit, 0, 0, kit.Largura, kit.Altura) : null;
        if (calcao != null) PintarOndeFalta(kit, calcao, CalcaoFm26.Value);
        if (meiao != null) PintarOndeFalta(kit, meiao, MeiaoFm26.Value);
        if (corDaCamisa is not { } cor) return;
        for (int i = 0; i < kit.Largura * kit.Altura; i++)
            if (kit.Px[i * 4 + 3] == 0) kit.Set(i % kit.Largura, i / kit.Largura, cor);
    }

    internal static ResultadoConversao Converter(Imagem camisa, Imagem? calcao, Imagem? meiao, OpcoesConversao op, bool emHd, bool restoNaCorDaCamisa)
    {
        var kit = Fm26(camisa, calcao, meiao, op, restoNaCorDaCamisa);
        var pes = Conversor.PintarFaixaDaGola(FmParaPes.DesenharMalha(kit), Conversor.CorDoKit(kit));
        if (emHd) kit = kit.Redimensionar(2048, 2048);
        // No collar model is applied, so the kit also stands for the kit without a collar.
        return new ResultadoConversao(kit, 0, false, kit, pes);
    }

    internal static Imagem ConverterFm27(Imagem camisa, Imagem? calcao, Imagem? meiao, OpcoesConversao op, bool restoNaCorDaCamisa)
        => Fm27.DeFcViaFm26(Fm26(camisa, calcao, meiao, op, restoNaCorDaCamisa));

    /// <summary>
    /// The shorts and socks textures beside a jersey: its file name with the leading "jersey"
    /// swapped for "shorts" or "socks" (jersey_12_color.png gives shorts_12_color.png); null for
    /// a missing file or a file name that doesn't start with "jersey".
    /// </summary>
    internal static (string? calcao, string? meiao) Irmaos(string arquivo)
    {
        var nome = Path.GetFileName(arquivo);
        string? Irmao(string peca)
        {
            if (!nome.StartsWith("jersey", StringComparison.OrdinalIgnoreCase)) return null;
            var caminho = Path.Combine(Path.GetDirectoryName(arquivo) ?? "", peca + nome["jersey".Length..]);
            return File.Exists(caminho) ? caminho : null;
        }
        return (Irmao("shorts"), Irmao("socks"));
    }

    private static (Imagem? calcao, Imagem? meiao) AbrirIrmaos(string arquivo)
    {
        var (calcao, meiao) = Irmaos(arquivo);
        LogService.Registrar($"FC 26 kit {arquivo}: shorts {calcao ?? "not found"}, socks {meiao ?? "not found"}");
        return (calcao == null ? null : Kits.AbrirTextura(calcao), meiao == null ? null : Kits.AbrirTextura(meiao));
    }

    /// <summary>
    /// The jersey painted on a transparent 1024 kit in the FM26 layout, then completed, with the
    /// site signature (op.ImagemAssinatura, else the default strip) when op.AssinaturaSite.
    /// </summary>
    private static Imagem Fm26(Imagem camisa, Imagem? calcao, Imagem? meiao, OpcoesConversao op, bool restoNaCorDaCamisa)
    {
        var kit = new Imagem(1024, 1024);
        Fm27.PintarMapa(kit, camisa, CamisaFm26.Value);
        Completar(kit, calcao, meiao, restoNaCorDaCamisa);
        if (op.AssinaturaSite) Conversor.EscreverAssinatura(kit, op.ImagemAssinatura ?? Conversor.FaixaPadrao);
        return kit;
    }

    /// <summary>
    /// Paints a map only where the kit is transparent: the map's other entries are dropped.
    /// </summary>
    private static void PintarOndeFalta(Imagem kit, Imagem origem, (int x0, int y0, int w, ushort[] q) mapa)
    {
        var (x0, y0, w, q) = mapa;
        var livre = (ushort[])q.Clone();
        for (int i = 0; i < q.Length; i += 2)
            if (kit.Get(x0 + i / 2 % w, y0 + i / 2 / w).A != 0) livre[i] = 0xFFFF;
        Fm27.PintarMapa(kit, origem, (x0, y0, w, livre));
    }
}
