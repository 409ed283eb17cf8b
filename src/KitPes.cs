/*
 * Finds kit images for a club, either in per-kit folders or as loose square PNGs. For each kit it
 * works out a code such as p1 or g2, a collar number and an output file name. KitPes turns a code
 * into a type name and output name and reads collars from config.txt. LinhaClube wraps one club's
 * kits as a bindable batch row: club choice, mapping flag, collar redo and colour, previews and a
 * status brush. GolaKit rows are created by LinhaClube for kits with no collar and report back
 * through GolaMudou. Cores supplies frozen brushes that both row classes reuse.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Media;
using KitConverter.Services;

namespace KitConverter;

/// <summary>Um kit dentro de uma pasta de clube: codigo + arquivo + gola.</summary>
public sealed partial class KitPes
{
    // Nome de cada tipo no arquivo de saída (ex.: Tipo = "gk_away" -> "X_gk_away_3d.png").
    private static readonly string[] Nomes = ["home", "away", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth"];

    /// <summary>Golas de polo (padrão).</summary>
    public static readonly int[] GolasPoloPadrao = [5, 6, 7, 8, 9, 18, 20, 25, 26, 28, 29, 30, 36, 42, 51, 55, 58, 59, 63, 64, 66, 67, 73, 74, 76, 77, 78, 79, 80, 82, 83, 84, 89, 94, 95, 97, 106, 107, 108, 113, 115, 117, 118, 121];

    /// <summary>Conjunto EDITÁVEL das golas de polo, começando pelo padrão.</summary>
    public static readonly HashSet<int> GolasPolo = new(GolasPoloPadrao);

    /// <summary>
    /// Matches a whole folder name of p or g followed by digits, in any case, such as "p1", "G12"
    /// or "p05".
    /// </summary>
    private static readonly Regex PastaKit = new("^[pg]\\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // FC 26: a pasta de cada kit começa com o tipo (ex.: "1_primary", "2_secondary")
    private static readonly Regex TipoFc26 = new(@"^(\d+)_", RegexOptions.Compiled);

    /// <summary>Os codigos que aparecem nos seletores (jogador + goleiro).</summary>
    public static readonly string[] Codigos = ["p1", "p2", "p3", "p4", "p5", "p6", "p7", "p8", "p9", "g1", "g2", "g3", "g4", "g5"];

    /// <summary>Nome amigavel de cada codigo (na mesma ordem de Codigos).</summary>
    public static readonly string[] NomesCodigos = ["Home", "Away", "Third", "Fourth", "Fifth", "Sixth", "Seventh", "Eighth", "Ninth", "GK home", "GK away", "GK third", "GK fourth", "GK fifth"];

    // Um codigo pN/gN no fim do nome do arquivo; srm, nrm, 3d, mask e afins nao sao kits.
    private static readonly Regex CodigoNoNome = new(@"(?:^|[^a-z])([pg][1-9])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A loose PNG whose name ends in one of these suffixes is a texture layer, not a kit. Soltos
    /// skips it unless in fm26 mode.
    /// </summary>
    private static readonly Regex NaoKit = new(@"(_back|_leg|_name|_srm|_nrm|_nm|_mask|_3d|_alp|_spe|_rgm)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // O tipo pode vir por nome: "home", "reserva 2", "GK home", "Titular"
    // (palavra + numero opcional, separados por espaco, hifen ou underline).
    private static readonly Regex PalavraTipo = new(@"(?:^|[^a-z])(home|away|third|fourth|gk|goalkeeper|titular|reserva|terceiro|visitante|local|heim|ausw[aä]rts)[ _-]?(\d?)(?=$|[^a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Multiline lets ^ match at each line start, so the first line of config.txt starting with
    /// "Collar = N" supplies the collar.
    /// </summary>
    private static readonly Regex LinhaGola = new(@"^\s*Collar\s*=\s*(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Lowercase code such as "p1" or "g3". Goleiro and Numero assume this shape, and TipoIndice
    /// can change it after construction.
    /// </summary>
    public required string Codigo { get; set; }
    public required string Arquivo { get; init; }
    /// <summary>
    /// Null means no collar is known yet; the row shows orange and a GolaKit line is created for
    /// the kit.
    /// </summary>
    public int? Gola { get; set; }

    /// <summary>A gola do kit é de polo?</summary>
    public bool Polo => Gola is { } g && GolasPolo.Contains(g);
    /// <summary>
    /// Case-sensitive, which works because every code built here is lowercased first.
    /// </summary>
    public bool Goleiro => Codigo.StartsWith('g');
    /// <summary>
    /// Everything after the first letter is the number: "p12" gives 12, "g3" gives 3.
    /// </summary>
    public int Numero => int.Parse(Codigo[1..]);
    /// <summary>
    /// Codes map into Nomes by number minus one, and numbers past the table fall back to "kitN":
    /// "g2" gives "gk_away", "p10" gives "tenth", "p12" gives "kit12".
    /// </summary>
    public string Tipo => (Goleiro ? "gk_" : "") + (Numero - 1 < Nomes.Length ? Nomes[Numero - 1] : $"kit{Numero}");

    /// <summary>
    /// Example: id "123" with code "p3" gives "123_third_3d.png".
    /// </summary>
    public string NomeSaida(string id) => id + "_" + Tipo + "_3d.png";

    /// <summary>Preferir o PNG ao ftex quando a pasta do kit tem os dois.</summary>
    public static bool PreferirPng { get; set; }

    /// <summary>Todos os kits (pasta pNN / gNN com a imagem correspondente) de uma pasta de clube, em ordem (jogadores, goleiros).</summary>
    public static List<KitPes> DoClube(string pastaClube)
    {
        // The FC 26 profile uses a different folder layout, handled by DoClubeFc26.
        if (Perfis.Atual.DeFc26)
            return DoClubeFc26(pastaClube);

        var lista = new List<KitPes>();
        foreach (var dir in Directory.GetDirectories(pastaClube))
        {
            // Lowercasing makes "P1" and "p1" the same code, so Goleiro and the ordering work.
            var codigo = Path.GetFileName(dir).ToLowerInvariant();
            if (!PastaKit.IsMatch(codigo))
                continue;
            // Only .ftex/.png files whose name ends with the folder code count. A name of the form
            // u+digits+code ranks first, then the preferred extension (PNG when PreferirPng is
            // set, ftex otherwise), then the largest file.
            var arq = Directory.GetFiles(dir)
                .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".ftex" or ".png")
                .Where(f => Path.GetFileNameWithoutExtension(f).EndsWith(codigo, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Regex.IsMatch(Path.GetFileNameWithoutExtension(f), @"^u\d+[pg]\d+$", RegexOptions.IgnoreCase) ? 0 : 1)
                .ThenBy(f => Path.GetExtension(f).Equals(PreferirPng ? ".png" : ".ftex", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenByDescending(f => new FileInfo(f).Length) // por via das dúvidas, o maior
                .FirstOrDefault();
            // A kit folder with no matching image is left out, not reported.
            if (arq != null)
                lista.Add(new KitPes { Codigo = codigo, Arquivo = arq, Gola = LerGola(dir) });
        }
        // False sorts before true, so player kits come first, each group by number: p1, p2, p10,
        // g1, g2.
        return lista.OrderBy(k => k.Goleiro).ThenBy(k => k.Numero).ToList();
    }

    /// <summary>Kits de um clube do FC 26 (uma pasta por tipo, com jersey_*_color.png).</summary>
    private static List<KitPes> DoClubeFc26(string pastaClube)
    {
        var lista = new List<KitPes>();
        foreach (var dir in Directory.GetDirectories(pastaClube))
        {
            var nome = Path.GetFileName(dir);
            // A folder named "Goleiro" becomes g1, and "3_third" becomes p3. A prefix outside 1..9
            // or no leading number skips the folder.
            var codigo = nome.Equals("Goleiro", StringComparison.OrdinalIgnoreCase) ? "g1"
                       : TipoFc26.Match(nome) is { Success: true } m && int.Parse(m.Groups[1].Value) is >= 1 and <= 9
                            ? "p" + m.Groups[1].Value
                            : null;
            if (codigo is null)
                continue;
            // o desenho do kit (jersey_*_color)
            var arq = Directory.GetFiles(dir, "jersey_*_color.png").FirstOrDefault();
            // FC 26 kits always get collar 1, so they never count as pending and produce no
            // GolaKit rows.
            if (arq is not null)
                lista.Add(new KitPes { Codigo = codigo, Arquivo = arq, Gola = 1 });
        }
        return lista.OrderBy(k => k.Goleiro).ThenBy(k => k.Numero).ToList();
    }

    /// <summary>A pasta é um kit extraído do FC 26 (tem algum jersey_*_color.png).</summary>
    public static bool EhPastaDeKitFc26(string pasta) =>
        Directory.Exists(pasta) && Directory.GetFiles(pasta, "jersey_*_color.png").Length > 0;

    /// <summary>A pasta tem algum kit.</summary>
    public static bool EhClube(string pasta) => DoClube(pasta).Count > 0;

    /// <summary>PNGs soltos no clube (sem pasta do tipo).
    /// O tipo (p1..p9/g1..g5) vem do nome do arquivo; a gola, uma só, do config.txt.</summary>
    public static List<KitPes> Soltos(string pasta, bool fm26 = false)
    {
        // Loose files share one collar, read from config.txt in the opened folder itself; null if
        // there is none.
        var golaClube = LerGola(pasta);
        var lista = new List<KitPes>();
        // Sorting by name, case-insensitive, keeps the row order the same between runs regardless
        // of file system order.
        foreach (var arq in Directory.GetFiles(pasta, "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var nome = Path.GetFileNameWithoutExtension(arq);
            // In fm26 mode suffixed files are kept, because the name filter applies only to the
            // other profiles.
            if (!fm26 && NaoKit.IsMatch(nome))
                continue;
            // só imagens quadradas de 1024 a 4096
            if (TamanhoPng(arq) is not (int w, int h) || w != h || w < 1024 || w > 4096)
                continue;
            // Files that pass both filters each become one single-kit entry. The code comes from
            // the name, and the collar is 1 in fm26 mode or the folder collar otherwise.
            lista.Add(new KitPes { Codigo = CodigoDoNome(nome), Arquivo = arq, Gola = fm26 ? 1 : golaClube });
        }
        return lista;
    }

    /// <summary>O codigo de um arquivo solto, pelo nome: termina com pN/gN ("X p2" -> p2),
    /// ou tem a palavra do tipo com um número opcional ("GK away" -> g1, "reserva 2" -> p4, "Titular" -> p1).
    /// Sem nada disso, p1.</summary>
    public static string CodigoDoNome(string nome)
    {
        // An explicit code wins: "Santos p2" and "Santos_G1" match, but "kitp2" does not, since
        // the code must follow a non-letter or start the name.
        if (CodigoNoNome.Match(nome) is { Success: true } a)
            return a.Groups[1].Value.ToLowerInvariant();
        var palavra = PalavraTipo.Match(nome);
        if (!palavra.Success)
            return "p1";
        // With no digit after the word, n stays 0, which later means "the first of its kind".
        var n = palavra.Groups[2].Value is { Length: > 0 } num ? int.Parse(num) : 0;
        // Examples: "GK" gives g1, "GK 3" gives g3, "GK 7" is clamped to g5, "away" or "away 1"
        // gives p2, "reserva 2" gives p4, "Titular" gives p1. Words with no case of their own,
        // such as "fourth", fall to the default p4.
        return palavra.Groups[1].Value.ToLowerInvariant() switch
        {
            "gk" or "goalkeeper" => $"g{Math.Clamp(n == 0 ? 1 : n, 1, 5)}",
            "home" or "heim" or "titular" or "local" => "p1",
            "away" or "reserva" or "visitante" or "auswärts" or "auswarts" => n >= 2 ? "p4" : "p2",
            "third" or "terceiro" => "p3",
            _ => "p4",
        };
    }

    /// <summary>O nome tem algum jeito de dizer o tipo (pNN, gNN ou palavra+numero)?</summary>
    public static bool TemTipoNoNome(string nome) => CodigoNoNome.IsMatch(nome) || PalavraTipo.IsMatch(nome);

    /// <summary>O nome sem o código no final ("Santos Gola 1 p1" -> "Santos Gola 1").</summary>
    public static string NomeSemCodigo(string arquivo)
    {
        // Cuts at the start of the code or type word, then trims separators: "Santos Gola 1 p1"
        // becomes "Santos Gola 1 " and then "Santos Gola 1", and "Santos_home.png" becomes
        // "Santos".
        var nome = Path.GetFileNameWithoutExtension(arquivo);
        if (CodigoNoNome.Match(nome) is { Success: true } m)
            nome = nome[..m.Groups[1].Index];
        else if (PalavraTipo.Match(nome) is { Success: true } p)
            nome = nome[..p.Groups[1].Index];
        return nome.Trim(' ', '_', '-', '.');
    }

    /// <summary>A pasta tem um kit (pNN/gNN)?</summary>
    public static bool EhPastaDeKit(string pasta) => PastaKit.IsMatch(Path.GetFileName(pasta));

    /// <summary>A gola que a pasta já carrega (Collar no config.txt), se tiver.</summary>
    public static int? GolaDaPasta(string pastaKit) => LerGola(pastaKit);

    /// <summary>
    /// Returns null when config.txt is absent or has no Collar line, which leaves the kit pending.
    /// </summary>
    private static int? LerGola(string pastaKit)
    {
        var config = Path.Combine(pastaKit, "config.txt");
        if (!File.Exists(config))
            return null;
        // Only the leading digits after "Collar =" are parsed; anything after them on the line is
        // ignored.
        return LinhaGola.Match(File.ReadAllText(config)) is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;
    }
}

/// <summary>Uma linha do lote: um clube com os kits que ele tem.</summary>
public sealed class LinhaClube : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start mapped, so a new row is not ready until a club is picked.
    /// </summary>
    private bool _mapear = true;
    private string _corGolaHex = "";

    public required string Pais { get; init; }
    public required string NomePasta { get; init; }
    public required string Pasta { get; init; }
    /// <summary>
    /// The init accessor also builds GolasSemConfig, one GolaKit per kit whose collar is null at
    /// construction. The list is not rebuilt later, so kits that gain a collar keep their row,
    /// which turns ready.
    /// </summary>
    public required List<KitPes> Kits
    {
        get => _kits;
        init
        {
            _kits = value;
            GolasSemConfig = [.. value.Where(k => k.Gola is null).Select(k => new GolaKit(k, this))];
        }
    }
    private List<KitPes> _kits = [];

    /// <summary>O clube tem golas a escolher na tela (uma linha por gola, logo abaixo dele).</summary>
    public bool MostrarGolasClube => !Solto && GolasSemConfig.Count > 0;

    /// <summary>Tem algum kit sem gola.</summary>
    public bool TemGolaPendente => Kits.Any(k => k.Gola is null);

    /// <summary>Avisa a tela que a gola de algum kit desta linha mudou.</summary>
    internal void GolaMudou()
    {
        // Subtitle, collar text, collar colour and status all derive from kit collars, so they are
        // all refreshed together.
        Avisar(nameof(Subtitulo));
        Avisar(nameof(GolaTexto));
        Avisar(nameof(GolaCor));
        Avisar(nameof(CorStatus));
    }

    /// <summary>Mapear para um clube do jogo; falso: o nome de saída vem da pasta ou do arquivo.</summary>
    public bool Mapear
    {
        get => _mapear;
        // Pronto and CorStatus both depend on Mapear, so the bound view needs those notices too.
        set { _mapear = value; Avisar(nameof(Mapear)); Avisar(nameof(Pronto)); Avisar(nameof(CorStatus)); }
    }

    /// <summary>O nome do arquivo de saída deste kit: &lt;id&gt;_&lt;tipo&gt;_3d.png, ou o nome do clube_&lt;tipo&gt;_3d.png quando não mapeia.</summary>
    public string NomeSaida(KitPes kit) => Mapear
        ? kit.NomeSaida(Clube!.Id)
        : Solto
            // nome do arquivo sem o "_3d" + sufixo do perfil
            ? Regex.Replace(Path.GetFileNameWithoutExtension(kit.Arquivo), @"_3d$", "", RegexOptions.IgnoreCase)
              + (Perfis.Atual.ParaPes ? "_pes.png" : Perfis.Atual.ParaFm24 ? "_fm24.png" : "_3d.png")
            : NomePasta + "_" + kit.Tipo + "_3d.png";

    /// <summary>PNG solto na pasta do clube: o tipo (p1..g5) vem do nome do arquivo, e não da pasta "pNN".</summary>
    public bool Solto { get; init; }
    /// <summary>A pasta aberta em si (Solto).</summary>
    public string? Raiz { get; init; }

    /// <summary>Mostra o seletor de tipo na linha do clube solto.</summary>
    public bool MostrarTipoGola => Solto && !Perfis.Atual.DeFm26;

    /// <summary>A escolha deste clube: começa valendo o "refazer gola" do menu; marcado ou não, fica gravada no clube.</summary>
    private bool? _refazerGola;
    /// <summary>
    /// Null means the club has no choice of its own and follows the global collar mode. Once set,
    /// either value sticks until RefazerGolaGeralMudou clears it.
    /// </summary>
    public bool RefazerGola
    {
        get => _refazerGola ?? Configuracao.Atual.ModoGolaPes == ModoGola.Automatico;
        set { _refazerGola = value; Avisar(); }
    }

    /// <summary>Cor alternativa da gola deste clube (o "#RRGGBB" do campo ao lado da caixinha "Refazer gola"):
    /// vazio = a cor que o kit trouxer.</summary>
    public string CorGolaHex
    {
        get => _corGolaHex;
        // Null becomes empty and spaces are trimmed. The brush preview is notified because it
        // derives from this text.
        set { _corGolaHex = value?.Trim() ?? ""; Avisar(); Avisar(nameof(CorGolaPincel)); }
    }

    /// <summary>A cor do campo (6 dígitos hex), ou null se está em branco ou é inválida.</summary>
    public Cor? CorGola
    {
        // The "#" is optional and case is free: "#1a2B3c" and "1A2B3C" both parse, while five
        // digits, blanks or non-hex letters give null.
        get => CorGolaHex.TrimStart('#') is { Length: 6 } hex && hex.All(Uri.IsHexDigit)
            ? Cor.Hex(hex) : null;
        // Setting null clears the field, otherwise the colour is written back as hex text.
        set => CorGolaHex = value?.ParaHex() ?? "";
    }

    /// <summary>A cor do campo como Brush, para o quadradinho do lado do campo de texto (transparente se está em branco/inválida).</summary>
    public Brush CorGolaPincel => CorGola is { } c
        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B))
        : Brushes.Transparent;

    /// <summary>Como o clube entra na geração: o jeito original ou com a gola refeita.</summary>
    public ModoGola ModoGolaClube => RefazerGola ? ModoGola.Automatico : ModoGola.Original;
    /// <summary>Mostra o interruptor na linha do clube.</summary>
    public bool MostrarRefazerGola => Perfis.Atual is { DeFm26: true, ParaPes: true };
    /// <summary>O menu mandou refazer/deixar como está: zera a marcação do clube e reflete na linha.</summary>
    internal void RefazerGolaGeralMudou()
    {
        // Dropping the club's own choice makes the getter read the global mode again, and the
        // notice makes the view pick that up.
        _refazerGola = null;
        Avisar(nameof(RefazerGola));
        Avisar(nameof(MostrarRefazerGola));
    }

    public ImageSource Miniatura { get; init; } = null!;
    public string? NomeArquivo { get; init; }
    /// <summary>
    /// Loose rows prefer the file name, falling back to the folder name when none was given.
    /// </summary>
    public string Titulo => Solto ? (NomeArquivo ?? NomePasta) : NomePasta;

    /// <summary>O tipo escolhido num clube solto (indice em Codigos), para o seletor da janela.</summary>
    public int TipoIndice
    {
        // Loose rows hold one kit, so the selector reads only Kits[0]. A code not in Codigos
        // yields -1, meaning no selection.
        get => Array.IndexOf(KitPes.Codigos, Kits[0].Codigo);
        // Negative indices, which a selector sends when cleared, are ignored so the code is not
        // overwritten.
        set { if (value >= 0) { Kits[0].Codigo = KitPes.Codigos[value]; Avisar(); Avisar(nameof(Subtitulo)); } }
    }
    public string GolaTexto => Kits[0].Gola is { } g ? FmKits.Localizacao.Loc.T("lote.golaN", g) : FmKits.Localizacao.Loc.T("lote.escolherGola");
    public Brush GolaCor => Kits[0].Gola is not null ? Cores.Secundario : Cores.Laranja;
    /// <summary>
    /// Sets only the first kit, the single kit of a loose row. Any GolaKit rows are told so their
    /// text and colour follow.
    /// </summary>
    public void DefinirGola(int gola)
    {
        Kits[0].Gola = gola;
        foreach (var linha in GolasSemConfig) // as golas por kit desta linha ganham a escolha
        {
            linha.Avisar();
        }

        GolaMudou();
    }
    /// <summary>
    /// Example for a folder club: "Brasil  ·  p1  p2 (polo)" when p2's collar is in GolasPolo.
    /// </summary>
    public string Subtitulo => Solto
        ? Pais + "  ·  PNG" + (Kits[0].Polo ? "  ·  " + FmKits.Localizacao.Loc.T("lote.golaPolo") : "")
        : Pais + "  ·  " + string.Join("  ", Kits.Select(k => k.Polo ? k.Codigo + " (polo)" : k.Codigo));

    /// <summary>O clube do jogo escolhido para esta linha.</summary>
    public Services.ClubeFm? Clube
    {
        // Changing the club alters the label text, readiness and status colour as well, so all are
        // announced.
        get => _clube;
        set { _clube = value; Avisar(); Avisar(nameof(ClubeTexto)); Avisar(nameof(Pronto)); Avisar(nameof(CorStatus)); }
    }
    public List<GolaKit> GolasSemConfig { get; private set; } = [];
    public string ClubeTexto => Clube is null ? FmKits.Localizacao.Loc.T("lote.escolherClube") : Clube.Nome + "  (" + Clube.Id + ")";
    private Services.ClubeFm? _clube;

    /// <summary>
    /// A match score for the chosen club; CorStatus treats 0.95 or more as a confident match.
    /// </summary>
    public double Nota
    {
        get => _nota;
        set { _nota = value; Avisar(); Avisar(nameof(CorStatus)); }
    }
    private double _nota;

    /// <summary>
    /// Unmapped rows are always ready, since their output name needs no club.
    /// </summary>
    public bool Pronto => !Mapear || Clube is not null;

    /// <summary>
    /// Rows start ticked.
    /// </summary>
    public bool Marcado { get => _marcado; set { _marcado = value; Avisar(); } }
    public string Mensagem { get => _mensagem; set { _mensagem = value; Avisar(); } }
    public Brush CorMensagem { get => _corMensagem; set { _corMensagem = value; Avisar(); } }
    private bool _marcado = true;
    private string _mensagem = "";
    private Brush _corMensagem = null!;

    /// <summary>As imagens geradas para a prévia desta linha.</summary>
    public void DefinirPrevias(List<Previa> previas)
    {
        // Replaces the whole list at once and raises one notice, since the list itself raises no
        // change events.
        Previas = previas;
        Avisar(nameof(Previas));
    }
    public List<Previa> Previas { get; private set; } = [];

    /// <summary>
    /// Checked in order: a missing collar is orange whatever else holds; mapped with no club is
    /// red; a club with Nota 0.97 is green but with 0.90 is orange; unmapped is green.
    /// </summary>
    public Brush CorStatus => TemGolaPendente
        ? Cores.Laranja
        : Mapear
            ? Clube is null ? Cores.Vermelho : Nota >= 0.95 ? Cores.Verde : Cores.Laranja
            : Cores.Verde;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property, so a bare Avisar() inside a setter names
    /// that property.
    /// </summary>
    private void Avisar([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

/// <summary>Uma linha por gola a escolher: clube/kit, vira "pronto" quando o kit ganha a sua.</summary>
public sealed class GolaKit(KitPes kit, LinhaClube linha) : INotifyPropertyChanged
{
    /// <summary>
    /// The kit and the owning row are held together so a collar picked here can refresh the club
    /// row.
    /// </summary>
    public KitPes Kit { get; } = kit;
    public LinhaClube Linha { get; } = linha;
    public string Texto => Kit.Gola is { } g ? FmKits.Localizacao.Loc.T("lote.kitGola", Kit.Codigo, g) : FmKits.Localizacao.Loc.T("lote.kitEscolherGola", Kit.Codigo);
    public Brush Cor => Kit.Gola is not null ? Cores.Secundario : Cores.Laranja;
    /// <summary>
    /// Updates this line first, then the club row, so both reflect the new collar at once.
    /// </summary>
    public void Definir(int gola)
    {
        Kit.Gola = gola;
        Avisar();
        Linha.GolaMudou(); // a linha do clube, na hora
    }
    /// <summary>
    /// Public so LinhaClube.DefinirGola can refresh these rows when the collar is set from the club
    /// row.
    /// </summary>
    public void Avisar()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Texto)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cor)));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// One preview image, with the path it came from and its kit type label.
/// </summary>
public sealed record Previa(ImageSource Imagem, string Caminho, string Tipo);

/// <summary>Cores da linha de cada kit: cada uma é criada e congelada UMA vez.</summary>
public static class Cores
{
    /// <summary>
    /// A frozen brush cannot change and can be used from any thread, so one instance serves every
    /// row.
    /// </summary>
    private static Brush Congelar(string hex)
    {
        // The hex is parsed by WPF's BrushConverter, which yields a SolidColorBrush for colour
        // strings.
        var b = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }
    public static readonly Brush Verde = Congelar("#4ADE80"); // pronto
    public static readonly Brush Vermelho = Congelar("#F87171"); // clube não escolhido
    public static readonly Brush Laranja = Congelar("#FBBF24"); // falta gola ou nota baixa
    public static readonly Brush Secundario = Congelar("#A3A195");
}
