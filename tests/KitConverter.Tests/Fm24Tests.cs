/*
 * The FM24 profiles through Perfil.Final on the placeholder FM24 layout: its torso sits 270 px
 * right of the FM26 one and its socks are the strips x 190..389 and 398..597, rows 423..691.
 */
using KitConverter.Services;
using static KitConverter.Tests.Fm27Tests;

namespace KitConverter.Tests;

public class Fm24Tests
{
    static readonly Cor Amarelo = new(255, 255, 0, 255), Laranja = new(250, 150, 0, 255);

    /// <summary>
    /// A 1024 FM24 kit: red sleeves, a blue torso with a black block over the pixels the FM27
    /// table flags, a collar ring of yellow even rows and black odd rows round a green interior,
    /// and a magenta and an orange sock strip.
    /// </summary>
    static Imagem KitFm24()
    {
        var k = Uteis.Lisa(1024, 1024, Fundo);
        Retangulo(k, 16, 0, 346, 331, (_, _) => Manga);
        Retangulo(k, 679, 0, 1009, 331, (_, _) => Manga);
        Retangulo(k, 620, 340, 946, 841, (x, y) => Math.Sqrt((x - 784.5) * (x - 784.5) + (y - 596.5) * (y - 596.5)) switch
        {
            < 30 => Miolo,
            < 44 => y % 2 == 0 ? Amarelo : Preto,
            _ => Tronco,
        });
        Retangulo(k, 670, 700, 680, 710, (_, _) => Preto);
        Retangulo(k, 190, 423, 390, 692, (_, _) => Meia);
        Retangulo(k, 398, 423, 598, 692, (_, _) => Laranja);
        return k;
    }

    static Imagem Final(string perfil, Imagem kit) => Perfis.Todos.Single(p => p.Id == perfil).Final(kit);

    [Fact]
    public void Fm24ParaFm26MoveOTroncoEAsMeiasEPreencheOBuraco()
    {
        var fm26 = Final("fm24-fm26", KitFm24());

        Assert.Equal((1024, 1024), (fm26.Largura, fm26.Altura));
        Assert.Equal(Tronco, fm26.Get(400, 400));
        Assert.Equal(Meia, fm26.Get(100, 500));
        Assert.Equal(Laranja, fm26.Get(900, 500));
        // The torso block the map leaves without a source is filled from the torso.
        Assert.Equal(Tronco, fm26.Get(424, 454));
    }

    [Fact]
    public void Fm24ParaFm27PintaMeiasCamisaEGolaDoFm24()
    {
        var fm27 = Final("fm24-fm27", KitFm24());

        Assert.Equal(Meia, fm27.Get(100, 500));
        Assert.Equal(Laranja, fm27.Get(900, 500));
        // The shirt map repaints the flagged torso pixels from FM24, and the collar map the ring's
        // inner edge that the median cleaning had turned green.
        Assert.Equal(Preto, fm27.Get(405, 705));
        Assert.Equal(Amarelo, fm27.Get(545, 596));
    }

    [Fact]
    public void Fm26ParaFm24MoveOTroncoEAsMeiasEPreencheOBuraco()
    {
        var fm24 = Final("fm26-fm24", KitFm26());

        Assert.Equal((1024, 1024), (fm24.Largura, fm24.Altura));
        Assert.Equal(Tronco, fm24.Get(700, 400));
        Assert.Equal(Meia, fm24.Get(290, 550));
        Assert.Equal(Tronco, fm24.Get(904, 704));
    }

    [Fact]
    public void Fm27ParaFm24VoltaAoFm26AntesDeMoverOTronco()
    {
        // On the placeholder layouts an FM27 kit has the FM26 kit's parts, so it lands as one.
        var fm24 = Final("fm27-fm24", KitFm26());

        Assert.Equal(Tronco, fm24.Get(700, 400));
        Assert.Equal(Meia, fm24.Get(290, 550));
    }
}
