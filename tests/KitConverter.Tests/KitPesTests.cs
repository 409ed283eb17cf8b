/*
 * Finding kits and the batch row built on them: club folders of pNN/gNN folders, loose PNG files
 * typed by their names, EA FC 26 kit folders, and a row's output names, readiness, pending collars
 * and collar redo. The tests set the profile, the PNG preference or the collar mode and put them
 * back, so they run in one collection.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using KitConverter.Services;

namespace KitConverter.Tests;

[Collection("Configuracao.Atual")]
public class KitPesTests
{
    private static readonly ClubeFm Central = new("1002", "Atlético Central", "Brazil", "Serie A", 1);

    /// <summary>A file that holds only a PNG signature and an IHDR header of the given size.</summary>
    private static void Png(string pasta, string nome, int w = 2048, int h = 2048)
    {
        var cab = new byte[24];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(cab, 0);
        BinaryPrimitives.WriteInt32BigEndian(cab.AsSpan(16), w);
        BinaryPrimitives.WriteInt32BigEndian(cab.AsSpan(20), h);
        Escrever(pasta, nome, cab);
    }

    private static void Escrever(string pasta, string nome, byte[] dados)
    {
        var arquivo = Path.Combine(pasta, nome);
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        File.WriteAllBytes(arquivo, dados);
    }

    /// <summary>Runs with the given profile, then puts the one there was back.</summary>
    private static void ComPerfil(string id, Action acao)
    {
        var antes = Configuracao.Atual.Perfil;
        Configuracao.Atual.Perfil = id;
        try { acao(); }
        finally { Configuracao.Atual.Perfil = antes; }
    }

    private static string[] Codigos(List<KitPes> kits) => [.. kits.Select(k => k.Codigo)];

    [Fact]
    public void PastaDeClubeDaUmKitPorPastaPnnOuGnnComAGolaDoConfig()
    {
        using var t = new PastaTemp();
        var c = t.Caminho;
        Escrever(c, "P1/u0100p1.ftex", new byte[40]);
        Png(c, "P1/u0100p1.png");
        Png(c, "P1/preview.png");
        Png(c, "p2/Central p2.png");
        Escrever(c, "p2/config.txt", "Name = Central\nCollar = 12 (polo)\n"u8.ToArray());
        Escrever(c, "p10/u0100p10.ftex", new byte[40]);
        Escrever(c, "g1/u0100g1.ftex", new byte[40]);
        Escrever(c, "p3/leia.txt", new byte[1]);
        Escrever(c, "extras/u0100p4.ftex", new byte[40]);
        var png = KitPes.PreferirPng;
        ComPerfil("pes21-fm26", () =>
        {
            try
            {
                KitPes.PreferirPng = false;
                var kits = KitPes.DoClube(c);
                Assert.Equal(["p1", "p2", "p10", "g1"], Codigos(kits));
                Assert.Equal([null, 12, null, null], kits.Select(k => k.Gola));
                Assert.Equal("u0100p1.ftex", Path.GetFileName(kits[0].Arquivo));
                KitPes.PreferirPng = true;
                Assert.Equal("u0100p1.png", Path.GetFileName(KitPes.DoClube(c)[0].Arquivo));
            }
            finally { KitPes.PreferirPng = png; }
        });
    }

    [Fact]
    public void ArquivosSoltosTiramOCodigoDoNomeEPulamOQueNaoEKit()
    {
        using var t = new PastaTemp();
        var c = t.Caminho;
        foreach (var (nome, w, h) in new[] { ("Central p2", 1024, 1024), ("Central GK away", 2048, 2048), ("Central reserva 2", 4096, 4096),
                     ("Central", 1024, 1024), ("Central_3d", 1024, 1024), ("largo p3", 2048, 1024), ("pequeno p4", 512, 512) })
            Png(c, nome + ".png", w, h);
        Escrever(c, "falso p5.png", "not a png"u8.ToArray());
        Escrever(c, "config.txt", "Collar = 7"u8.ToArray());
        var kits = KitPes.Soltos(c);
        Assert.Equal([("Central GK away.png", "g1"), ("Central p2.png", "p2"), ("Central reserva 2.png", "p4"), ("Central.png", "p1")],
            kits.Select(k => (Path.GetFileName(k.Arquivo), k.Codigo)));
        Assert.All(kits, k => Assert.Equal(7, k.Gola));
        // FM26 mode keeps the layer files too and gives every kit collar 1.
        var fm26 = KitPes.Soltos(c, true);
        Assert.Contains(fm26, k => Path.GetFileName(k.Arquivo) == "Central_3d.png");
        Assert.All(fm26, k => Assert.Equal(1, k.Gola));
    }

    [Fact]
    public void PastaDoFc26DaUmKitPorTipoComGola1()
    {
        using var t = new PastaTemp();
        var c = t.Caminho;
        foreach (var nome in new[] { "1_primary/jersey_1_color", "3_third/jersey_3_color", "Goleiro/jersey_gk_color",
                     "2_secondary/jersey_2_normal", "10_extra/jersey_10_color", "misc/jersey_9_color" })
            Png(c, nome + ".png");
        ComPerfil("fc26-fm27", () =>
        {
            var kits = KitPes.DoClube(c);
            Assert.Equal(["p1", "p3", "g1"], Codigos(kits));
            Assert.All(kits, k => Assert.Equal(1, k.Gola));
        });
        ComPerfil("pes21-fm26", () => Assert.Empty(KitPes.DoClube(c)));
    }

    /// <summary>
    /// A batch row as the views build it, made without running its constructor: the constructor's
    /// field initializers store into its Brush and ImageSource fields, which loads WPF, and that
    /// can't load here. The members the views set are set through their own accessors.
    /// </summary>
    private static LinhaClube Linha(string nome, bool solto, bool mapear, params KitPes[] kits)
    {
        var linha = (LinhaClube)RuntimeHelpers.GetUninitializedObject(typeof(LinhaClube));
        (string, object)[] membros = [("Pais", "Brazil"), ("NomePasta", nome), ("Pasta", "/kits/" + nome), ("Solto", solto), ("Kits", kits.ToList())];
        foreach (var (membro, valor) in membros)
            typeof(LinhaClube).GetProperty(membro)!.SetValue(linha, valor);
        linha.Mapear = mapear;
        return linha;
    }

    [Fact]
    public void LinhaNomeiaASaidaPeloClubePelaPastaOuPeloArquivo()
    {
        var pasta = Linha("Central", false, true, new KitPes { Codigo = "p3", Arquivo = "/kits/Central/p3/u1p3.ftex", Gola = 5 },
            new KitPes { Codigo = "g2", Arquivo = "/kits/Central/g2/u1g2.ftex", Gola = 5 });
        // Mapped, a row waits for its club.
        Assert.False(pasta.Pronto);
        pasta.Clube = Central;
        Assert.True(pasta.Pronto);
        Assert.Equal("1002_third_3d.png", pasta.NomeSaida(pasta.Kits[0]));
        pasta.Mapear = false;
        pasta.Clube = null;
        Assert.True(pasta.Pronto);
        Assert.Equal("Central_gk_away_3d.png", pasta.NomeSaida(pasta.Kits[1]));

        var solto = Linha("Central", true, false, new KitPes { Codigo = "p1", Arquivo = "/kits/Central p1_3D.png", Gola = 5 });
        ComPerfil("fm26-pes21", () => Assert.Equal("Central p1_pes.png", solto.NomeSaida(solto.Kits[0])));
        ComPerfil("fm26-fm24", () => Assert.Equal("Central p1_fm24.png", solto.NomeSaida(solto.Kits[0])));
        // The type picked on a loose row renames its kit.
        solto.Mapear = true;
        solto.Clube = Central;
        solto.TipoIndice = Array.IndexOf(KitPes.Codigos, "g2");
        Assert.Equal("1002_gk_away_3d.png", solto.NomeSaida(solto.Kits[0]));
    }

    [Fact]
    public void KitSemGolaFicaPendenteAteGanharUma()
    {
        var linha = Linha("Central", false, false, new KitPes { Codigo = "p1", Arquivo = "a", Gola = 5 },
            new KitPes { Codigo = "p2", Arquivo = "b" }, new KitPes { Codigo = "g1", Arquivo = "c" });
        Assert.True(linha.MostrarGolasClube && linha.TemGolaPendente);
        Assert.Equal(["p2", "g1"], linha.GolasSemConfig.Select(g => g.Kit.Codigo));
        foreach (var g in linha.GolasSemConfig) g.Definir(9);
        Assert.False(linha.TemGolaPendente);
        Assert.Equal(2, linha.GolasSemConfig.Count);

        // A loose row has no per-kit lines: its one collar is set on the row.
        var solto = Linha("Central", true, false, new KitPes { Codigo = "p1", Arquivo = "d" });
        Assert.False(solto.MostrarGolasClube);
        solto.DefinirGola(4);
        Assert.False(solto.TemGolaPendente);
    }

    [Fact]
    public void RefazerGolaSegueOMenuAteOClubeEscolher()
    {
        var modo = Configuracao.Atual.ModoGolaPes;
        try
        {
            Configuracao.Atual.ModoGolaPes = ModoGola.Automatico;
            var linha = Linha("Central", false, false);
            Assert.Equal(ModoGola.Automatico, linha.ModoGolaClube);
            linha.RefazerGola = false;
            Assert.Equal(ModoGola.Original, linha.ModoGolaClube);
            // The menu's choice clears the club's own.
            linha.RefazerGolaGeralMudou();
            Assert.Equal(ModoGola.Automatico, linha.ModoGolaClube);
        }
        finally { Configuracao.Atual.ModoGolaPes = modo; }
    }
}
