/*
 * The club list as the start and the batch view use it: the embedded sample loads, women's and
 * youth sides stay out of the name index, the folder's country ranks first, reserve sides score
 * lower, ids are searched by prefix, and a confirmed choice comes back on the next load.
 */
using KitConverter.Services;

namespace KitConverter.Tests;

public class ClubesTests
{
    private static async Task<Clubes> Carregados()
    {
        var clubes = new Clubes();
        await clubes.CarregarAsync();
        return clubes;
    }

    [Fact]
    public async Task CarregaAAmostraEPoeOClubeDoPaisDaPastaNaFrente()
    {
        var clubes = await Carregados();
        Assert.True(clubes.EhPais("brazil"));
        // The Portuguese side of the same name comes first in the file; a Brazilian folder still
        // gets the Brazilian one.
        Assert.Equal("1002", clubes.Sugerir("Brazil", "Atletico Central")[0].Clube.Id);
    }

    [Fact]
    public async Task FemininoESub20FicamForaDoIndiceMasSaoAchadosPeloId()
    {
        var clubes = await Carregados();
        Assert.DoesNotContain(clubes.Todos, c => c.Id is "10021" or "10022");
        Assert.DoesNotContain(clubes.Sugerir("Brazil", "Atletico Central Feminino"), s => s.Clube.Id == "10021");
        Assert.Equal("Atlético Central U20", clubes.PorId("10022")?.Nome);
        Assert.Equal([("10021", 1.0)], clubes.Buscar("10021").Select(s => (s.Clube.Id, s.Nota)));
    }

    [Fact]
    public async Task TimeReservaPerdeTresDecimos()
    {
        var clubes = await Carregados();
        var sugestoes = clubes.Sugerir("Portugal", "Porto Azul II");
        // Even its own exact name (1 - 0.3) ranks below the first team's containment score.
        Assert.Equal("1003", sugestoes[0].Clube.Id);
        Assert.Equal(0.7, sugestoes.Single(s => s.Clube.Id == "10031").Nota, 6);
    }

    [Fact]
    public async Task BuscaPorIdDaOExatoEDepoisOsPrincipaisComOPrefixoMaisCurtosPrimeiro()
    {
        var clubes = await Carregados();
        Assert.Equal([("1003", 1.0), ("10031", 0.9)], clubes.Buscar("1003").Select(s => (s.Clube.Id, s.Nota)));
        // 10021 and 10022 are women's and youth sides: only the exact id reaches them.
        Assert.Equal(["1002"], clubes.Buscar(" 1002 ").Select(s => s.Clube.Id));
        // 10031 is earlier in the file than 1004 and 1005, but longer.
        Assert.Equal(["1001", "1002", "1003", "1004", "1005"], clubes.Buscar("100", 5).Select(s => s.Clube.Id));
        Assert.Empty(clubes.Buscar("10"));
    }

    [Fact]
    public async Task EscolhaSalvaVoltaNaProximaCarga()
    {
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitConverter");
        var arquivo = Path.Combine(pasta, "escolhas.json");
        var pastaExistia = Directory.Exists(pasta);
        var antes = File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
        try
        {
            var clubes = await Carregados();
            clubes.Salvar("Brazil", "Centralzinho Teste", clubes.PorId("1002")!);
            var depois = await Carregados();
            Assert.Equal("1002", depois.Escolha("Brazil", "centralzinho  teste")?.Id);
            // The one choice saved for this feed name also serves other countries.
            Assert.Equal("1002", depois.Escolha("Spain", "Centralzinho Teste")?.Id);
        }
        finally
        {
            if (antes is not null) File.WriteAllText(arquivo, antes);
            else File.Delete(arquivo);
            if (!pastaExistia && !Directory.EnumerateFileSystemEntries(pasta).Any()) Directory.Delete(pasta);
        }
    }
}
