/*
 * Lets the user pick the collar model of one kit in the batch. Every model of GolaModelo.Modelos
 * is offered, starting on the kit's current one, with thumbnails of the kit wearing it drawn off
 * the UI thread from one conversion of the kit, as the single view's popup does. OK or a double
 * click stores the pick in Escolhida and closes with true.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FmKits.Localizacao;
using KitConverter.Services;

namespace KitConverter.Views;

public partial class GolaWindow : Window
{
    private readonly List<OpcaoGola> _golas = GolaModelo.Modelos.Select(n => new OpcaoGola(n)).ToList();

    public int? Escolhida { get; private set; }

    public GolaWindow(Window dono, string arquivo, int? gola)
    {
        InitializeComponent();
        Owner = dono;
        Title = Loc.T("gola.titulo", Path.GetFileName(arquivo));
        BotaoCancelar.Content = Loc.T("caixa.cancelar");
        Lista.ItemsSource = _golas;
        Lista.SelectedItem = _golas.FirstOrDefault(g => g.Numero == (gola ?? 1));
        if (Lista.SelectedItem != null) Lista.ScrollIntoView(Lista.SelectedItem);
        Loaded += async (_, _) => await DesenharAsync(arquivo, gola ?? 1);
    }

    private async Task DesenharAsync(string arquivo, int gola)
    {
        Status.Text = Loc.T("ind.desenhandoGolas", 0, _golas.Count);
        try
        {
            // The kit is read as the single view reads it for the current profile.
            var p = Perfis.Atual;
            var r = await Task.Run(() =>
            {
                var kit = Kits.AbrirTextura(arquivo);
                var op = new OpcoesConversao { Gola = gola };
                return p.DeFm26 ? new ResultadoConversao(kit, default, default, kit, kit)
                    : p.DeFc26 ? Fc26.Converter(kit, arquivo, op, false, false, true)
                    : Conversor.Converter(kit, op);
            });
            int feitas = 0;
            foreach (var lote in _golas.Chunk(12))
            {
                var desenhadas = await Task.WhenAll(lote.Select(g =>
                    Task.Run(() => (Gola: g, Img: (ImageSource)Conversor.PreviaGola(r, g.Numero).ParaBitmap()))));
                foreach (var (g, img) in desenhadas) g.Imagem = img;
                feitas += desenhadas.Length;
                Status.Text = Loc.T("ind.desenhandoGolas", feitas, _golas.Count);
            }
            Status.Text = Loc.T("ind.golas", _golas.Count);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            // Without thumbnails the numbers can still be picked.
            LogService.Registrar($"Collar previews failed for {arquivo}: {ex}");
            Status.Text = Loc.T("ind.erroAbrir");
        }
    }

    private void Lista_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Lista.SelectedItem is not OpcaoGola g) return;
        Escolhida = g.Numero;
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
