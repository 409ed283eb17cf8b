/*
 * Turns dropped or picked paths into rows and converts them. Adicionar sorts each path into club
 * folders, groups of loose kits or single files, builds LinhaClube rows in _linhas, matches clubs
 * through Casar when mapping is on, and starts a background read of the collars stored in each
 * file. Converter_Click waits for those reads and checks the rows. It then converts each kit on
 * the thread pool through ConverterKit into the path built by Destino, and writes previews and
 * messages back on the UI thread. Config and Perfis.Atual hold the options shared by every step. A
 * profile change or Limpar cancels pending reads and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KitConverter.Services;
using L = FmKits.Localizacao.Loc;

namespace KitConverter.Views {
public partial class ConversorLote : UserControl {
  private static Configuracao Config => Configuracao.Atual;
  /// <summary>
  /// Bound to the list; each change refreshes the summary, and rows stay unique by Pasta compared
  /// case-insensitively.
  /// </summary>
  private readonly ObservableCollection<LinhaClube> _linhas = new();
  /// <summary>
  /// Set only by Iniciar. Country and name scoring use it, so Iniciar must run before any path is
  /// added.
  /// </summary>
  private Clubes _clubes = null!;
  /// <summary>
  /// Does nothing until Iniciar supplies the real status callback.
  /// </summary>
  private Action<string> _status = _ => { };
  private bool _convertendo;
  /// <summary>
  /// Pending collar reads. Finished ones are pruned on each new read, and Converter_Click awaits
  /// the rest.
  /// </summary>
  private readonly List<Task> _lendoGolas = new();
  /// <summary>
  /// Shared by every pending read and replaced whenever rows are cleared, so reads of removed rows
  /// stop and new rows start with an uncancelled token.
  /// </summary>
  private CancellationTokenSource _cancelarGolas = new();
  /// <summary>
  /// Null until the first AtualizarPerfil, which therefore never clears rows.
  /// </summary>
  private string? _perfilId;

  public ConversorLote() {
    InitializeComponent();
    L.IdiomaMudou += () => { AtualizarResumo(); AtualizarTextosPerfil(); };
    Lista.ItemsSource = _linhas;
    _linhas.CollectionChanged += (_, _) => AtualizarResumo();
    PastaSaida.Text = Config.Saida;
    AssinaturaSite.IsChecked = Config.AssinaturaSite;
    // The static KitPes preference is set with the checkbox, so kits read later follow the saved
    // PNG choice.
    UsarPng.IsChecked = KitPes.PreferirPng = Config.UsarPng;
    MapearFm.IsChecked = Config.MapearFm;
    ManterPastas.IsChecked = Config.ManterPastas;
    // Escape closes the enlarged image; Ampliar focuses this control so the key reaches the
    // handler.
    PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && Ampliada.Visibility == Visibility.Visible) { Ampliada.Visibility = Visibility.Collapsed; e.Handled = true; } };
    MostrarAssinatura();
    AtualizarPerfil();
    AtualizarResumo();
  }

  /// <summary>Ajusta a tela ao perfil.</summary>
  public void AtualizarPerfil() {
    var p = Perfis.Atual;
    // Options panel hides for a DeFm26 source and the PNG box for DeFc26; the collar rebuild box
    // shows only with DeFm26 and ParaPes both set.
    PainelOpcoes.Visibility = p.DeFm26 ? Visibility.Collapsed : Visibility.Visible;
    UsarPng.Visibility = p.DeFc26 ? Visibility.Collapsed : Visibility.Visible;
    RefazerGola.Visibility = p is { DeFm26: true, ParaPes: true } ? Visibility.Visible : Visibility.Collapsed;
    RefazerGola.IsChecked = Config.ModoGolaPes == ModoGola.Automatico;
    ManterPastas.Visibility = FmParaFm27 ? Visibility.Visible : Visibility.Collapsed;
    AtualizarTextosPerfil();
    // Rows are discarded only after a real profile change and never mid-conversion; the old token
    // is cancelled before it is replaced, so its reads stop.
    if (_perfilId != null && _perfilId != p.Id && !_convertendo) {
      _cancelarGolas.Cancel();
      _cancelarGolas = new CancellationTokenSource();
      _lendoGolas.Clear();
      _linhas.Clear();
    }
    _perfilId = p.Id;
    AtualizarResumo();
  }

  private void AtualizarTextosPerfil() {
    var p = Perfis.Atual;
    var fc = p.DeFc26;
    var fm = p.DeFm26;
    // Text keys follow a fixed priority: FC26 source, then FM27, FM24, FM26, then the generic
    // text.
    TextoSolte.Text  = L.T(fc ? "lote.solteFc" : p.DeFm27 ? "lote.solteFm27" : p.DeFm24 ? "lote.solteFm24" : fm ? "lote.solteFm26" : "lote.solte");
    TextoSolteDica.Text = L.T(fc ? "lote.solteDicaFc" : p.DeFm27 ? "lote.solteDicaFm27" : p.DeFm24 ? "lote.solteDicaFm24" : fm ? "lote.solteDicaFm26" : "lote.solteDica");
    TextoVazio.Text  = L.T(fm || fc ? "lote.vazioFm26" : "lote.vazio");
    TextoVazioDica.Text = L.T(fm || fc ? (fc
      ? (p.ParaFm27 ? "lote.vazioDicaFcFm27" : "lote.vazioDicaFcFm26")
      : p.DeFm24
        ? (p.ParaFm27 ? "lote.vazioDicaFm24Fm27" : "lote.vazioDicaFm24Fm26")
        : (p.ParaFm27 ? "lote.vazioDicaFm27" : p.DeFm27 ? "lote.vazioDicaFm27Pes" : "lote.vazioDicaFm26"))
      : "lote.vazioDica");
  }

  public void Iniciar(Clubes clubes, Action<string> status) {
    // Called once before any path is added; until then _clubes is null.
    _clubes = clubes;
    _status = status;
  }

  /// <summary>Aplica as mudanças feitas nas Opções.</summary>
  public void Recarregar() {
    // The profile is applied first, which may clear the rows if the options changed it.
    AtualizarPerfil();
    PastaSaida.Text = Config.Saida;
    AssinaturaSite.IsChecked = Config.AssinaturaSite;
    MostrarAssinatura();
  }

  private Window? Dono => Window.GetWindow(this);

  private void Opcao_Click(object sender, RoutedEventArgs e) { Config.AssinaturaSite = AssinaturaSite.IsChecked == true; Config.Salvar(); }

  private void RefazerGola_Click(object sender, RoutedEventArgs e) {
    // Checked maps to Automatico and unchecked to Preservar; every row is then notified through
    // RefazerGolaGeralMudou.
    Config.ModoGolaPes = RefazerGola.IsChecked == true ? ModoGola.Automatico : ModoGola.Preservar;
    Config.Salvar();
    foreach (var l in _linhas) l.RefazerGolaGeralMudou();
  }

  /// <summary>FM26 → FM27: pode manter os clubes e os subconjuntos em pastas.</summary>
  private static bool FmParaFm27 => Perfis.Atual is { Origem: "FM26", ParaFm27: true };
  /// <summary>
  /// Needs the FM26-to-FM27 route and the box checked; on other routes the box is hidden and a
  /// saved true has no effect.
  /// </summary>
  private bool ManterEstrutura => FmParaFm27 && ManterPastas.IsChecked == true;

  private void ManterPastas_Click(object sender, RoutedEventArgs e) {
    Config.ManterPastas = ManterPastas.IsChecked == true;
    Config.Salvar();
  }

  /// <summary>
  /// Para onde vai o arquivo. Mantendo a estrutura, o arquivo solto volta às mesmas
  /// pastas relativas à raiz; senão cada clube ganha uma pasta com o seu nome.
  /// </summary>
  private string Destino(LinhaClube linha, KitPes kit) {
    // Example with Saida C:\out: a loose file D:\kits\Spain\a.png with Raiz D:\kits and kept
    // structure goes to C:\out\Spain\a.png, keeping its file name. A folder row named "A/B: C"
    // goes to C:\out\AB C\ plus NomeSaida, because splitting on invalid characters and joining
    // drops them. A loose row without kept structure goes to C:\out plus NomeSaida.
    var destino = ManterEstrutura && linha.Solto
      ? Path.Combine(Config.Saida, Path.GetRelativePath(linha.Raiz ?? Path.GetDirectoryName(kit.Arquivo)!, kit.Arquivo))
      : Path.Combine(linha.Solto ? Config.Saida : Path.Combine(Config.Saida, string.Concat(linha.NomePasta.Split(Path.GetInvalidFileNameChars())).Trim()),
                     linha.NomeSaida(kit));
    // Na conversão para fm27 na mesma pasta, o destino pode ser o próprio arquivo original — evita sobrescrever
    if (string.Equals(Path.GetFullPath(destino), Path.GetFullPath(kit.Arquivo), StringComparison.OrdinalIgnoreCase)) {
      // Example: a destination equal to D:\kits\a.png becomes D:\kits\FM27\a.png.
      destino = Path.Combine(Path.GetDirectoryName(destino)!, "FM27", Path.GetFileName(destino));
    }
    return destino;
  }

  /// <summary>Mapear o nome da pasta não vale quando a origem é fm26.</summary>
  private bool Mapeando => MapearFm.IsChecked == true && !Perfis.Atual.DeFm26;

  private void MapearFm_Click(object sender, RoutedEventArgs e) {
    // Stores the effective value, so false is saved under an FM26 source even with the box
    // checked.
    Config.MapearFm = Mapeando;
    Config.Salvar();
    foreach (var linha in _linhas) {
      linha.Mapear = Mapeando;
      // Only rows without a club are matched; turning mapping off keeps the clubs already set.
      if (Mapeando && linha.Clube == null) {
        Casar(linha);
      }
    }
    AtualizarResumo();
  }

  /// <summary>
  /// PNG na saída. Os clubes de dentro de pastas são lidos de novo, mantendo o clube,
  /// a nota e a marcação que já tinham.
  /// </summary>
  private void UsarPng_Click(object sender, RoutedEventArgs e) {
    KitPes.PreferirPng = Config.UsarPng = UsarPng.IsChecked == true;
    Config.Salvar();
    // Only folder rows are rebuilt, since Adicionar reads their kits again under the new
    // preference; loose rows stay as they are.
    var linhasDePasta = _linhas.Where(l => !l.Solto).ToList();
    if (linhasDePasta.Count == 0) {
      return;
    }
    var pastas = linhasDePasta.Select(l => l.Pasta).ToList();
    // Captured by folder path before removal, because Adicionar creates new row objects.
    var casados = linhasDePasta.ToDictionary(l => l.Pasta, l => (l.Clube, l.Nota, l.Marcado));
    foreach (var l in linhasDePasta) {
      _linhas.Remove(l);
    }
    foreach (var pasta in pastas) {
      // Re-added rows go to the end of the list and may be matched again by Casar.
      Adicionar(pasta);
    }
    foreach (var l in _linhas) {
      // A captured row without a club is not restored, so the new row keeps whatever Adicionar
      // gave it.
      if (casados.TryGetValue(l.Pasta, out var c) && c.Clube != null) {
        (l.Clube, l.Nota, l.Marcado) = c;
      }
    }
  }

  private void MostrarAssinatura() =>
    AssinaturaImagem.Source = (Config.ImagemAssinatura() ?? Conversor.FaixaPadraoPrevia).ParaBitmap();

  private void AbrirAssinatura_Click(object sender, RoutedEventArgs e) {
    var d = new Microsoft.Win32.OpenFileDialog { Title = L.T("ind.tituloAssinatura"), Filter = "Images (*.png;*.jpg)|*.png;*.jpg;*.jpeg" };
    if (d.ShowDialog(Dono) != true) {
      return;
    }
    // On a read error a warning is shown and the method returns before the checkbox and preview
    // change.
    try {
      Config.DefinirAssinatura(d.FileName);
    } catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException) {
      CaixaWindow.Aviso(Dono, L.T("ind.erroImagem"), ex.Message);
      return;
    }
    AssinaturaSite.IsChecked = true;
    MostrarAssinatura();
  }

  private void TrocarSaida_Click(object sender, RoutedEventArgs e) {
    var d = new Microsoft.Win32.OpenFolderDialog { Title = L.T("ind.tituloSaida"), InitialDirectory = Config.Saida };
    if (d.ShowDialog(Dono) != true) {
      return;
    }
    Config.Saida = d.FolderName;
    PastaSaida.Text = d.FolderName;
    Config.Salvar();
  }

  private void AbrirSaida_Click(object sender, RoutedEventArgs e) {
    // Created first so the shell has a folder to open even before any conversion.
    try {
      Directory.CreateDirectory(Config.Saida);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) {
      CaixaWindow.Aviso(Dono!, L.T("lote.erroSaida"), ex.Message);
      return;
    }
    Process.Start(new ProcessStartInfo(Config.Saida) { UseShellExecute = true });
  }

  private void EscolherPasta_Click(object sender, RoutedEventArgs e) {
    var d = new Microsoft.Win32.OpenFolderDialog { Title = L.T(Perfis.Atual.DeFc26 ? "lote.tituloPastaFc" : "lote.tituloPasta"), Multiselect = true };
    if (d.ShowDialog(Dono) != true) {
      return;
    }
    foreach (var pasta in d.FolderNames) {
      Adicionar(pasta);
    }
  }

  /// <summary>
  /// Copy effect only for file drops; any other data shows the no-drop cursor.
  /// </summary>
  private void Area_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }

  private void Area_Drop(object sender, DragEventArgs e) {
    if (e.Data.GetData(DataFormats.FileDrop) is not string[] caminhos) {
      return;
    }
    foreach (var caminho in caminhos) {
      Adicionar(caminho);
    }
  }

  /// <summary>
  /// Aceita pasta de um clube, um país inteiro, uma pasta de kits com tudo misturado,
  /// ou um arquivo do kit.
  /// </summary>
  public void Adicionar(string caminho) {
    // A file stands for its folder. A folder that the kit-folder check accepts moves up one level,
    // so its parent is searched.
    var raiz = File.Exists(caminho) ? Path.GetDirectoryName(caminho)! : caminho;
    if (!Directory.Exists(raiz)) {
      return;
    }
    if (Perfis.Atual.DeFc26 ? KitPes.EhPastaDeKitFc26(raiz) : KitPes.EhPastaDeKit(raiz)) {
      raiz = Path.GetDirectoryName(raiz) ?? raiz;
    }
    // Rows already listed are skipped below, so the count difference reports only new rows, and
    // zero gives the nothing-new message.
    var antes = _linhas.Count;
    if (Perfis.Atual.DeFm26) {
      // fm26 mostra uma linha por arquivo.
      if (File.Exists(caminho)) {
        // A single file is found by listing its folder and keeping the entry whose path matches;
        // the folder becomes Raiz for Destino.
        foreach (var kit in KitPes.Soltos(raiz, true).Where(k => string.Equals(k.Arquivo, caminho, StringComparison.OrdinalIgnoreCase))) {
          AdicionarSolto(kit, null, raiz);
        }
      } else {
        // Five levels are walked below the folder, each file becoming its own row rooted here.
        AdicionarFm26(raiz, 5, raiz);
      }
      var acrescido = _linhas.Count - antes;
      _status(acrescido == 0 ? L.T("lote.nadaNovo", caminho) : L.T("lote.adicionados", acrescido, Path.GetFileName(raiz)));
      return;
    }
    // Club folders are searched four levels down. With an FC26 source nothing else is tried, so a
    // folder without clubs adds no rows.
    var clubes = EncontrarClubes(raiz, 4).ToList();
    if (clubes.Count == 0 && !Perfis.Atual.DeFc26) {
      var soltos = KitPes.Soltos(raiz, Perfis.Atual.DeFm26);
      if (File.Exists(caminho)) {
        soltos = soltos.Where(k => string.Equals(k.Arquivo, caminho, StringComparison.OrdinalIgnoreCase)).ToList();
      }
      if (File.Exists(caminho)) {
        foreach (var kit in soltos) {
          AdicionarSolto(kit, raiz: null);
        }
      } else if (soltos.Count > 0) {
        // Loose kits in the folder form one group row; a single file becomes a loose row with no
        // root.
        AdicionarGrupo(raiz, soltos, null);
      }
      // Sem kits na própria pasta, cada subpasta entra com os grupos de kits abaixo dela.
      if (soltos.Count == 0 && !File.Exists(caminho)) {
        foreach (var pasta in Directory.GetDirectories(raiz).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
          AdicionarGruposAbaixo(pasta, Path.GetFileName(pasta), 3);
        }
      }
    }
    foreach (var clube in clubes) {
      // Skipping listed clubs makes dropping the same folder twice add nothing.
      if (_linhas.Any(l => string.Equals(l.Pasta, clube, StringComparison.OrdinalIgnoreCase))) {
        continue;
      }
      var linha = new LinhaClube {
        Pais = PaisDaPasta(clube),
        NomePasta = Path.GetFileName(clube),
        Pasta = clube,
        Kits = KitPes.DoClube(clube),
        Mapear = Mapeando
      };
      if (Mapeando) {
        Casar(linha);
      }
      _linhas.Add(linha);
      // Each new row, whatever its kind, starts its own collar read.
      LerGolasEscritas(linha);
    }
    var novos = _linhas.Count - antes;
    _status(novos == 0 ? L.T("lote.nadaNovo", caminho) : L.T("lote.adicionados", novos, Path.GetFileName(raiz)));
  }

  /// <summary>Uma linha por arquivo de kit, descendo pelas subpastas.</summary>
  private void AdicionarFm26(string pasta, int profundidade, string raiz) {
    foreach (var kit in KitPes.Soltos(pasta, true)) {
      AdicionarSolto(kit, null, raiz);
    }
    // Depth counts remaining levels; subfolders go in case-insensitive name order.
    if (profundidade == 0) {
      return;
    }
    foreach (var sub in Directory.GetDirectories(pasta).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
      AdicionarFm26(sub, profundidade - 1, raiz);
    }
  }

  /// <summary>
  /// Every group below one top subfolder gets that subfolder's name as club name; three further
  /// levels are searched.
  /// </summary>
  private void AdicionarGruposAbaixo(string pasta, string? clube, int profundidade) {
    var kits = KitPes.Soltos(pasta, Perfis.Atual.DeFm26);
    if (kits.Count > 0) {
      AdicionarGrupo(pasta, kits, clube);
    }
    if (profundidade == 0) {
      return;
    }
    foreach (var sub in Directory.GetDirectories(pasta).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
      AdicionarGruposAbaixo(sub, clube, profundidade - 1);
    }
  }

  private void AdicionarGrupo(string pasta, List<KitPes> kits, string? clube) {
    if (_linhas.Any(l => string.Equals(l.Pasta, pasta, StringComparison.OrdinalIgnoreCase))) {
      return;
    }
    // Joining a dummy child makes PaisDaPasta test the group folder itself first, then its
    // parents.
    var pais = PaisDaPasta(Path.Combine(pasta, "x"));
    var nomePasta = clube ?? Path.GetFileName(pasta);
    var nome = nomePasta;
    // O nome mais citado pelos arquivos vence o da pasta quando casa melhor como clube.
    var nomeMaisCitado = kits.Select(k => KitPes.NomeSemCodigo(k.Arquivo)).Where(n => n.Length >= 3 && !Regex.IsMatch(n, @"^u\d+$", RegexOptions.IgnoreCase))
      .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
    // A folder name under 3 characters always yields to the most frequent file name; otherwise the
    // file name needs a strictly higher score, so a tie keeps the folder name.
    if (nomeMaisCitado != null && (nomePasta.Length < 3 || NotaDoNome(pais, nomeMaisCitado) > NotaDoNome(pais, nomePasta))) {
      nome = nomeMaisCitado;
    }
    var usados = new HashSet<string>();
    foreach (var kit in kits) {
      // Example with codes p0, p0, p1: the second p0 takes p1, the first free of p1..p9, and the
      // third kit, p1, then takes p2. Codes are changed on the kits themselves. With all nine
      // taken, a duplicate is left as is.
      if (!usados.Add(kit.Codigo)) {
        // A mesma sigla aparece duas vezes (p0 em dois arquivos). Cada um precisa da própria, senão o FM esconde o segundo.
        var familia = kit.Goleiro ? 'g' : 'p';
        var livre = Enumerable.Range(1, 9).Select(i => $"{familia}{i}").FirstOrDefault(c => !usados.Contains(c));
        if (livre != null) {
          kit.Codigo = livre;
          usados.Add(livre);
        }
      }
    }
    // Outfield kits come before goalkeeper kits, each ordered by number.
    var kitsLista = kits.OrderBy(k => k.Goleiro).ThenBy(k => k.Numero).ToList();
    var linha = new LinhaClube {
      Pais = pais,
      NomePasta = nome,
      Pasta = pasta,
      Kits = kitsLista,
      Mapear = Mapeando
    };
    if (Mapeando) {
      Casar(linha);
    }
    _linhas.Add(linha);
    LerGolasEscritas(linha);
  }

  private void AdicionarSolto(KitPes kit, string? clube = null, string? raiz = null) {
    // Loose rows use the file path as Pasta, so a file is listed once.
    if (_linhas.Any(l => string.Equals(l.Pasta, kit.Arquivo, StringComparison.OrdinalIgnoreCase))) {
      return;
    }
    // O nome do clube vem primeiro do nome do arquivo.
    var nome = clube ?? KitPes.NomeSemCodigo(kit.Arquivo);
    // Fica o nome da pasta quando o do arquivo é curto ou `u###`, ou quando a pasta casa
    // ao menos tão bem quanto ele.
    var pasta = Path.GetFileName(Path.GetDirectoryName(kit.Arquivo)) ?? "";
    if (nome.Length < 3 || Regex.IsMatch(nome, @"^u\d+$", RegexOptions.IgnoreCase)) {
      nome = pasta.Length > 0 ? pasta : nome;
    } else if (clube == null && pasta.Length >= 3 && !string.Equals(pasta, nome, StringComparison.OrdinalIgnoreCase)) {
      var paisPasta = PaisDaPasta(kit.Arquivo);
      // With >= a tie goes to the folder name; the country comes from the file's parents.
      if (NotaDoNome(paisPasta, pasta) >= NotaDoNome(paisPasta, nome)) {
        nome = pasta;
      }
    }
    var linha = new LinhaClube {
      Pais = PaisDaPasta(kit.Arquivo),
      NomePasta = nome,
      Pasta = kit.Arquivo,
      Kits = new List<KitPes> { kit },
      Solto = true,
      Raiz = raiz,
      NomeArquivo = Path.GetFileName(kit.Arquivo),
      Miniatura = MiniaturaSegura(kit.Arquivo),
      Mapear = Mapeando
    };
    if (Mapeando) {
      Casar(linha);
    }
    _linhas.Add(linha);
    LerGolasEscritas(linha);
  }

  /// <summary>
  /// Nota 0..1 do nome como clube (0 se não parecer um clube). Usa o mesmo mapa e
  /// os mesmos apelidos do mapeamento de pastas, para pasta e arquivo competirem
  /// em pé de igualdade.
  /// </summary>
  private double NotaDoNome(string pais, string nome) {
    // Country names score 0, so a folder named after a country never wins as a club name.
    if (nome.Length < 3 || _clubes.EhPais(nome)) {
      return 0;
    }
    // Same Escolha lookup that Casar trusts with score 1.
    if (_clubes.Escolha(pais, nome) != null) {
      return 1;
    }
    var melhor = _clubes.Sugerir(pais, nome, 1);
    return melhor.Count > 0 ? melhor[0].Nota : 0;
  }

  /// <summary>Lê em segundo plano a gola gravada no arquivo dos kits que ainda não a têm.</summary>
  private void LerGolasEscritas(LinhaClube linha) {
    // Pruning keeps the list from growing with finished reads.
    _lendoGolas.RemoveAll(t => t.IsCompleted);
    _lendoGolas.Add(LerGolasEscritasAsync(linha, _cancelarGolas.Token));
  }

  private async Task LerGolasEscritasAsync(LinhaClube linha, CancellationToken cancelar) {
    // Entries are copied before the first await, so changes to the row during the reads do not
    // disturb the loop.
    foreach (var g in linha.GolasSemConfig.ToList()) {
      if (g.Kit.Gola is null && await GolaEscrita.LerAsync(g.Kit.Arquivo, cancelar) is { } gola) {
        // Checked again after the await: the continuation runs on the UI thread, where a collar
        // chosen in a dialog meanwhile is kept.
        if (g.Kit.Gola is null) {
          // Loose rows set the collar for the whole row; folder rows set it on the entry for that
          // kit.
          if (linha.Solto) {
            linha.DefinirGola(gola);
          } else {
            g.Definir(gola);
          }
          AtualizarResumo();
        }
      }
    }
  }

  private static ImageSource? MiniaturaSegura(string arquivo) {
    try {
      return Miniatura(arquivo);
    } catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException) {
      return null;
    }
  }

  private void EscolherGola_Click(object sender, RoutedEventArgs e) {
    // Collar dialogs are refused while a conversion reads the rows' collar settings.
    if (sender is not Button { Tag: LinhaClube linha } || _convertendo) {
      return;
    }
    // The button shows only for loose rows, which hold one kit, so Kits[0] is their file.
    var janela = new GolaWindow(Dono!, linha.Kits[0].Arquivo, linha.Kits[0].Gola);
    if (janela.ShowDialog() == true && janela.Escolhida is { } gola) {
      linha.DefinirGola(gola);
      AtualizarResumo();
    }
  }

  private void EscolherCorGola_Click(object sender, RoutedEventArgs e) {
    if (sender is not Button { Tag: LinhaClube linha } || _convertendo) {
      return;
    }
    var janela = new SeletorCorWindow(Dono!, linha.CorGola);
    if (janela.ShowDialog() == true) {
      linha.CorGola = janela.Escolhida;
    }
  }

  private void EscolherGolaKit_Click(object sender, RoutedEventArgs e) {
    // Tag is the collar entry of one kit in a folder row.
    if (sender is not Button { Tag: GolaKit golaKit } || _convertendo) {
      return;
    }
    var janela = new GolaWindow(Dono!, golaKit.Kit.Arquivo, golaKit.Kit.Gola);
    if (janela.ShowDialog() == true && janela.Escolhida is { } gola) {
      golaKit.Definir(gola);
      AtualizarResumo();
    }
  }

  /// <summary>Nome da pasta acima, que em geral é o país da divisão.</summary>
  private string PaisDaPasta(string caminho) {
    var pasta = Path.GetDirectoryName(caminho);
    // Checks the parent and two more ancestors. Example: for club folder D:\Portugal\Liga\Club the
    // candidates are Liga, Portugal and the drive root. If none is a known country, the result is
    // Liga, the parent.
    for (var i = 0; i < 3 && pasta is not null; i++, pasta = Path.GetDirectoryName(pasta)) {
      if (_clubes.EhPais(Path.GetFileName(pasta))) {
        return Path.GetFileName(pasta);
      }
    }
    // Sem país reconhecido, fica o nome da pasta que contém o clube.
    return Path.GetFileName(Path.GetDirectoryName(caminho)) ?? "";
  }

  /// <summary>Pastas de clube a partir de `pasta`, descendo até a profundidade dada.</summary>
  private static IEnumerable<string> EncontrarClubes(string pasta, int profundidade) {
    // A club folder is returned without looking inside it, so nested clubs are not listed; results
    // come lazily in name order.
    if (KitPes.EhClube(pasta)) {
      yield return pasta;
      yield break;
    }
    if (profundidade == 0) {
      yield break;
    }
    foreach (var sub in Directory.GetDirectories(pasta).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
      foreach (var clube in EncontrarClubes(sub, profundidade - 1)) {
        yield return clube;
      }
    }
  }

  private void Casar(LinhaClube linha) {
    var escolhido = _clubes.Escolha(linha.Pais, linha.NomePasta);
    if (escolhido != null) {
      linha.Clube = escolhido;
      linha.Nota = 1;
      return;
    }
    var sugestoes = _clubes.Sugerir(linha.Pais, linha.NomePasta, 6);
    // A best score below 0.6 leaves the row unmatched with score 0.
    if (sugestoes.Count == 0 || sugestoes[0].Nota < 0.6) {
      linha.Clube = null;
      linha.Nota = 0;
      return;
    }
    // Quase iguais: fica o de menor ordem.
    var proximos = sugestoes.Where(x => x.Nota >= 0.8 && x.Nota >= sugestoes[0].Nota - 0.2).ToList();
    // Example: A 0.92 with order 5, B 0.85 with order 2, C 0.7. A and B are kept (both at least
    // 0.8 and at least 0.72), so B, with the lower order, wins, and since it is not the top its
    // score is min(0.85, 0.94) = 0.85.
    var melhor = proximos.Count > 0 ? proximos.MinBy(x => x.Clube.Ordem)! : sugestoes[0];
    linha.Clube = melhor.Clube;
    // Escolha fora do topo ou empate de nomes: a nota fica abaixo de 0,95 para pedir conferência.
    var empate = sugestoes.Count > 1 && sugestoes[1].Nota >= sugestoes[0].Nota - 0.01 && sugestoes[1].Clube.Nome == sugestoes[0].Clube.Nome;
    // Example: A 0.97 and B 0.965 sharing a name count as a tie, so the score drops to 0.94 and
    // the summary asks for checking.
    linha.Nota = melhor != sugestoes[0] || empate ? System.Math.Min(melhor.Nota, 0.94) : melhor.Nota;
  }

  private void EscolherClube_Click(object sender, RoutedEventArgs e) {
    if (sender is not Button { Tag: LinhaClube linha }) {
      return;
    }
    var janela = new BuscaClubeWindow(Dono!, _clubes, linha.Pais, linha.NomePasta);
    if (janela.ShowDialog() != true || janela.Escolhido == null) {
      return;
    }
    linha.Clube = janela.Escolhido;
    linha.Nota = 1;
    // Stored under the same country and name that Casar later passes to Escolha.
    _clubes.Salvar(linha.Pais, linha.NomePasta, janela.Escolhido);
    AtualizarResumo();
  }

  private void Limpar_Click(object sender, RoutedEventArgs e) {
    if (_convertendo) {
      return;
    }
    // Same reset as a profile change: the old token is cancelled before rows are removed.
    _cancelarGolas.Cancel();
    _cancelarGolas = new CancellationTokenSource();
    _lendoGolas.Clear();
    _linhas.Clear();
    _status(L.T("lote.limpa"));
  }

  private async void Converter_Click(object sender, RoutedEventArgs e) {
    // Collars read from files feed the conversion, so every pending read is awaited first with the
    // button disabled.
    if (_lendoGolas.Any(t => !t.IsCompleted)) {
      // Espera terminar a leitura das golas gravadas nos arquivos.
      BotaoConverter.IsEnabled = false;
      _status(L.T("lote.lendoGolas"));
      await Task.WhenAll(_lendoGolas);
      BotaoConverter.IsEnabled = true;
    }
    // Only checked rows that are Pronto convert; checked rows that are not are counted and, after
    // confirmation, left out.
    var lista = _linhas.Where(l => l.Marcado && l.Pronto).ToList();
    if (lista.Count == 0) {
      CaixaWindow.Aviso(Dono!, L.T("lote.nada"), _linhas.Count == 0 ? L.T(Perfis.Atual.DeFc26 ? "lote.listaVaziaFc" : "lote.listaVazia") : L.T("lote.nenhumComClube"));
      return;
    }
    var semId = _linhas.Count(l => l.Marcado && !l.Pronto);
    if (semId > 0 && !CaixaWindow.Confirmar(Dono!, L.T("lote.semIdTitulo"), L.T("lote.semIdTexto", semId), L.T("lote.continuar"))) {
      return;
    }
    // Loose rows are named by title, folder rows by title and kit code; eight names are listed,
    // then an ellipsis.
    var semGola = lista.SelectMany(l => l.Kits.Where(k => k.Gola == null).Select(k => l.Solto ? l.Titulo : l.Titulo + " " + k.Codigo)).ToList();
    if (semGola.Count > 0 && !CaixaWindow.Confirmar(Dono!, L.T("lote.semGolaTitulo"), L.T("lote.semGolaTexto", semGola.Count) + "\n\n" + string.Join("\n", semGola.Take(8)) + (semGola.Count > 8 ? "\n..." : ""), L.T("lote.usarGola1"))) {
      return;
    }
    // Dois kits com o mesmo destino: um escreveria por cima do outro.
    var duplicados = lista.SelectMany(l => l.Kits.Select(k => ManterEstrutura ? Destino(l, k) : l.NomeSaida(k)))
      .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
    // Without kept structure only output names are compared, not club folders, so one name from
    // two rows is refused even across folders.
    if (duplicados.Count > 0) {
      CaixaWindow.Aviso(Dono!, L.T("lote.duplicadoTitulo"), L.T("lote.duplicadoTexto") + "\n\n" + string.Join("\n", duplicados.Take(8)));
      return;
    }
    // An output folder that cannot be created is reported before the run starts.
    try {
      Directory.CreateDirectory(Config.Saida);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) {
      CaixaWindow.Aviso(Dono!, L.T("lote.erroSaida"), ex.Message);
      return;
    }
    _convertendo = true;
    BotaoConverter.IsEnabled = false;
    var op = new OpcoesConversao {
      AssinaturaSite = AssinaturaSite.IsChecked == true,
      ImagemAssinatura = Config.ImagemAssinatura(),
      Fm27 = Perfis.Atual.ParaFm27
    };
    // An FM26 source always overwrites.
    var sobrescrever = Sobrescrever.IsChecked == true || Perfis.Atual.DeFm26;
    // Progress is a fraction of all kits: with 8 kits the bar reads 0.375 after the third, skipped
    // and failed ones included.
    var total = lista.Sum(l => l.Kits.Count);
    var feitos = 0;
    var erros = 0;
    Progresso.Value = 0;
    Progresso.Visibility = Visibility.Visible;
    foreach (var linha in lista) {
      linha.Mensagem = L.T("lote.convertendo");
      linha.CorMensagem = Cores.Secundario;
      var previas = new List<Previa>();
      var falhas = new List<string>();
      var pulados = 0;
      foreach (var kit in linha.Kits) {
        var destino = Destino(linha, kit);
        _status($"{linha.NomePasta} {kit.Codigo} → {Path.GetFileName(destino)}");
        try {
          // A folder that cannot be created fails this kit alone.
          Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
          // An existing file is skipped but still previewed, so previews include skipped kits.
          if (!sobrescrever && File.Exists(destino)) {
            pulados++;
          } else {
            // Conversion runs on the thread pool; the await returns to the UI thread for progress
            // and row updates.
            await Task.Run(() => ConverterKit(kit, destino, op, linha.ModoGolaClube, linha.CorGola));
          }
          // The preview load sits inside the try, so an IO failure reading the output counts as a
          // failed kit.
          previas.Add(new Previa(Miniatura(destino), destino, kit.Codigo + " → " + Path.GetFileName(destino)));
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException) {
          // A failure is logged and kept for the row message, and the loop goes on with the next
          // kit.
          LogService.Registrar($"Batch: {kit.Codigo} failed: {ex}");
          falhas.Add(kit.Codigo + ": " + ex.Message);
          erros++;
        }
        Progresso.Value = ++feitos / (double)total;
      }
      linha.DefinirPrevias(previas);
      if (falhas.Count > 0) {
        linha.Mensagem = string.Join("\n", falhas);
        linha.CorMensagem = Cores.Vermelho;
      } else {
        // Example: 5 kits with 2 skipped give 5 previews and report 3 converted and 2 skipped.
        linha.Mensagem = pulados > 0 ? L.T("lote.convertidosPulados", previas.Count - pulados, pulados) : L.T("lote.convertidos", previas.Count);
        linha.CorMensagem = Cores.Verde;
      }
    }
    _convertendo = false;
    BotaoConverter.IsEnabled = true;
    Progresso.Visibility = Visibility.Collapsed;
    LogService.Registrar($"Batch finished: {feitos} kits, {erros} error(s), output {Config.Saida}");
    _status(erros == 0 ? L.T("lote.feito", feitos, Config.Saida) : L.T("lote.comErros", erros));
  }

  private static void ConverterKit(KitPes kit, string destino, OpcoesConversao op, ModoGola modoGola, Cor? corGola) {
    // The route depends on the profile. An FC26 source goes through Fc26, either straight to FM27
    // or via Final. An FM26 source only passes through Final with the row's collar colour and
    // mode. Any other source uses Conversor with this kit's polo flag and collar.
    var origem = Kits.AbrirTextura(kit.Arquivo);
    var perfil = Perfis.Atual;
    if (perfil.DeFc26) {
      var opcoesFc26 = new OpcoesConversao {
        AssinaturaSite = op.AssinaturaSite,
        ImagemAssinatura = op.ImagemAssinatura,
        Tecido = op.Tecido,
        Fm27 = perfil.ParaFm27
      };
      (perfil.ParaFm27 ? Fc26.ConverterFm27(origem, kit.Arquivo, opcoesFc26, true) : perfil.Final(Fc26.Converter(origem, kit.Arquivo, opcoesFc26, false, false, true).Kit))
        .SalvarPng(destino);
      return;
    }
    if (perfil.DeFm26) {
      perfil.Final(origem, corGola, modoGola).SalvarPng(destino);
      return;
    }
    var opcoes = new OpcoesConversao {
      EscurecerGola = op.EscurecerGola,
      GolaPolo = kit.Polo,
      Gola = kit.Gola,
      AssinaturaSite = op.AssinaturaSite,
      ImagemAssinatura = op.ImagemAssinatura,
      Tecido = op.Tecido,
      Fm27 = op.Fm27
    };
    var resultado = Conversor.Converter(origem, opcoes);
    perfil.Final(resultado.Kit, resultado: resultado).SalvarPng(destino);
  }

  private static ImageSource Miniatura(string caminho) {
    var imagem = new BitmapImage();
    imagem.BeginInit();
    // OnLoad reads the whole file during EndInit so it is not held open; IgnoreImageCache makes a
    // re-converted file at the same path load anew.
    imagem.CacheOption = BitmapCacheOption.OnLoad;
    imagem.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
    // Decoded at 120 pixels wide; the templates show it at 60.
    imagem.DecodePixelWidth = 120;
    imagem.UriSource = new Uri(caminho);
    imagem.EndInit();
    // Freezing makes the image read-only and usable from any thread.
    imagem.Freeze();
    return imagem;
  }

  private void AbrirPrevia_Click(object sender, RoutedEventArgs e) {
    if (sender is Button { Tag: string caminho }) {
      Ampliar(caminho);
    }
  }

  private void AmpliarMiniatura_Click(object sender, MouseButtonEventArgs e) {
    if (sender is Image { Tag: string caminho }) {
      Ampliar(caminho);
      e.Handled = true;
    }
  }

  private async void Ampliar(string caminho) {
    if (!File.Exists(caminho)) {
      return;
    }
    try {
      // A imagem ampliada é mostrada opaca.
      AmpliadaImagem.Source = await Task.Run(() => {
        var imagem = Kits.AbrirTextura(caminho);
        // Every fourth byte from index 3 is treated as alpha and set to 255: bytes 3, 7, 11 and so
        // on, one per pixel.
        for (var i = 3; i < imagem.Px.Length; i += 4) {
          imagem.Px[i] = 255;
        }
        return imagem.ParaBitmap();
      });
    } catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException or ArgumentException) {
      // A file that cannot be opened is only logged and reported; the overlay stays closed.
      LogService.Registrar($"Could not open {caminho}: {ex}");
      _status(L.T("lote.erroAbrir", Path.GetFileName(caminho), ex.Message));
      return;
    }
    AmpliadaTitulo.Text = Path.GetFileName(caminho);
    Ampliada.Visibility = Visibility.Visible;
    Focus();
  }

  private void FecharAmpliada_Click(object sender, RoutedEventArgs e) => Ampliada.Visibility = Visibility.Collapsed;

  private void AtualizarResumo() {
    ListaVazia.Visibility = _linhas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    var escolhidos = _linhas.Sum(l => l.Kits.Count);
    var semId = _linhas.Count(l => !l.Pronto);
    // Com o mapeamento ligado, nota abaixo de 0,95 pede conferência.
    var duvidosos = Mapeando ? _linhas.Count(l => l.Pronto && l.Nota < .95) : 0;
    // Collars are counted per kit: a folder row with three kits lacking a collar adds three.
    var semGola = _linhas.Sum(l => l.Kits.Count(k => k.Gola == null));
    // Each part is appended only when its count is nonzero; an empty list clears the text.
    Resumo.Text = _linhas.Count == 0 ? "" : L.T("lote.resumo", _linhas.Count, escolhidos) +
      (semId > 0 ? L.T("lote.resumoSemId", semId) : "") +
      (duvidosos > 0 ? L.T("lote.resumoConferir", duvidosos) : "") +
      (semGola > 0 ? L.T("lote.resumoSemGola", semGola) : "");
  }
}

}
