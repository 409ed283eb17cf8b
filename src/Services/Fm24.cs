/*
 * Converts between the FM24 and FM26 layouts. Each direction is a layout map in the format
 * Fm27.LerMapa reads (for each output pixel, the source point in sixteenths of a 1024 grid),
 * painted with Fm27.PintarMapa onto a blank image of the map's size. Pixels of the output
 * layout's parts that the map leaves blank are holes, filled and bled by Fm27's own hole filling;
 * whatever is still blank then takes the kit's main colour.
 */
namespace KitConverter.Services;

public static class Fm24
{
    private static readonly Lazy<(int x0, int y0, int w, ushort[] q)> MapaParaFm26 =
        new(() => Fm27.LerMapa("fm24_fm26.gz"));
    private static readonly Lazy<(int x0, int y0, int w, ushort[] q)> MapaDeFm26 =
        new(() => Fm27.LerMapa("fm26_fm24.gz"));

    /// <summary>
    /// Part byte of every pixel of each layout, numbered as Fm27 numbers its parts (1 sleeves,
    /// 2 torso, 3 shorts, 4 socks, 7 collar; 0 outside).
    /// </summary>
    private static readonly Lazy<byte[]> PartesFm26 = new(() => Fm27.LerGz("partes_fm26.gz"));
    private static readonly Lazy<byte[]> PartesFm24 = new(() => Fm27.LerGz("partes_fm24.gz"));

    /// <summary>
    /// Moves an FM24 kit to the FM26 layout, 1024². With semCompletarMeiaCamisaGola the holes of
    /// the socks, torso and collar are not filled but left to the main colour: Fm27.DeFm24 repaints
    /// those parts from the FM24 kit itself.
    /// </summary>
    public static Imagem ParaFm26(Imagem fm24, bool semCompletarMeiaCamisaGola) =>
        Desenhar(fm24, MapaParaFm26.Value, PartesFm26.Value, semCompletarMeiaCamisaGola ? [2, 4, 7] : []);

    /// <summary>Moves an FM26 kit to the FM24 layout, at the size its map gives.</summary>
    public static Imagem DeFm26(Imagem fm26) => Desenhar(fm26, MapaDeFm26.Value, PartesFm24.Value, []);

    private static Imagem Desenhar(Imagem origem, (int x0, int y0, int w, ushort[] q) mapa, byte[] partes, byte[] semCompletar)
    {
        var kit = new Imagem(mapa.x0 + mapa.w, mapa.y0 + mapa.q.Length / 2 / mapa.w);
        Fm27.PintarMapa(kit, origem, mapa);
        // As in Fm27.AcabarDireto: painted pixels keep their part, blank pixels of parts other
        // than 0, 5 and 6 are flagged (128) as holes, unless their part is left out, which makes
        // them outside.
        var p = new byte[partes.Length];
        for (int i = 0; i < p.Length; i++)
        {
            byte peca = partes[i];
            p[i] = kit.Px[i * 4 + 3] != 0 || peca is 0 or 5 or 6 ? peca : semCompletar.Contains(peca) ? (byte)0 : (byte)(peca | 128);
        }
        Fm27.Completar(kit, p);
        Fm27.Sangrar(kit, p, 4);
        var principal = Conversor.CorPrincipal(kit, 0, 0, kit.Largura, kit.Altura);
        for (int i = 0; i < p.Length; i++)
            if (kit.Px[i * 4 + 3] == 0) kit.Set(i % kit.Largura, i / kit.Largura, principal);
        return kit;
    }
}
