/*
 * The profile list and its flags, as the views and Final read them.
 */
using KitConverter;
using KitConverter.Services;

namespace KitConverter.Tests;

/// <summary>
/// Checks the profile list as the views and Final read it: the fixed order of source games, the
/// targets offered for FM26, each profile's source and target flags with its 3D body, and that FM26
/// targets not fed from FM24 pass the kit through untouched.
/// </summary>
public class PerfisTests
{
    [Fact]
    public void OrigensListamCadaJogoUmaVezNaOrdemFixa()
    {
        Assert.Equal(["PES 21", "FM24", "FM26", "FM27", "EA FC"], Perfis.Origens);
        // The order of the targets is checked, not just which ones appear.
        Assert.Equal(["FM27", "PES 21", "FM24"], Perfis.Destinos("FM26").Select(p => p.DestinoCurto));
    }

    [Fact]
    public void BandeirasSeguemOrigemEDestino()
    {
        // The flags set on each profile, then the body of its target.
        string Marcas(Perfil p) => string.Join(" ",
            new[] { (p.DeFc26, "Fc26>"), (p.DeFm24, "Fm24>"), (p.DeFm27, "Fm27>"), (p.DeFm26, "Fm26>"),
                    (p.ParaPes, ">Pes"), (p.ParaFm24, ">Fm24"), (p.ParaFm27, ">Fm27") }
                .Where(b => b.Item1).Select(b => b.Item2).Append($"[{p.Corpo3D}]"));
        Assert.Equal(
            [
                "pes21-fm26: [Fm26]", "pes21-fm27: >Fm27 [Fm27]", "fm26-fm27: Fm26> >Fm27 [Fm27]",
                "fm26-pes21: Fm26> >Pes [Pes]", "fm27-pes21: Fm27> Fm26> >Pes [Pes]", "fc26-fm26: Fc26> [Fm26]",
                "fc26-fm27: Fc26> >Fm27 [Fm27]", "fm27-fm24: Fm27> Fm26> >Fm24 [Fm24]",
                "fm26-fm24: Fm26> >Fm24 [Fm24]", "fm24-fm26: Fm24> Fm26> [Fm26]", "fm24-fm27: Fm24> Fm26> >Fm27 [Fm27]",
            ],
            Perfis.Todos.Select(p => p.Id + ": " + Marcas(p)));
    }

    [Fact]
    public void DestinoFm26ForaDoFm24DevolveOProprioKit()
    {
        var kit = Uteis.Lisa(4, 4, new Cor(10, 20, 30, 255));
        // Assert.Same requires Final to hand back the very instance it got, not an equal copy.
        foreach (var p in Perfis.Todos.Where(p => p.Destino == "FM26" && !p.DeFm24))
            Assert.Same(kit, p.Final(kit));
    }
}
