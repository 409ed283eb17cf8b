/*
 * The main window holds the single-file and batch views and lets the user pick a profile as a
 * source and a target game, saving that choice in Configuracao. It also shows an update banner and
 * drives the download and install. The constructor fills both combo boxes before it subscribes
 * their handlers. IniciarAsync runs once the window has loaded. It loads the club list, checks for
 * updates or shows the "updated" notice, and then opens any files or folders passed on the command
 * line. When KC_CAPTURA is set, the window opens off screen, saves screenshots and then closes
 * itself.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Net.Http;
using KitConverter.Services;
using KitConverter.Views;
using System.Windows.Controls;
using FmKits.Localizacao;

namespace KitConverter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One club list is shared by both views and loaded once in IniciarAsync.
        /// </summary>
        private readonly Clubes _clubes = new();
        /// <summary>
        /// Stays null until a check finds an update, and Atualizar_Click does nothing while it is
        /// null.
        /// </summary>
        private AtualizacaoService.InfoAtualizacao? _atualizacao;
        /// <summary>
        /// Stops a second download from starting while one is running. It is reset only in the
        /// handled-failure branch, because success shuts the app down.
        /// </summary>
        private bool _atualizando;

        public MainWindow()
        {
            InitializeComponent();
            JanelaMaximizada.Corrigir(this);
            // Dimensiona pelo tamanho do monitor também no primeiro uso — o XAML pede mais que a tela pequena.
            var area = SystemParameters.WorkArea;
            // For example, the 1280×860 size from the XAML on a 1366×728 work area keeps a width
            // of 1280 and shrinks the height to 708.
            Width = Math.Min(Width, area.Width - 20);
            Height = Math.Min(Height, area.Height - 20);
            TextoVersao.Text = "v" + AtualizacaoService.TextoVersaoAtual;
            // Clearing first replaces the contents of the static set with the saved list instead
            // of adding to whatever it already held.
            KitPes.GolasPolo.Clear();
            KitPes.GolasPolo.UnionWith(Configuracao.Atual.GolasPolo);

            Origem.ItemsSource = Perfis.Origens;
            Origem.SelectedItem = Perfis.Atual.OrigemCurta;
            Destino.ItemsSource = Perfis.Destinos(Perfis.Atual.OrigemCurta).Select(p => p.DestinoCurto).ToList();
            Destino.SelectedItem = Perfis.Atual.DestinoCurto;
            // Subscribing only now keeps the initial SelectedItem assignments above from saving
            // the profile or refreshing the views.
            Origem.SelectionChanged += Origem_SelectionChanged;
            Destino.SelectionChanged += Perfil_SelectionChanged;
            AjustarAbas();

            // Both views get the same club list and the same status callback, so messages from
            // either one appear in the shared status bar.
            Individual.Iniciar(_clubes, Definir);
            Lote.Iniciar(_clubes, Definir);
            Loaded += async (_, _) => await IniciarAsync();

            // Captura
            if (Environment.GetEnvironmentVariable("KC_CAPTURA") != null)
            {
                // Manual placement is needed because CenterScreen would override Left and Top. The
                // value -5000 keeps the window off the visible screen.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = -5000; Top = 0;
            }
        }

        private async Task CapturarAsync(string saida)
        {
            // Waits 9 seconds before switching the tab and source, then another 500 ms before
            // rendering, so that loading and layout have time to finish.
            await Task.Delay(9000);
            if (Environment.GetEnvironmentVariable("KC_ABA") == "lote")
                AbaLote.IsChecked = true;
            if (Environment.GetEnvironmentVariable("KC_ORIGEM") is { } og)
                Origem.SelectedItem = og;
            await Task.Delay(500);
            TirarFoto((FrameworkElement)Content, saida);
            if (Environment.GetEnvironmentVariable("KC_SAIDA") is { } sv)
                Individual.SalvarFinal(sv);
            // When the popup has content, it is opened and saved to a second file. For example,
            // "shot.png" also produces "shot_golas.png".
            if (Individual.PopupGolas.Child is FrameworkElement golas)
            {
                Individual.PopupGolas.IsOpen = true;
                await Task.Delay(800);
                TirarFoto(golas, Path.ChangeExtension(saida, null) + "_golas.png");
            }
            Close();
        }

        private async Task IniciarAsync()
        {
            Definir(Loc.T("main.carregandoClubes"));
            InfoClubes.Text = await _clubes.CarregarAsync();
            Definir(Loc.T("main.pronto"));

            // The update check is fire-and-forget, so the command-line arguments below are handled
            // without waiting for the network.
            if (Environment.GetCommandLineArgs().Contains("--atualizado")) MostrarAtualizado();
            else _ = VerificarAtualizacaoAsync();

            // An existing file opens in the single-file view, and an existing folder goes to the
            // batch view. Any other argument is ignored.
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1).Where(a => a != "--atualizado"))
            {
                if (File.Exists(arg)) await Individual.AbrirAsync(arg);
                else if (Directory.Exists(arg) && AbaLote.IsEnabled)
                {
                    AbaLote.IsChecked = true;
                    Lote.Adicionar(arg);
                }
            }

            if (Environment.GetEnvironmentVariable("KC_CAPTURA") is { } cap)
                await CapturarAsync(cap);
        }

        private void Aba_Checked(object sender, RoutedEventArgs e)
        {
            if (Individual == null || Lote == null) return; // primeiro clique ocorre durante InitializeComponent
            var lote = AbaLote.IsChecked == true;
            Individual.Visibility = lote ? Visibility.Collapsed : Visibility.Visible;
            Lote.Visibility = lote ? Visibility.Visible : Visibility.Collapsed;
            // Only the view that becomes visible is reloaded.
            if (lote) Lote.Recarregar(); else Individual.Recarregar();
        }

        private void Origem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Origem.SelectedItem is not string o) return;
            var nomes = Perfis.Destinos(o).Select(p => p.DestinoCurto).ToList();
            var atual = Destino.SelectedItem as string;
            Destino.ItemsSource = nomes;
            Destino.SelectedItem = nomes.Contains(atual) ? atual : nomes[0];
            // When the target text stays the same, Destino raises no change event, so this call
            // applies the new source. If the event did fire, the id check makes the repeated call
            // do nothing.
            Perfil_SelectionChanged(sender, e);
        }

        private void Perfil_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Origem.SelectedItem is not string o || Destino.SelectedItem is not string d) return;
            // First cannot miss here, because d was taken from this same Destinos(o) list.
            var p = Perfis.Destinos(o).First(x => x.DestinoCurto == d);
            // Leaving early when nothing changed avoids rewriting the settings and reloading both
            // views.
            if (p.Id == Configuracao.Atual.Perfil) return;
            Configuracao.Atual.Perfil = p.Id;
            Configuracao.Atual.Salvar();
            AjustarAbas();
            Individual?.AtualizarPerfil();
            Lote?.AtualizarPerfil();
        }

        private void AjustarAbas()
        {
            // Lote disponível em todo domínio.
            AbaLote.IsEnabled = true;
            AbaLote.Opacity = 1;
        }

        private void Definir(string texto) => Status.Text = texto;

        // ----- Atualização -----
        private async Task VerificarAtualizacaoAsync()
        {
            var info = await AtualizacaoService.VerificarAsync();
            _atualizacao = info;
            if (info == null) return;
            TituloAtualizacao.Text = FmKits.Localizacao.Loc.T("upd.tituloVersao", info.Versao);
            // Notes replace the generic text only when they are not empty. The tooltip shows them
            // in full, since the text block trims with an ellipsis.
            TextoAtualizacao.Text = info.Notas.Length > 0 ? info.Notas : Loc.T("upd.texto", AtualizacaoService.TextoVersaoAtual);
            TextoAtualizacao.ToolTip = info.Notas.Length > 0 ? info.Notas : null;
            // The label follows PodeSeAtualizar. When it is false, Atualizar_Click just opens
            // info.Url instead of downloading.
            BotaoAtualizar.Content = AtualizacaoService.PodeSeAtualizar ? Loc.T("upd.agora") : Loc.T("upd.baixar");
            BannerAtualizacao.Visibility = Visibility.Visible;
        }

        private void MostrarAtualizado()
        {
            // ApplicationIdle delays the release-notes dialog until the window has finished its
            // startup work.
            Dispatcher.BeginInvoke(new Action(() => Novidades.MostrarSePreciso((titulo, texto) => CaixaWindow.Aviso(this, titulo, texto))), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Reuses the update banner as an "up to date" notice. It changes the colours and
            // glyph, hides the update button and turns "later" into "close".
            BannerAtualizacao.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(12, 36, 22));
            CirculoAtualizacao.Background = BannerAtualizacao.BorderBrush =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128));
            GlifoAtualizacao.Text = "\uE73E";
            TituloAtualizacao.Text = Loc.T("upd.atualizado", AtualizacaoService.TextoVersaoAtual);
            TextoAtualizacao.Text = Loc.T("upd.ultima");
            BotaoAtualizar.Visibility = Visibility.Collapsed;
            BotaoDepois.Content = Loc.T("upd.fechar");
            BannerAtualizacao.Visibility = Visibility.Visible;
        }

        private void Depois_Click(object sender, RoutedEventArgs e) =>
            BannerAtualizacao.Visibility = Visibility.Collapsed;

        private async void Atualizar_Click(object sender, RoutedEventArgs e)
        {
            var info = _atualizacao;
            if (info == null || _atualizando) return;
            if (!AtualizacaoService.PodeSeAtualizar) { AbrirLink(info.Url); return; }

            // Locks the banner for the whole download. Hiding BotaoDepois stops the user from
            // dismissing it halfway through.
            _atualizando = true;
            BotaoAtualizar.IsEnabled = false;
            BotaoDepois.Visibility = Visibility.Collapsed;
            ProgressoAtualizacao.Value = 0;
            ProgressoAtualizacao.Visibility = Visibility.Visible;
            TextoAtualizacao.Text = Loc.T("upd.baixando");
            try
            {
                // The Progress instance is created on the UI thread, so its callback can set the
                // controls directly. p runs from 0 to 1, so it is scaled to the bar's 0–100
                // range.
                await AtualizacaoService.BaixarAsync(info,
                    new Progress<double>(p => { ProgressoAtualizacao.Value = p * 100; TextoAtualizacao.Text = Loc.T("upd.baixandoP", p); }));
                TextoAtualizacao.Text = Loc.T("upd.instalando");
                AtualizacaoService.InstalarEReabrir();
                // Shutdown runs only after InstalarEReabrir has returned without throwing.
                Application.Current.Shutdown();
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or InvalidDataException or TaskCanceledException
                                       or System.ComponentModel.Win32Exception)
            {
                // Only the exception types listed above reach this branch. It restores the banner
                // so the user can retry.
                _atualizando = false;
                BotaoAtualizar.IsEnabled = true;
                BotaoDepois.Visibility = Visibility.Visible;
                ProgressoAtualizacao.Visibility = Visibility.Collapsed;
                TextoAtualizacao.Text = Loc.T("upd.naoTerminou");
                // An InvalidDataException gets its own message, with no error text and no browser
                // link.
                if (ex is InvalidDataException)
                {
                    CaixaWindow.Aviso(this, Loc.T("upd.falhou"), Loc.T("upd.seguranca"));
                    return;
                }
                var detalhe = ex is UnauthorizedAccessException ? Loc.T("upd.semPermissao") : Loc.T("upd.erro", ex.Message);
                CaixaWindow.Aviso(this, Loc.T("upd.falhou"), detalhe + $"\n\n" + Loc.T("upd.navegador", info.Url));
            }
        }

        /// <summary>
        /// Marking the event as handled stops the outer header panel's Pagina_Click, which checks
        /// e.Handled, from also opening the tool page when the bubbling click reaches it.
        /// </summary>
        private void Site_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; AbrirLink(UrlSite); }
        private const string UrlSite = "https://kit-tools.example/";
        private const string UrlPagina = "https://kit-tools.example/tools/kit-converter";
        private void Pagina_Click(object sender, MouseButtonEventArgs e) { if (!e.Handled) AbrirLink(UrlPagina); }
        private void Apoio_Click(object sender, RoutedEventArgs e) => AbrirLink("https://buymeacoffee.com/exampleauthor");
        private void Patreon_Click(object sender, RoutedEventArgs e) => AbrirLink("https://www.patreon.com/cw/ExampleAuthor");
        private void Twitter_Click(object sender, MouseButtonEventArgs e) => AbrirLink("https://x.com/exampleauthor");
        private void XObretix_Click(object sender, MouseButtonEventArgs e) => AbrirLink("https://x.com/examplestudio");

        /// <summary>
        /// UseShellExecute must be true so that the URL is opened by the system's default handler
        /// rather than started as an executable.
        /// </summary>
        private static void AbrirLink(string url)
        {
            // Nunca derruba a janela principal por causa de um link quebrado ou de um navegador ausente.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }

        // Barra customizada de janela
        private void Minimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Toggles between maximized and normal.
        /// </summary>
        private void Maximizar_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
        internal static void TirarFoto(FrameworkElement v, string arquivo)
        {
            // The sizes are truncated to whole pixels at 96 DPI, so one pixel equals one
            // device-independent unit. An element that has not been laid out has zero size.
            var bmp = new RenderTargetBitmap((int)v.ActualWidth, (int)v.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(v);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites any existing file at that path.
            using var fs = File.Create(arquivo);
            enc.Save(fs);
        }
    }
}
