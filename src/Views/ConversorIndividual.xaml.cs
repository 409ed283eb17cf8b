/*
 * Converts one kit at a time. A kit file or kit folder arrives through the dialog or a drop, is
 * loaded off the UI thread into _pes, and ConverterAsync turns it into _resultado and the
 * save-ready _final according to Perfis.Atual and the options panel. Every option change
 * (signature, collar model, collar colour, profile) leads back to ConverterAsync. A collar-model
 * change alone goes to DefinirGola instead, which repaints only the collar on the existing result.
 * The counter _versao lets overlapping conversions finish in any order, while only the newest
 * updates the previews, 3D view, collar thumbnails and output name. Save, Save as and dragging out
 * all write _final, falling back to the converted kit when _final is null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using KitConverter.Services;
using Microsoft.Win32;
using WpfColor = System.Windows.Media.Color;

namespace KitConverter.Views;

public partial class ConversorIndividual : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Reads Configuracao.Atual on every access, so each use sees whatever settings object is
    /// current at that moment.
    /// </summary>
    static Configuracao Config => Configuracao.Atual;

    private Clubes? _clubes;
    private string? _arquivo;
    private Imagem? _pes;            // textura do kit do jogo, com o canal alpha intacto
    private ResultadoConversao? _resultado;
    private Imagem? _final;          // kit pronto para salvar
    private int? _golaConfig;        // gola indicada na pasta do kit
    private bool _golaEscolhida;     // a pessoa escolheu uma gola à mão
    private ClubeFm? _clube;
    /// <summary>
    /// Incremented by each ConverterAsync call. A run whose captured number no longer matches
    /// discards its result, and collar thumbnail rendering for that run stops at its next batch.
    /// </summary>
    private int _versao;
    /// <summary>Incremented by each kit open, so only the newest load fills the fields.</summary>
    private int _aberturas;
    /// <summary>
    /// Filled once in the constructor, one entry per model, and bound to ListaGolas. Selecionada
    /// drives the border trigger in the popup template, and Imagem holds the thumbnail.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<OpcaoGola> _golas = new();
    /// <summary>
    /// Collar model currently applied. Opcoes() reads it for every conversion, and DefinirGola
    /// changes it.
    /// </summary>
    private int _gola = 1;
    private string _codigo = "p1";   // código do kit (p<n> ou g<n>)
    /// <summary>
    /// Folder names taken from the kit path for the club lookup. Outside a kit folder the country
    /// is empty and the club is the file name.
    /// </summary>
    private string _paisPasta = "";
    private string _clubePasta = "";
    private Cor? _corGola;           // cor usada para refazer a gola (null = automática)
    private bool _pegandoCor;        // o próximo clique na prévia escolhe a cor da gola
    private Imagem? _assinatura;     // null = usa a faixa padrão
    /// <summary>
    /// No-op until Iniciar supplies the host's callback, so status messages sent before that are
    /// dropped.
    /// </summary>
    private System.Action<string> _status = _ => { };

    /// <summary>
    /// One-shot delay: the Tick handler set in the constructor stops the timer before converting,
    /// so each Start gives exactly one conversion 350 ms later.
    /// </summary>
    private readonly DispatcherTimer _atraso = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Embedded 3D viewer. Null means the view is closed, which is the state the other methods
    /// test.
    /// </summary>
    private Visualizador3D? _3d;
    /// <summary>
    /// Overlay hint kept so TraduzirTextos can rewrite its text Run when the language changes.
    /// </summary>
    private TextBlock? _dica3d;
    private bool _3dFechado; // a pessoa escondeu a visualização nesta sessão
    /// <summary>
    /// Cropped bitmap built by MostrarNoKit and shown enlarged by AmpliarNoKit_Click.
    /// </summary>
    private ImageSource? _noKit;

    public ConversorIndividual()
    {
        InitializeComponent();
        // Every localized text is rewritten by TraduzirTextos when the language changes.
        FmKits.Localizacao.Loc.IdiomaMudou += TraduzirTextos;
        GolaAtualTexto.Text = FmKits.Localizacao.Loc.T("ind.golaN", 1);
        ListaGolas.ItemsSource = _golas;
        AssinaturaSite.IsChecked = Config.AssinaturaSite;
        PastaSaida.Text = Config.Saida;
        _atraso.Tick += (_, _) => { _atraso.Stop(); _ = ConverterAsync(); };
        // Null here means the default strip is used, both in the preview box and in conversions.
        _assinatura = Config.ImagemAssinatura();
        MostrarAssinatura();

        // Esc com a prévia ampliada fecha
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && Ampliada.Visibility == Visibility.Visible)
            {
                Ampliada.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
        };

        // Thumbnails stay empty until GerarPreviasGolasAsync draws them after the first
        // conversion.
        foreach (int n in GolaModelo.Modelos)
            _golas.Add(new OpcaoGola(n));

        // Sets titles, prompts and panel visibility for the current profile. _pes is still null,
        // so no conversion starts.
        AtualizarPerfil();

    }

    /// <summary>
    /// Must run before clubs can be recognised: LerPasta skips the club lookup while _clubes is
    /// null, and status text is discarded until a callback is given.
    /// </summary>
    public void Iniciar(Clubes clubes, Action<string> status)
    {
        _clubes = clubes;
        _status = status;
    }

    /// <summary>Relê a configuração salva (assinatura e pasta de saída).</summary>
    public void Recarregar()
    {
        AssinaturaSite.IsChecked = Config.AssinaturaSite;
        PastaSaida.Text = Config.Saida;
        var imagem = Config.ImagemAssinatura();
        // When the config names a file that could not be loaded (imagem null), the strip already
        // shown is kept. When no file is named, null resets it to the default strip.
        if (imagem != null || Config.AssinaturaArquivo == null)
        {
            _assinatura = imagem;
            MostrarAssinatura();
        }
    }

    /// <summary>Reaplica o perfil atual (origem/destino mudou).</summary>
    public void AtualizarPerfil()
    {
        var p = Perfis.Atual;
        TituloOrigem.Text = FmKits.Localizacao.Loc.T("ind.kitDe", p.Origem.ToUpperInvariant());
        TituloDestino.Text = FmKits.Localizacao.Loc.T("ind.kitDe", p.Destino.ToUpperInvariant());
        AtualizarTextoSolte();
        // For DeFm26 sources ConverterAsync passes the texture through unchanged, so the signature
        // controls are disabled there.
        AssinaturaSite.IsEnabled = CaixaAssinatura.IsEnabled = !p.DeFm26;
        AtualizarCorGola();
        // o modelo 3D muda conforme o perfil
        if (_3d != null && _3d.Corpo != p.Corpo3D)
        {
            Ver3D_Click(this, new RoutedEventArgs()); // fecha
            Ver3D_Click(this, new RoutedEventArgs()); // reabre já com o corpo certo
        }
        // Reconverts the open kit under the new profile.
        if (_pes != null) _ = ConverterAsync();
    }

    private void AtualizarTextoSolte()
    {
        // The flags are tested in order and the first match wins, so a profile with several flags
        // set gets the first prompt in this list.
        Perfil p = Perfis.Atual;
        (string chaveTitulo, string chaveDica) = p switch
        {
            _ when p.DeFc26 => ("ind.solteFc", "ind.solteDicaFc"),
            _ when p.DeFm24 => ("ind.solteFm24", "ind.solteDicaFm24"),
            _ when p.DeFm27 => ("ind.solteFm27", "ind.solteDicaFm27"),
            _ when p.DeFm26 => ("ind.solteFm26", "ind.solteDicaFm26"),
            _ => ("ind.solte", "ind.solteDica"),
        };
        TextoSolte.Text = FmKits.Localizacao.Loc.T(chaveTitulo);
        TextoSolteDica.Text = FmKits.Localizacao.Loc.T(chaveDica);
    }

    private void TraduzirTextos()
    {
        Perfil p = Perfis.Atual;
        TituloOrigem.Text = FmKits.Localizacao.Loc.T("ind.kitDe", p.Origem.ToUpperInvariant());
        TituloDestino.Text = FmKits.Localizacao.Loc.T("ind.kitDe", p.Destino.ToUpperInvariant());
        AtualizarTextoSolte();
        // With converter false, only the collar labels are refreshed and the image is left alone.
        DefinirGola(_gola, converter: false);
        AtualizarCorGola();
        Botao3DTexto.Text = FmKits.Localizacao.Loc.T(_3d == null ? "ind.ver3d" : "ind.esconder3d");
        if (_3d != null)
            _3d.ToolTip = FmKits.Localizacao.Loc.T("ind.dica3d");
        // The hint's first Run is the icon glyph and the last is the text, so only the last is
        // retranslated.
        if (_dica3d?.Inlines.LastInline is Run r)
            r.Text = "  " + FmKits.Localizacao.Loc.T("ind.clique3d");
        MostrarAssinatura();
        AtualizarNome();
    }

    /// <summary>Grava o kit convertido em um arquivo.</summary>
    public void SalvarFinal(string arquivo) => (_final ?? _resultado?.Kit)?.SalvarPng(arquivo);

    /// <summary>
    /// Owner for dialogs. It is null while the control is not hosted in a window.
    /// </summary>
    private Window? Dono => Window.GetWindow(this);



    // Arrastar e soltar: um arquivo de kit ou a pasta dele
    private void Area_DragOver(object sender, DragEventArgs e)
    {
        // Offers Copy only for file drops. The signature box shares this handler.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Area_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped item is used. A folder is accepted too, and AbrirAsync resolves
        // it to its kit file.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] itens && itens.Length > 0)
            _ = AbrirAsync(itens[0]);
    }

    private void Vazio_Click(object sender, RoutedEventArgs e) => Abrir_Click(sender, e);

    private void Abrir_Click(object sender, RoutedEventArgs e)
    {
        Perfil p = Perfis.Atual;
        // Title and filter follow the source profile. Flags are tested in order, as in
        // AtualizarTextoSolte.
        OpenFileDialog d = p switch
        {
            _ when p.DeFc26 => new OpenFileDialog { Title = FmKits.Localizacao.Loc.T("ind.tituloFc"), Filter = FmKits.Localizacao.Loc.T("ind.filtroFc") },
            _ when p.DeFm26 => new OpenFileDialog { Title = p.Origem + " kit texture", Filter = p.Origem + " kit (*.png)|*.png|All files|*.*" },
            _ => new OpenFileDialog { Title = FmKits.Localizacao.Loc.T("ind.tituloPes"), Filter = FmKits.Localizacao.Loc.T("ind.filtroPes") },
        };
        if (d.ShowDialog(Dono) == true)
            _ = AbrirAsync(d.FileName);
    }

    /// <summary>Abre um arquivo de kit ou a pasta de um kit.</summary>
    public async Task AbrirAsync(string caminho)
    {
        // For a folder, the kits of its parent (club) folder are listed, and the one whose file
        // sits directly in the dropped folder is taken. Paths are compared case-insensitively.
        if (Directory.Exists(caminho))
        {
            KitPes? k = KitPes.DoClube(Path.GetDirectoryName(caminho)!).FirstOrDefault(
                k => string.Equals(Path.GetDirectoryName(k.Arquivo), caminho, StringComparison.OrdinalIgnoreCase));
            if (k == null)
            {
                CaixaWindow.Aviso(Dono, FmKits.Localizacao.Loc.T("ind.semKitPasta"),
                    FmKits.Localizacao.Loc.T("ind.semKitPastaTexto"));
                return;
            }
            caminho = k.Arquivo;
        }
        // A path that exists neither as a folder nor as a file is ignored without a message.
        if (!File.Exists(caminho)) return;

        _status(FmKits.Localizacao.Loc.T("ind.abrindo", Path.GetFileName(caminho)));
        try
        {
            // Fields are assigned only after the load succeeds, so a failed open leaves the
            // previous kit and its previews in place; a load overtaken by a newer open stops.
            int abertura = ++_aberturas;
            Imagem pes = await Task.Run(() => Kits.AbrirTextura(caminho));
            if (abertura != _aberturas) return;
            _pes = pes;
            _arquivo = caminho;
            // A new kit drops any manual collar colour and leaves colour-pick mode.
            _corGola = null;
            _pegandoCor = false;

            // prévia do kit do jogo (redimensionada fora da thread da interface)
            var prev = await Task.Run(() =>
            {
                // Wide textures are scaled to 1024×1024 for the preview. Smaller ones are copied,
                // so the alpha change below never touches _pes.
                var r = pes.Largura > 1024 ? pes.Redimensionar(1024, 1024) : pes.Copia();
                // Sets every fourth byte, starting at index 3, to 255. This makes the preview
                // opaque while _pes keeps its alpha.
                for (int i = 3; i < r.Px.Length; i += 4) r.Px[i] = 255;
                return r.ParaBitmap();
            });
            if (abertura != _aberturas) return;
            PreviaPes.Source = prev;
            Vazio.Visibility = Visibility.Collapsed;
            NomeArquivo.Text = Path.GetFileName(caminho);

            // Must come before the conversion: LerPasta sets _gola and _codigo, which Opcoes() and
            // the output name read.
            LerPasta(caminho);
            await ConverterAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            LogService.Registrar($"Could not open {caminho}: {ex}");
            CaixaWindow.Aviso(Dono, FmKits.Localizacao.Loc.T("ind.erroAbrir"), ex.Message);
            _status(FmKits.Localizacao.Loc.T("ind.erroAbrir"));
        }
    }

    /// <summary>
    /// Matches p or g followed by digits at the end of a file name, case-insensitive. For example,
    /// "team_P2" gives "P2".
    /// </summary>
    private static readonly Regex CodigoKit = new(@"([pg]\d+)$", RegexOptions.IgnoreCase);

    private void LerPasta(string arquivo)
    {
        string pasta = Path.GetDirectoryName(arquivo)!;
        string nome = Path.GetFileNameWithoutExtension(arquivo);

        // código do kit: dentro de uma pasta de kit o código é o nome dela
        _codigo = (KitPes.EhPastaDeKit(pasta)
            ? Path.GetFileName(pasta).ToLowerInvariant()
            : CodigoKit.Match(nome) is { Success: true } m ? m.Groups[1].Value.ToLowerInvariant() : null) ?? "p1";

        // gola indicada na pasta do kit (null fora de uma pasta de kit)
        _golaConfig = KitPes.EhPastaDeKit(pasta) ? KitPes.GolaDaPasta(pasta) : null;
        // Clears the manual flag so the collar labels describe the new kit, not a choice made on
        // the previous one.
        _golaEscolhida = false;
        // Labels only: nothing is converted yet, since ConverterAsync runs right after LerPasta.
        DefinirGola(_golaConfig ?? 1, converter: false);

        // clube a partir da pasta PAÍS/CLUBE/<kit>; fora dela fica só o nome do arquivo
        _clube = null;
        // Expects the layout country/club/kit-folder: the club is the kit folder's parent and the
        // country its grandparent.
        if (KitPes.EhPastaDeKit(pasta) && Path.GetDirectoryName(pasta) is string clubePasta && _clubes != null)
        {
            _clubePasta = Path.GetFileName(clubePasta);
            _paisPasta = Path.GetFileName(Path.GetDirectoryName(clubePasta) ?? "") ?? "";
            _clube = _clubes.Escolha(_paisPasta, _clubePasta);
            if (_clube == null)
            {
                // Example: suggestions scoring 0.9, 0.75 and 0.6. The best, 0.9, reaches 0.8, so
                // those at or above 0.7 (the first two) compete, and the one with the lower Ordem
                // wins. If the best scored 0.79, no club would be assumed.
                var sugestoes = _clubes.Sugerir(_paisPasta, _clubePasta, 3);
                // só assume uma sugestão se a melhor nota for alta; entre as próximas dela, fica a de menor ordem
                if (sugestoes is { Count: > 0 } && sugestoes[0].Nota >= 0.8)
                    _clube = sugestoes.Where(x => x.Nota >= sugestoes[0].Nota - 0.2).MinBy(x => x.Clube.Ordem)!.Clube;
            }
        }
        else
        {
            // Outside a kit folder, no club is chosen and the file name stands in as the club
            // name.
            _clubePasta = nome;
            _paisPasta = "";
        }

        AtualizarNome();
    }

    /// <summary>
    /// Builds a new object on each call. ConverterAsync asks for two, so setting GolaPintada on one
    /// does not carry over to the other.
    /// </summary>
    private OpcoesConversao Opcoes() => new()
    {
        AssinaturaSite = AssinaturaSite.IsChecked == true,
        ImagemAssinatura = _assinatura,
        Gola = _gola,
        GolaPolo = KitPes.GolasPolo.Contains(_gola),
        Fm27 = Perfis.Atual.ParaFm27,
    };

    /// <summary>Converte o kit e mostra a prévia; reentrante (abrir outro kit no meio cancela este).</summary>
    private async Task ConverterAsync()
    {
        // No-op until a kit has been opened.
        if (_pes == null) return;
        int versao = ++_versao;
        // The texture, options, profile and path are captured before awaiting, so option changes
        // during the run apply only to the next run.
        Imagem pes = _pes;
        OpcoesConversao op = Opcoes();
        Ocupado.Visibility = Visibility.Visible;
        var p = Perfis.Atual;
        string? arquivo = _arquivo;
        ResultadoConversao r = await Task.Run(() =>
        {
            // A DeFm26 source is not converted: the texture itself fills every image slot of the
            // result.
            if (p.DeFm26) return new ResultadoConversao(pes, default, default, pes, pes);
            if (!p.DeFc26) return Conversor.Converter(pes, op);
            // FC 26: com o arquivo, conversão própria; sem ele, passa pelo formato do PES e completa o kit
            if (arquivo != null) return Fc26.Converter(pes, arquivo, op, false, false, true);
            // Set on this run's own options object only.
            op.GolaPintada = true;
            ResultadoConversao convertido = Conversor.Converter(Fc26.ParaPes(pes), op);
            // Both the kit and its collar-less copy are completed, so both slots of the result
            // hold the completed texture.
            Fc26.Completar(convertido.Kit, null, null, true);
            Fc26.Completar(convertido.SemGola, null, null, true);
            return convertido;
        });
        // kit final com a cor de gola escolhida
        Cor? cor = _corGola;
        OpcoesConversao opFm27 = Opcoes();
        // An FC source going to Fm27 with a known file takes its own path. Every other case
        // applies the profile's Final to the converted kit with the chosen collar colour.
        Imagem final = await Task.Run(() => p is { DeFc26: true } && p.ParaFm27 && arquivo != null
            ? Fc26.ConverterFm27(pes, arquivo, opFm27, true)
            : p.Final(r.Kit, cor, null, r));
        // Example: kit A starts as run 1, then kit B is opened as run 2. If A finishes last, it
        // returns here and B's result stays. The busy overlay is cleared only by the newest run.
        if (versao != _versao) return; // chegou um kit mais novo no meio do caminho
        _resultado = r;
        _final = final;
        PreviaFm.Source = final.ParaBitmap();
        AtualizarCorGola();
        Atualizar3D();
        MostrarNoKit();
        // A model picked while this run was going is swapped in now, as DefinirGola would have.
        if (!p.DeFm26 && op.Gola != _gola) DefinirGola(_gola);
        Ocupado.Visibility = Visibility.Collapsed;
        BotaoSalvar.IsEnabled = BotaoSalvarComo.IsEnabled = Botao3D.IsEnabled = true;
        // o 3D abre sozinho após a conversão, a não ser que a pessoa o tenha fechado
        if (_3d == null && !_3dFechado) Ver3D_Click(this, new RoutedEventArgs());
        BotaoGola.IsEnabled = !p.DeFm26; // o FM 26 usa gola do molde, sem opção
        AtualizarNome();
        LogService.Registrar($"Converted {_arquivo} ({Perfis.Atual.Nome})");
        _status(FmKits.Localizacao.Loc.T("ind.convertido", Path.GetFileName(_arquivo!), Perfis.Atual.Nome));

        if (p.DeFm26) return; // gola já está no molde
        // Thumbnail failures are only logged. The converted kit stays usable.
        try { await GerarPreviasGolasAsync(r, versao); }
        catch (Exception ex) { LogService.Registrar($"Collar previews failed for {_arquivo}: {ex}"); }
    }

    /// <summary>Desenha a prévia do kit com cada uma das golas (pode ser cancelada por nova conversão).</summary>
    private async Task GerarPreviasGolasAsync(ResultadoConversao r, int versao)
    {
        // Renders thumbnails in parallel batches of 12 on pool threads and applies each batch on
        // the UI thread after the await. For example, 30 models give batches of 12, 12 and 6, and
        // the status reads 12 of 30, then 24 of 30, then the total.
        int feitas = 0;
        foreach (OpcaoGola[] lote in _golas.Chunk(12))
        {
            (OpcaoGola Gola, ImageSource Img)[] desenhadas = await Task.WhenAll(lote.Select(g =>
                Task.Run(() => (Gola: g, Img: (ImageSource)Conversor.PreviaGola(r, g.Numero).ParaBitmap()))));
            // Checked after every batch, so a stale run stops within one batch of a newer
            // conversion.
            if (versao != _versao) return; // foi convertido outro kit enquanto isso: abandona
            foreach ((OpcaoGola g, ImageSource img) in desenhadas) g.Imagem = img;
            feitas += desenhadas.Length;
            GolasStatus.Text = feitas < _golas.Count ? FmKits.Localizacao.Loc.T("ind.desenhandoGolas", feitas, _golas.Count) : FmKits.Localizacao.Loc.T("ind.golas", _golas.Count);
            // The current collar's thumbnail may have arrived in this batch.
            AtualizarBotaoGola();
        }
    }

    /// <summary>
    /// With converter false, or before any result exists, only the selection and labels change.
    /// Otherwise only the collar on the existing result is swapped, with no full reconversion.
    /// </summary>
    private void DefinirGola(int n, bool converter = true)
    {
        _gola = n;
        foreach (OpcaoGola g in _golas)
            g.Selecionada = g.Numero == n;
        GolaAtualTexto.Text = FmKits.Localizacao.Loc.T("ind.golaN", n);
        // Label choice: the same model as the folder's gives the config label. A different model
        // when the folder names one gives "kit uses" with that number. Model 1 without folder
        // config or a manual pick gives the no-config label. Anything else is manual. For example,
        // _golaConfig 4 with n 7 gives "kit uses 4".
        GolaAtualOrigem.Text = _golaConfig == n
            ? FmKits.Localizacao.Loc.T("ind.golaConfig")
            : _golaConfig.HasValue
                ? FmKits.Localizacao.Loc.T("ind.golaKitUsa", _golaConfig.Value)
                : n == 1 && !_golaEscolhida
                    ? FmKits.Localizacao.Loc.T("ind.golaSemConfig")
                    : FmKits.Localizacao.Loc.T("ind.golaManual");
        AtualizarBotaoGola();
        if (!converter || _resultado == null) return;
        // troca só a gola do kit já convertido
        Imagem kit = Conversor.TrocarGola(_resultado, n, KitPes.GolasPolo.Contains(n));
        // The with-expression keeps the other fields of the result and records the new model, so
        // later swaps start from it.
        _resultado = _resultado with { Kit = kit, ModeloGolaPes = n };
        // The final kit is rebuilt with the current collar colour so saves and previews match the
        // new collar.
        _final = Perfis.Atual.Final(kit, _corGola, null, _resultado);
        PreviaFm.Source = _final.ParaBitmap();
        Atualizar3D();
        MostrarNoKit();
    }

    private void Ver3D_Click(object sender, RoutedEventArgs e)
    {
        // Only clicks on Botao3D update _3dFechado: true when closing, false when opening. Calls
        // made by code pass this.
        if (sender == Botao3D) _3dFechado = _3d != null; // clique da pessoa: lembra se ela fechou
        // já existe: fecha
        if (_3d != null)
        {
            // Closing drops the viewer and puts the placeholder text back in the box.
            _3d = null;
            Caixa3D.Child = Aviso3D;
            Botao3DTexto.Text = FmKits.Localizacao.Loc.T("ind.ver3d");
            return;
        }
        // If creation fails, the error is logged and reported and _3d stays null, so the next
        // click tries again.
        try { _3d = new Visualizador3D(Perfis.Atual.Corpo3D); }
        catch (Exception ex) { LogService.Registrar($"3D preview failed: {ex}"); _status(FmKits.Localizacao.Loc.T("ind.erro3d", ex.Message)); return; }
        _3d.Clicado += Expandir3D; // clicar no 3D abre maior
        _3d.ToolTip = FmKits.Localizacao.Loc.T("ind.dica3d");
        // dica visível mesmo sem passar o mouse por cima
        TextBlock dica = new()
        {
            FontSize = 11,
            Foreground = (Brush)FindResource("AppTextSecondary"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6),
            IsHitTestVisible = false,
            Inlines =
            {
                new Run("\uE71E") { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10 },
                new Run("  " + FmKits.Localizacao.Loc.T("ind.clique3d")),
            },
        };
        _dica3d = dica;
        var caixa = new Grid();
        caixa.Children.Add(_3d);
        caixa.Children.Add(dica);
        Caixa3D.Child = caixa;
        Botao3DTexto.Text = FmKits.Localizacao.Loc.T("ind.esconder3d");
        // Needed because a kit converted while the view was closed was never passed to a viewer.
        Atualizar3D(); // o kit pode ter sido convertido enquanto o 3D estava fechado
    }

    /// <summary>O 3D em tamanho maior numa janela própria.</summary>
    private void Expandir3D()
    {
        // A second, independent viewer in a modal window, using the same preview bitmap as its
        // texture.
        var visor = new Visualizador3D(Perfis.Atual.Corpo3D) { ToolTip = FmKits.Localizacao.Loc.T("ind.dica3dGrande") };
        // abre já com o kit convertido
        visor.DefinirTextura(Textura3D);
        // The size is capped at 900×980 and at the work area minus 40. For example, a 1366×728
        // work area gives 900×688.
        var area = SystemParameters.WorkArea;
        var janela = new Window
        {
            Title = FmKits.Localizacao.Loc.T("ind.janela3d"), Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = Math.Min(900, area.Width - 40), Height = Math.Min(980, area.Height - 40),
            Background = (System.Windows.Media.Brush)FindResource("AppBg"),
            Content = visor,
            ShowInTaskbar = false,
        };
        janela.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) janela.Close(); };
        // Modal: blocks here until the window is closed, with Esc or otherwise.
        janela.ShowDialog();
    }

    private void Atualizar3D()
    {
        // Textura3D is whatever PreviaFm shows, so the 3D view always matches the destination
        // preview.
        _3d?.DefinirTextura(Textura3D);
    }

    /// <summary>Textura usada no 3D: a prévia do kit convertido.</summary>
    private ImageSource? Textura3D => PreviaFm.Source;

    /// <summary>
    /// Null until the thumbnails for the current model have been drawn.
    /// </summary>
    private void AtualizarBotaoGola() =>
        GolaAtualImagem.Source = _golas.FirstOrDefault(g => g.Numero == _gola)?.Imagem;

    private void BotaoGola_Click(object sender, RoutedEventArgs e) => PopupGolas.IsOpen = true;

    private void EscolherGola_Click(object sender, RoutedEventArgs e)
    {
        // The template binds Tag to the option itself, so Tag holds the clicked OpcaoGola.
        if (sender is not System.Windows.Controls.Button b || b.Tag is not OpcaoGola g) return;
        PopupGolas.IsOpen = false;
        // Marks the model as a manual choice before DefinirGola builds the labels.
        _golaEscolhida = true;
        DefinirGola(g.Numero);
    }

    private void Opcao_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox state is saved at once, then the kit is reconverted.
        Config.AssinaturaSite = AssinaturaSite.IsChecked == true;
        Config.Salvar();
        _ = ConverterAsync();
    }

    // Nome no padrão do clube (só com clube escolhido e destino fora do PES)
    private string? NomeDoArquivo() => _clube != null && !Perfis.Atual.ParaPes
        ? new KitPes { Codigo = _codigo, Arquivo = "" }.NomeSaida(_clube.Id)
        : null;

    /// <summary>Nome a partir do arquivo aberto, quando não há nome de clube.</summary>
    private string NomePadrao()
    {
        // Outside club naming: a non-ParaPes target gets "_3d.png". A ParaPes target drops a
        // trailing "_3d" first and adds "_pes.png". For example, "club_3d.png" becomes
        // "club_pes.png", and "club.png" going the other way becomes "club_3d.png".
        string nome = Path.GetFileNameWithoutExtension(_arquivo!) ?? "kit";
        if (!Perfis.Atual.ParaPes) return nome + "_3d.png";
        if (nome.EndsWith("_3d", StringComparison.OrdinalIgnoreCase)) nome = nome[..^3];
        return nome + "_pes.png";
    }

    private void AtualizarNome()
    {
        if (NomeSaida == null) return;
        // The club name wins. Before any conversion a dash is shown. For ParaPes the file-derived
        // name is shown, and otherwise a "no club" text, since Save then asks for a name.
        NomeSaida.Text = NomeDoArquivo()
            ?? (_resultado == null ? "—" : Perfis.Atual.ParaPes ? NomePadrao() : FmKits.Localizacao.Loc.T("ind.semClube"));
    }

    private void AtualizarCorGola()
    {
        Perfil? p = Perfis.Atual;
        // Collar colour editing replaces the collar model picker only for a DeFm26 source with a
        // ParaPes target.
        bool editavel = p is { DeFm26: true, ParaPes: true };
        PainelCorGola.Visibility = editavel ? Visibility.Visible : Visibility.Collapsed;
        BotaoGola.Visibility = editavel ? Visibility.Collapsed : Visibility.Visible;
        RotuloGola.Text = FmKits.Localizacao.Loc.T(editavel ? "ind.corGola" : "ind.gola");
        if (!editavel) return;
        RefazerGola.IsChecked = Config.ModoGolaPes == ModoGola.Automatico;
        // The automatic colour is recomputed from the source texture on every refresh. A manual
        // _corGola takes precedence over it.
        var auto = _pes == null ? null : (Cor?)FmParaPes.CorAutomaticaDaGola(_pes, Perfis.Atual.DeFm27);
        var cor = _corGola ?? auto;
        CorGolaAmostra.Background = cor is { } c ? new SolidColorBrush(WpfColor.FromRgb(c.R, c.G, c.B)) : (Brush)FindResource("AppSurface");
        // Leaves the text alone while the user is typing in the box.
        if (!CorGolaHex.IsKeyboardFocusWithin) CorGolaHex.Text = cor?.ParaHex() ?? "";
        CorGolaOrigem.Text = _corGola == null
            ? FmKits.Localizacao.Loc.T("ind.corGolaOrigemAuto")
            : FmKits.Localizacao.Loc.T("ind.corGolaOrigemManual");
        // "Auto" only makes sense while a manual colour is set.
        BotaoCorAuto.IsEnabled = _corGola != null;
        BotaoCorConta.Content = FmKits.Localizacao.Loc.T(_pegandoCor ? "ind.corGolaClique" : "ind.corGolaConta");
        PreviaPes.Cursor = _pegandoCor ? Cursors.Cross : Cursors.Hand;
    }

    private void RefazerGola_Click(object sender, RoutedEventArgs e)
    {
        Config.ModoGolaPes = RefazerGola.IsChecked == true ? ModoGola.Automatico : ModoGola.Desativado;
        Config.Salvar();
        if (_pes != null)
            _ = ConverterAsync();
    }

    private void DefinirCorGola(Cor? cor)
    {
        _corGola = cor;
        _pegandoCor = false;
        AtualizarCorGola();
        if (_pes != null) _ = ConverterAsync();
    }

    private void CorGolaAuto_Click(object sender, RoutedEventArgs e) => DefinirCorGola(null);

    private void CorGolaConta_Click(object sender, RoutedEventArgs e)
    {
        if (_pes == null) return;
        // Toggles pick mode. The next click on the source preview then chooses the colour (see
        // Ampliar_Click).
        _pegandoCor = !_pegandoCor;
        AtualizarCorGola();
    }

    private void PegarCorDoKit(Point p)
    {
        if (_pes == null) // sem kit aberto: cancela a escolha
        {
            _pegandoCor = false;
            AtualizarCorGola();
            return;
        }
        // A prévia é Uniform: o kit (quadrado) fica no meio da caixa, não no canto superior esquerdo.
        double lado = Math.Min(PreviaPes.ActualWidth, PreviaPes.ActualHeight);
        if (lado <= 0) return;
        int x = (int)((p.X - (PreviaPes.ActualWidth - lado) / 2) / lado * _pes.Largura);
        int y = (int)((p.Y - (PreviaPes.ActualHeight - lado) / 2) / lado * _pes.Altura);
        if (x < 0 || y < 0 || x >= _pes.Largura || y >= _pes.Altura) return;

        // Averages a 5×5 block around the pixel, clipped at the texture edges. n is at least 1
        // because the centre passed the range check above, and alpha is fixed at 255.
        int rr = 0, gg = 0, bb = 0, n = 0;
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
            {
                int ox = x + dx, oy = y + dy;
                if (ox < 0 || oy < 0 || ox >= _pes.Largura || oy >= _pes.Altura) continue;
                Cor c = _pes.Get(ox, oy);
                rr += c.R; gg += c.G; bb += c.B; n++;
            }
        DefinirCorGola(new Cor((byte)(rr / n), (byte)(gg / n), (byte)(bb / n), 255));
    }

    private void CorGolaHex_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AplicarHex();
        e.Handled = true;
    }

    private void CorGolaHex_LostFocus(object sender, RoutedEventArgs e) => AplicarHex();

    private void AplicarHex()
    {
        // Accepts the value with or without '#' but requires exactly six hex digits. Anything else
        // puts the current colour back in the box.
        string hex = CorGolaHex.Text.Trim().TrimStart('#');
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit))
        {
            AtualizarCorGola();
            return;
        }
        var novo = Cor.Hex(hex);
        // When the value equals the colour in use (manual or automatic), nothing is reconverted.
        // This also stops the LostFocus that follows an Enter from converting twice.
        var atual = _corGola ?? (_pes == null ? (Cor?)null : FmParaPes.CorAutomaticaDaGola(_pes, Perfis.Atual.DeFm27));
        if (atual is { } a && a.R == novo.R && a.G == novo.G && a.B == novo.B)
        {
            AtualizarCorGola();
            return;
        }
        DefinirCorGola(novo);
    }

    private void Ampliar_Click(object sender, MouseButtonEventArgs e)
    {
        // Does nothing while the image is still empty.
        if (sender is not System.Windows.Controls.Image img || img.Source == null) return;
        // In pick mode, a click on the source preview chooses the collar colour instead of
        // enlarging the image.
        if (_pegandoCor && img == PreviaPes)
        {
            PegarCorDoKit(e.GetPosition(PreviaPes));
            return;
        }
        AmpliadaImagem.Source = img.Source;
        // Smooth scaling for full kits, whereas the "on kit" crop uses nearest-neighbour.
        RenderOptions.SetBitmapScalingMode(AmpliadaImagem, BitmapScalingMode.HighQuality);
        AmpliadaTitulo.Text = img == PreviaPes
            ? TituloOrigem.Text + "  ·  " + NomeArquivo.Text
            : TituloDestino.Text + "  ·  " + NomeSaida.Text;
        Ampliada.Visibility = Visibility.Visible;
        // Focus is taken so the PreviewKeyDown handler receives Esc to close the overlay.
        Focus();
    }

    private void FecharAmpliada_Click(object sender, RoutedEventArgs e)
    {
        Ampliada.Visibility = Visibility.Collapsed;
    }

    /// <summary>Recorte do kit final mostrado ampliado pelo botão "no kit".</summary>
    void MostrarNoKit()
    {
        var p = Perfis.Atual;
        // Hidden before any conversion, for ParaPes targets, and for DeFm26 sources not going to
        // Fm27.
        if (_final == null || p.ParaPes || (p.DeFm26 && !p.ParaFm27))
        {
            BotaoNoKit.Visibility = Visibility.Collapsed;
            return;
        }
        // Offsets are given on a 1024-wide layout and scaled by the integer factor. A 2048-wide
        // final gives escala 2, so the crop is 560 pixels wide.
        int escala = _final.Largura / 1024;
        int x0 = p.ParaFm27 ? Fm27.AssX : 372, y0 = p.ParaFm27 ? Fm27.AssY : 0;
        int altura = p.ParaFm27 ? Fm27.AssH : 130;
        var recorte = new Imagem(280 * escala, altura * escala);
        for (int y = 0; y < altura * escala; y++)
            for (int x = 0; x < 280 * escala; x++)
            {
                Cor c = _final.Get(x0 * escala + x, y0 * escala + y);
                c.A = 255; // sem transparência na prévia
                recorte.Set(x, y, c);
            }
        _noKit = recorte.ParaBitmap();
        BotaoNoKit.Visibility = Visibility.Visible;
    }

    private void AmpliarNoKit_Click(object sender, RoutedEventArgs e)
    {
        if (_noKit == null) return;
        AmpliadaTitulo.Text = FmKits.Localizacao.Loc.T("ind.noKit") + "  ·  " + TituloDestino.Text;
        AmpliadaImagem.Source = _noKit;
        // Nearest-neighbour keeps the small crop's pixels sharp when enlarged.
        RenderOptions.SetBitmapScalingMode(AmpliadaImagem, BitmapScalingMode.NearestNeighbor);
        Ampliada.Visibility = Visibility.Visible;
    }

    // Assinatura do site (faixa no topo do patch da camisa)
    private void MostrarAssinatura()
    {
        // The full default strip provides the sizes in the tooltip, while the box shows the
        // separate preview version.
        Imagem faixa = _assinatura ?? Conversor.FaixaPadrao;
        AssinaturaImagem.Source = (_assinatura ?? Conversor.FaixaPadraoPrevia).ParaBitmap();
        // "Default" is offered only while a custom image is in use.
        BotaoAssinaturaPadrao.Visibility = _assinatura == null ? Visibility.Collapsed : Visibility.Visible;
        CaixaAssinatura.ToolTip = _assinatura == null
            ? FmKits.Localizacao.Loc.T("ind.assinaturaSite")
            : FmKits.Localizacao.Loc.T("ind.assinaturaArquivo", Path.GetFileName(Config.AssinaturaArquivo) ?? "", faixa.Largura, faixa.Altura);
    }

    private void EscolherAssinatura_Click(object sender, MouseButtonEventArgs e) => AbrirAssinatura_Click(sender, e);

    private void AbrirAssinatura_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = FmKits.Localizacao.Loc.T("ind.tituloAssinatura"), Filter = "Images (*.png;*.jpg)|*.png;*.jpg;*.jpeg" };
        if (d.ShowDialog(Dono) == true)
            DefinirAssinatura(d.FileName);
    }

    private void TrocarSaida_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = FmKits.Localizacao.Loc.T("ind.tituloSaida"), InitialDirectory = Config.Saida };
        if (d.ShowDialog(Dono) != true) return;
        Config.Saida = d.FolderName;
        PastaSaida.Text = d.FolderName;
        Config.Salvar();
    }

    private void AbrirSaida_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so the shell always has a folder to open. This does nothing if
        // it already exists. A folder that cannot be created is reported instead.
        try
        {
            Directory.CreateDirectory(Config.Saida);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            CaixaWindow.Aviso(Dono, FmKits.Localizacao.Loc.T("lote.erroSaida"), ex.Message);
            return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Config.Saida) { UseShellExecute = true });
    }

    private void Assinatura_Drop(object sender, DragEventArgs e)
    {
        // Marks the drop handled so it does not bubble to the outer grid's Area_Drop, which would
        // open the image as a kit.
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] itens && itens.Length > 0)
            DefinirAssinatura(itens[0]);
    }

    private void DefinirAssinatura(string arquivo)
    {
        Imagem faixa;
        try
        {
            // On one of the listed errors, a warning is shown and the current strip and options
            // stay unchanged.
            faixa = Config.DefinirAssinatura(arquivo);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            CaixaWindow.Aviso(Dono, FmKits.Localizacao.Loc.T("ind.erroImagem"), ex.Message);
            return;
        }
        // escolher um arquivo liga a assinatura
        AssinaturaSite.IsChecked = true;
        _assinatura = faixa;
        MostrarAssinatura();
        // Other sizes are still used. The status only reports the size, for example 300 × 60.
        if (faixa.Largura != 280 || faixa.Altura != 56)
            _status(FmKits.Localizacao.Loc.T("ind.assinaturaAjuste", faixa.Largura, faixa.Altura));
        _ = ConverterAsync();
    }

    private void AssinaturaPadrao_Click(object sender, RoutedEventArgs e)
    {
        // Clears the saved file so Recarregar and the next start also fall back to the default
        // strip.
        Config.AssinaturaArquivo = null;
        Config.Salvar();
        _assinatura = null;
        MostrarAssinatura();
        _ = ConverterAsync();
    }

    private void Salvar_Click(object sender, RoutedEventArgs e)
    {
        // Nothing has been converted yet, so there is nothing to save.
        if (_resultado == null) return;
        string? arquivo = NomeDoArquivo();
        if (arquivo == null) { SalvarComo_Click(sender, e); return; } // sem clube: escolhe o nome
        string destino = Path.Combine(Config.Saida, arquivo);
        // Asks before overwriting an existing file. Declining abandons the save.
        if (File.Exists(destino) && !CaixaWindow.Confirmar(Dono,
            FmKits.Localizacao.Loc.T("ind.substituirTitulo"),
            FmKits.Localizacao.Loc.T("ind.substituirTexto", arquivo, Config.Saida), FmKits.Localizacao.Loc.T("ind.substituir")))
            return;
        Gravar(destino);
    }

    private void SalvarComo_Click(object sender, RoutedEventArgs e)
    {
        if (_resultado == null) return;
        // An output folder that cannot be created only loses its place as the dialog's start.
        try { Directory.CreateDirectory(Config.Saida); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LogService.Registrar($"Could not create {Config.Saida}: {ex}");
        }
        var d = new SaveFileDialog
        {
            Title = Perfis.Atual.ParaPes ? "Save PES 2021 kit" : "Save FM kit",
            Filter = "PNG image (*.png)|*.png",
            InitialDirectory = Config.Saida,
            FileName = NomeDoArquivo() ?? NomePadrao(),
        };
        if (d.ShowDialog(Dono) == true)
            Gravar(d.FileName);
    }

    private Point? _inicioArrasto;

    private void PreviaFm_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A drag can only start over a converted kit. Otherwise the start point is cleared.
        _inicioArrasto = _resultado == null ? null : e.GetPosition(PreviaFm);
    }

    private void PreviaFm_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_inicioArrasto is not Point inicio || e.LeftButton != MouseButtonState.Pressed || _resultado == null) return;
        Vector deslocamento = e.GetPosition(PreviaFm) - inicio;
        // The drag begins only once the move exceeds the system threshold on either axis.
        if (Math.Abs(deslocamento.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(deslocamento.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _inicioArrasto = null; // um arrasto por toque

        try
        {
            // arquivo temporário com o nome final: o Windows copia com o nome que aparece aqui
            string pasta = Path.Combine(Path.GetTempPath(), "KitConverter", "arrastar");
            // Removes files left by earlier drags. Files still in use stay until a later drag.
            if (Directory.Exists(pasta))
                foreach (string antigo in Directory.GetFiles(pasta))
                    try { File.Delete(antigo); } catch (IOException) { /* ainda em uso: fica */ }
            Directory.CreateDirectory(pasta);
            // Uses the same name a save would, so the drop target receives the file under that
            // name.
            string arquivo = Path.Combine(pasta, NomeDoArquivo() ?? NomePadrao());
            (_final ?? _resultado.Kit).SalvarPng(arquivo);

            var dados = new DataObject(DataFormats.FileDrop, new[] { arquivo });
            // Blocks until the drop ends. None means the drag was cancelled, so no save is
            // reported.
            if (DragDrop.DoDragDrop(PreviaFm, dados, DragDropEffects.Copy) != DragDropEffects.None)
            {
                LogService.Registrar("Dragged out " + Path.GetFileName(arquivo));
                _status(FmKits.Localizacao.Loc.T("ind.salvo", Path.GetFileName(arquivo)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogService.Registrar($"Drag failed: {ex}");
        }
    }

    /// <summary>
    /// Shared writer for Save and Save as: it writes _final when present, otherwise the converted
    /// kit, and reports I/O or permission errors in a warning.
    /// </summary>
    private void Gravar(string destino)
    {
        try
        {
            // a pasta pode ter sido movida ou apagada depois de escolhida nas configurações
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            (_final ?? _resultado!.Kit).SalvarPng(destino);
            LogService.Registrar("Saved " + destino);
            _status(FmKits.Localizacao.Loc.T("ind.salvo", destino));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogService.Registrar($"Could not save: {ex}");
            CaixaWindow.Aviso(Dono, FmKits.Localizacao.Loc.T("ind.erroSalvar"), ex.Message);
        }
    }
}
