/*
 * Loads a gzipped club list embedded in the assembly and indexes the senior clubs by normalized
 * name. Feed names are then scored against that index using token overlap, containment and a
 * bounded Levenshtein ratio. CarregarAsync must finish before any lookup, because the maps, index
 * and country set start empty. Confirmed matches are kept in a per-user JSON file keyed by
 * normalized country and club, which is read on load and rewritten on every save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace KitConverter.Services;

// Base de clubes completa (recurso clubs-lite.json.gz).
public sealed class Clubes
{
    /// <summary>
    /// Junto joins the sorted tokens so that spacing and word order don't matter when comparing
    /// names; Reserva marks reserve-looking sides.
    /// </summary>
    sealed record Indice(ClubeFm Clube, string Norm, HashSet<string> Tokens, string Junto, string Pais, bool Reserva);

    public List<ClubeFm> Todos { get; private set; } = new();
    Dictionary<string, ClubeFm> _porId = new();        // só principais
    Dictionary<string, ClubeFm> _qualquerPorId = new(); // inclui sub-20/feminino
    Dictionary<string, string> _escolhas = new();      // "país/clube normalizados" → id
    Indice[] _indice = Array.Empty<Indice>();
    HashSet<string> _paises = new();

    static readonly string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitConverter");
    static readonly string ArquivoEscolhas = Path.Combine(Pasta, "escolhas.json");

    static readonly HashSet<string> Ignorar = new()
    {
        "fc", "cf", "sc", "ac", "cd", "ca", "club", "clube", "clubo", "futbol", "football", "futebol",
        "calcio", "sport", "sporting", "de", "del", "da", "do", "la", "el", "the", "afc", "cfc", "fk", "sk", "if", "bk", "ssd", "sd", "ud",
    };

    // Marcas de feminino ou de base no nome ou na liga: o clube fica fora do índice, mas continua acessível por id.
    static readonly string[] MarcasFemininoBase =
        ["fem", "frauen", "women", "womens", "ladies", "damen", "dames", "femenin", "feminin",
         "girls", "sub", "u17", "u18", "u19", "u20", "u21", "u23", "junior", "jugend", "juvenil", "primavera", "youth"];

    static readonly string[] MarcasReserva = ["reserva", "reservas", "reserve", "reserves", "ii"];

    static readonly Regex Sujeira = new(@"\[[^\]]*\]|\([^)]*\)|\bu\d{3,}\b|\b(19|20)\d{2}(\s*[-/]\s*\d{2,4})?\b|\bkits?\b|\bpack\b|\bseason\b|\bhome\b|\baway\b|\bthird\b|\bgk\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A word matches a marker if it is equal to it, or if the marker has four or more letters and
    /// is a prefix of the word; so "femenina" matches, while "sub" and "ii" only match as whole
    /// words.
    /// </summary>
    static bool Tem(string norm, string[] marcas) => norm.Split(' ').Any(p => marcas.Any(m => p == m || (m.Length >= 4 && p.StartsWith(m))));

    static bool FemininoOuBase(ClubeFm c) => Tem(Normalizar(c.Liga), MarcasFemininoBase) || Tem(Normalizar(c.Nome), MarcasFemininoBase);

    public ClubeFm? PorId(string id) => _porId.GetValueOrDefault(id) ?? _qualquerPorId.GetValueOrDefault(id);
    public bool EhPais(string nome) => _paises.Contains(Normalizar(nome));

    /// <summary>
    /// Everything is built on a worker thread, and the fields are assigned only at the end. A
    /// missing resource throws FileNotFoundException. Two senior clubs sharing an id make
    /// ToDictionary throw, while the full map keeps the first club per id.
    /// </summary>
    public async Task<string> CarregarAsync()
    {
        (List<ClubeFm> todos, Dictionary<string, ClubeFm> porId, Dictionary<string, ClubeFm> qualquer, Indice[] indice, HashSet<string> paises) =
            await Task.Run(() =>
            {
                using var gz = Assembly.GetExecutingAssembly().GetManifestResourceStream("clubs-lite.json.gz")
                    ?? throw new FileNotFoundException("clubs-lite.json.gz");
                using var stream = new GZipStream(gz, CompressionMode.Decompress);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var qualquer = Ler(reader.ReadToEnd());
                var principais = qualquer.Where(c => !FemininoOuBase(c)).ToList();

                var indice = principais.Select(c =>
                {
                    var norm = Normalizar(c.Nome);
                    var toks = Tokens(norm);
                    return new Indice(c, norm, toks, string.Concat(toks.Order()), Normalizar(c.Pais), Tem(Normalizar(c.Liga), MarcasReserva) || Tem(norm, MarcasReserva));
                }).ToArray();
                return (
                    principais,
                    principais.ToDictionary(c => c.Id),
                    qualquer.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First()),
                    indice,
                    indice.Select(i => i.Pais).Where(p => p != "").ToHashSet());
            });
        Todos = todos; _porId = porId; _qualquerPorId = qualquer; _indice = indice; _paises = paises;

        // A missing file or a JSON null gives an empty map; malformed JSON throws out of the load.
        _escolhas = File.Exists(ArquivoEscolhas)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(ArquivoEscolhas)) ?? new()
            : new();

        return FmKits.Localizacao.Loc.T("main.clubes", Todos.Count.ToString("N0", FmKits.Localizacao.Loc.Cultura));
    }

    /// <summary>
    /// Each "clubes" property name is the id and its value is [name, country index, league index].
    /// Anything other than an array of at least three items is skipped. An out-of-range index gives
    /// an empty country or league. Ordem keeps the file order for tie-breaks.
    /// </summary>
    static List<ClubeFm> Ler(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var raiz = doc.RootElement;
        var paises = raiz.GetProperty("paises").EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        var ligas = raiz.GetProperty("ligas").EnumerateArray().Select(e => e.GetString() ?? "").ToArray();

        var list = new List<ClubeFm>();
        int ordem = 0;
        foreach (var p in raiz.GetProperty("clubes").EnumerateObject())
        {
            var d = p.Value;
            if (d.ValueKind != JsonValueKind.Array || d.GetArrayLength() < 3) continue;
            int pi = d[1].GetInt32(), li = d[2].GetInt32();
            list.Add(new ClubeFm(p.Name, d[0].GetString() ?? "",
                pi >= 0 && pi < paises.Length ? paises[pi] : "",
                li >= 0 && li < ligas.Length ? ligas[li] : "", ordem++));
        }
        return list;
    }

    /// <summary>
    /// Normalization never leaves a "/", so the separator can't clash with either part.
    /// </summary>
    static string Chave(string pais, string clube) => Normalizar(pais) + "/" + Normalizar(clube);

    // Escolha já confirmada para este par "país + clube do feed". Sem ela, vale a escolha feita para o mesmo
    // clube em outros países, se todas apontarem para o mesmo id.
    public ClubeFm? Escolha(string pais, string clube)
    {
        // An exact key wins. Otherwise the saved keys ending in "/club" are used, e.g.
        // "brazil/santos" and "/santos" both pointing to one id give that id, and two different
        // ids give null.
        if (_escolhas.TryGetValue(Chave(pais, clube), out var id)) return PorId(id);
        var fim = "/" + Normalizar(clube);
        var ids = _escolhas.Where(e => e.Key.EndsWith(fim, StringComparison.Ordinal)).Select(e => e.Value).Distinct().ToList();
        return ids.Count == 1 ? PorId(ids[0]) : null;
    }

    public void Salvar(string pais, string clube, ClubeFm escolhido)
    {
        _escolhas[Chave(pais, clube)] = escolhido.Id;
        Directory.CreateDirectory(Pasta);
        File.WriteAllText(ArquivoEscolhas, JsonSerializer.Serialize(_escolhas, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Nome sujo de feed → nome do clube (sem colchetes, parênteses, temporadas e palavras de kit).
    public static string Limpar(string nome)
    {
        // If cleaning leaves fewer than two characters, as with "(Home)", the raw name is
        // returned.
        var limpo = Sujeira.Replace(nome.Replace('_', ' '), " ").Trim(' ', '-', '.');
        return limpo.Length >= 2 ? limpo : nome;
    }

    // Para um clube do feed, lista clubes provavelmente iguais do banco, priorizando o país do feed.
    // Se a melhor resposta do próprio país for muito boa, lista só os clubes desse país.
    public List<Sugestao> Sugerir(string pais, string nome, int max = 8)
    {
        var np = Normalizar(pais);
        var limpo = Limpar(nome);

        // Primeiro tenta só entre os clubes do mesmo país.
        var doPais = _indice.Where(i => i.Pais == np).ToArray();
        var mesmoPais = doPais.Length != 0 ? Pontuar(doPais, limpo, max) : new List<Sugestao>();
        // Same-country results are returned alone when the best of them scores at least 0.85.
        if (mesmoPais.Count > 0 && mesmoPais[0].Nota >= 0.85) return mesmoPais;

        // When the feed country is indexed, clubs from other countries lose 0.08, e.g. 0.8 becomes
        // 0.72. A club found in both passes keeps only its best score.
        var outros = Pontuar(_indice, limpo, max).Select(s =>
            doPais.Length != 0 && Normalizar(s.Clube.Pais) != np ? s with { Nota = s.Nota - 0.08 } : s);
        return mesmoPais.Concat(outros)
            .GroupBy(s => s.Clube.Id).Select(g => g.MaxBy(s => s.Nota)!)
            .OrderByDescending(s => s.Nota).ThenBy(s => s.Clube.Ordem)
            .Take(max).ToList();
    }

    /// <summary>
    /// All-digit text is an id lookup. The exact id, youth and women's clubs included, scores 1.
    /// With three or more digits, senior ids with that prefix follow at 0.9, shortest first, up to
    /// max in total.
    /// </summary>
    public List<Sugestao> Buscar(string texto, int max = 60)
    {
        texto = texto.Trim();
        if (texto.Length == 0) return new();
        if (texto.All(char.IsDigit))
        {
            var achado = new List<Sugestao>();
            if (PorId(texto) is { } exato) achado.Add(new Sugestao(exato, 1));
            if (texto.Length >= 3)
                achado.AddRange(Todos.Where(c => c.Id.StartsWith(texto, StringComparison.Ordinal) && c.Id != texto)
                    .OrderBy(c => c.Id.Length).ThenBy(c => c.Ordem).Take(max - achado.Count).Select(c => new Sugestao(c, 0.9)));
            return achado;
        }
        return Pontuar(_indice, texto, max);
    }

    static List<Sugestao> Pontuar(Indice[] lista, string nome, int max)
    {
        var alvo = Normalizar(nome);
        if (alvo.Length == 0) return new();
        var tokensAlvo = Tokens(alvo);
        var junto = string.Concat(tokensAlvo.Order());

        // Scores are computed in parallel; ties are ordered by file position after filtering out
        // scores of 0.35 or lower.
        return lista.AsParallel()
            .Select(i => new Sugestao(i.Clube, Nota(alvo, tokensAlvo, junto, i)))
            .Where(s => s.Nota > 0.35)
            .OrderByDescending(s => s.Nota).ThenBy(s => s.Clube.Ordem)
            .Take(max).ToList();
    }

    // 1 = nome igual; perto de 0 = sem relação.
    // Reserva ou segundo time perde 0,3.
    static double Nota(string alvo, HashSet<string> tokensAlvo, string junto, Indice candidato)
    {
        double nota;
        if (candidato.Norm == alvo) nota = 1;
        else
        {
            // Token ratio: matches over the union, where a prefix counts 0.7. For "inter" against
            // {internazionale, milano} this gives 0.7/2.3 ≈ 0.30, but containment raises it to
            // 0.85.
            var toques = 0d; // cada termo pesa 1, ou 0,7 quando é só o começo de uma palavra do outro
            foreach (var t in tokensAlvo)
                if (candidato.Tokens.Contains(t)) toques++;
                else if (t.Length >= 3 && candidato.Tokens.Any(x => x.StartsWith(t, StringComparison.Ordinal) || (x.Length >= 3 && t.StartsWith(x, StringComparison.Ordinal)))) toques += 0.7;
            var uniao = tokensAlvo.Count + candidato.Tokens.Count - toques;
            var porTermos = uniao <= 0 ? 0 : toques / uniao;
            var contem = candidato.Norm.Length > 3 && (alvo.Contains(candidato.Norm) || candidato.Norm.Contains(alvo)) ? 0.85 : 0;
            nota = Math.Max(porTermos, contem);

            // Forma escrita colada ("Real Madrid" vs "RealMadrid"): casa se couber em poucas edições.
            var maior = Math.Max(junto.Length, candidato.Junto.Length);
            // The edit budget shrinks as the score rises: with a joined length of 20 it is 12 at a
            // score of 0.35 and 2 at 0.85; above 0.95 it goes negative and this step is skipped.
            var folga = (int)(maior * (1 - Math.Max(nota, 0.35) / 0.95));
            if (maior > 0 && Math.Abs(junto.Length - candidato.Junto.Length) <= folga)
                nota = Math.Max(nota, Semelhanca(junto, candidato.Junto, folga) * 0.95);
        }
        // This also hits exact matches, so the score can go below the 0.35 cut or become negative.
        if (candidato.Reserva) nota -= 0.3;
        return nota;
    }

    /// <summary>
    /// FormD plus dropping combining marks strips accents ("São" → "sao"); other non-alphanumeric
    /// characters become single spaces, and a name with no letters or digits yields "".
    /// </summary>
    public static string Normalizar(string s)
    {
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    static HashSet<string> Tokens(string norm)
    {
        var t = norm.Split(' ').Where(p => !Ignorar.Contains(p)).ToHashSet();
        // If every word is filler, as in "sporting club", the unfiltered words are kept so the set
        // isn't empty.
        return t.Count > 0 ? t : norm.Split(' ').ToHashSet();
    }

    // Taxa de semelhança por Levenshtein (0 = nada, 1 = igual), parando cedo se passar do orçamento de edições.
    static double Semelhanca(string a, string b, int limite)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        var linha = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) linha[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int canto = linha[0]; linha[0] = i; int melhor = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int antes = linha[j];
                linha[j] = Math.Min(Math.Min(linha[j] + 1, linha[j - 1] + 1), canto + (a[i - 1] == b[j - 1] ? 0 : 1));
                canto = antes;
                if (linha[j] < melhor) melhor = linha[j];
            }
            // When no cell in this row is within the budget, the final distance must exceed it
            // too, so the result is 0. Otherwise, "realmadrid" against "realmadridcf" gives 1 −
            // 2/12 ≈ 0.83.
            if (melhor > limite) return 0;
        }
        return 1 - (double)linha[b.Length] / Math.Max(a.Length, b.Length);
    }
}
