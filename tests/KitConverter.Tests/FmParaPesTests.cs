/*
 * FM26 / FM27 -> PES 21: the mesh drawn from FM to PES, the way back from the FM27 layout, the
 * automatic collar colour and the collar redone against kept. The placeholder FM26 and FM27
 * layouts are one (tools/placeholders.py), so the FM26 collar ring is Fm27's collar part.
 */
using KitConverter;
using KitConverter.Services;

namespace KitConverter.Tests;

public class FmParaPesTests
{
    private static readonly Cor Azul = new(0, 0, 200, 255), Vermelho = new(200, 0, 0, 255),
        Verde = new(0, 160, 0, 255), Amarelo = new(230, 220, 0, 255);

    /// <summary>A blue kit whose collar part is red, with a yellow cap above y 570, and whose collar interior is green.</summary>
    private static Imagem KitComGola()
    {
        var kit = Uteis.Lisa(1024, 1024, Azul);
        for (int y = 540; y < 660; y++)
            for (int x = 460; x < 570; x++)
            {
                if (Fm27.Peca(x, y) == 7) kit.Set(x, y, y < 570 ? Amarelo : Vermelho);
                else if (Fm27.NoInteriorDaGola(x, y)) kit.Set(x, y, Verde);
            }
        return kit;
    }

    [Fact]
    public void MalhaPoeAsCoresDoKitOndeAMalhaMandaEPreencheOResto()
    {
        // R and G follow the FM x and y, so a PES pixel tells which FM point it was read from.
        var kit = new Imagem(1024, 1024);
        for (int y = 0; y < 1024; y++)
            for (int x = 0; x < 1024; x++)
                kit.Set(x, y, new Cor((byte)(x / 4), (byte)(y / 4), 90, 255));
        var pes = FmParaPes.DesenharMalha(kit);
        Assert.Equal((2048, 2048), (pes.Largura, pes.Altura));
        // An affine triangle map takes the source centroid to the target centroid.
        foreach (var reg in Mapeamento.Carregar("malha_pes_fm26.json").Regioes)
            foreach (var t in reg.Triangulos)
            {
                double sx = t.Average(k => reg.Origem[k][0]), sy = t.Average(k => reg.Origem[k][1]);
                double tx = t.Average(k => reg.Destino[k][0]), ty = t.Average(k => reg.Destino[k][1]);
                var c = pes.Get((int)sx, (int)sy);
                Assert.InRange(c.R, (tx - .5) / 4 - 1.5, (tx - .5) / 4 + 1.5);
                Assert.InRange(c.G, (ty - .5) / 4 - 1.5, (ty - .5) / 4 + 1.5);
            }
        // Between the shorts and the socks no region reaches: the kit's main colour.
        Assert.Equal(Conversor.CorPrincipal(kit, 10, 10, 330, 300), pes.Get(1024, 1520));
    }

    [Fact]
    public void KitDoFm27VoltaAoFm26OndeATabelaManda()
    {
        // The placeholder table is the identity on its parts. Part pixels carry their position;
        // the rest are magenta, which nothing may bring back.
        var magenta = new Cor(255, 0, 255, 255);
        var fm27 = new Imagem(1024, 1024);
        for (int y = 0; y < 1024; y++)
            for (int x = 0; x < 1024; x++)
                fm27.Set(x, y, Fm27.Peca(x, y) is 0 or 5 or 6 ? magenta : new Cor((byte)x, (byte)y, (byte)(x >> 8 << 4 | y >> 8), 255));
        var fm26 = Fm27.ParaFm26(fm27);
        // Sleeve, torso, collar, sock and shorts.
        foreach (var (x, y) in new[] { (200, 150), (512, 450), (514, 560), (100, 500), (100, 950) })
            Assert.Equal(fm27.Get(x, y), fm26.Get(x, y));
        for (int y = 0; y < 1024; y++)
            for (int x = 0; x < 1024; x++)
                Assert.True(fm26.Get(x, y) is { A: 255 } c && c != magenta, $"({x}, {y})");
    }

    [Fact]
    public void CorAutomaticaEADominanteDaGola()
    {
        var kit = KitComGola();
        Assert.Equal(Vermelho, FmParaPes.CorAutomaticaDaGola(kit, fm27: false));
        Assert.Equal(Vermelho, FmParaPes.CorAutomaticaDaGola(kit, fm27: true));
    }

    [Fact]
    public void RefazerPintaAGolaEOsOutrosModosMantem()
    {
        var kit = KitComGola();
        // Redo without a colour: the automatic one, red, covers the yellow cap; the torso stays
        // and the kit given is left as it was.
        var refeita = FmParaPes.PrepararGola(kit, null, ModoGola.Automatico, false);
        Assert.Equal(Vermelho, refeita.Get(514, 556));
        Assert.Equal(Azul, refeita.Get(512, 450));
        Assert.Equal(Amarelo, kit.Get(514, 556));
        // Redo with a colour: the whole collar takes it.
        var branca = FmParaPes.PrepararGola(kit, new Cor(255, 255, 255, 255), ModoGola.Automatico, false);
        Assert.Equal(new Cor(255, 255, 255, 255), branca.Get(514, 556));
        Assert.Equal(new Cor(255, 255, 255, 255), branca.Get(514, 636));
        foreach (var modo in new[] { ModoGola.Original, ModoGola.Preservar, ModoGola.Desativado })
            Assert.Equal(Amarelo, FmParaPes.PrepararGola(kit, Verde, modo, false).Get(514, 556));
    }
}
