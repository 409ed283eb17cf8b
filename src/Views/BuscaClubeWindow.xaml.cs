/*
 * Lets the user pick a club by name or number: the list opens with up to 15 suggestions from the
 * country and folder name, and each keystroke replaces it with a fresh search run off the UI
 * thread. A newer keystroke cancels the older search through the shared token source. OK or a
 * double-click stores the selected club in Escolhido and closes with true.
 */
using FmKits.Localizacao;
using KitConverter.Services;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KitConverter.Views;

/// <summary>
/// Caixa do "não encontrei — digite o ID à mão". Busca por nome ou número do clube.
/// </summary>
public partial class BuscaClubeWindow : Window
{
    private readonly Clubes _clubes;
    private readonly List<Sugestao> _sugestoes;
    private CancellationTokenSource? _busca;   // cancela a busca anterior conforme digita

    public ClubeFm? Escolhido { get; private set; }

    /// <param name="pais">Pasta do país no repositório (ex.: "BRAZIL") — ajuda a ordenar as sugestões.</param>
    /// <param name="nomePasta">O que o arquivo traz (ex.: "Fortaleza").</param>
    public BuscaClubeWindow(Window? dono, Clubes clubes, string? pais, string nomePasta)
    {
        InitializeComponent();
        Owner = dono;
        _clubes = clubes;

        Origem.Text = Loc.T("busca.origem", pais, nomePasta);

        _sugestoes = clubes.Sugerir(pais, nomePasta, 15);
        Resultados.ItemsSource = _sugestoes;
        if (_sugestoes.Count > 0) Resultados.SelectedIndex = 0;

        Loaded += (_, _) =>
        {
            Busca.Focus();
        };
    }

    private async void Busca_TextChanged(object sender, TextChangedEventArgs e)
    {
        _busca?.Cancel();
        var cts = _busca = new CancellationTokenSource();
        var tok = cts.Token;

        var t = Busca.Text.Trim();
        if (t.Length == 0) { Resultados.ItemsSource = _sugestoes; return; }
        // A lone non-digit shows an empty list, while a lone digit still searches: "a" clears the
        // list, but "7" goes on.
        if (t.Length < 2 && !t.All(char.IsDigit)) { Resultados.ItemsSource = new List<Sugestao>(); return; }

        // Debounce of 60 ms for numbers and 140 ms for text; a keystroke inside that wait cancels
        // it and this call returns.
        try { await Task.Delay(t.All(char.IsDigit) ? 60 : 140, tok); } catch (TaskCanceledException) { return; }
        // The continuation turns a cancelled or failed search into null, so no exception escapes
        // this async void handler.
        var res = await Task.Run(() => _clubes.Buscar(t, 60), tok).ContinueWith(x => x.IsCompletedSuccessfully ? x.Result : null, TaskScheduler.Default);
        // Drops results once a newer keystroke has started its own search.
        if (tok.IsCancellationRequested || res == null) return;

        // Nada achou e o torcedor já digitou o ID inteiro: oferece ele como a escolha (casos de o clube existir na sua
        // versão da base local mas não na minha). Só quando já tem 4+ dígitos — no 1º dígito atrapalha.
        if (t.All(char.IsDigit) && t.Length >= 4 && !res.Any(s => s.Clube.Id == t))
            res.Insert(0, new Sugestao(new ClubeFm(t, Loc.T("busca.idManual", t), "", "", int.MaxValue), 1));

        Resultados.ItemsSource = res;
        if (res.Count > 0) Resultados.SelectedIndex = 0;
    }

    private void Busca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Arrow keys move the list selection while focus stays in the text box; marking the key
        // handled keeps the caret still.
        if (e.Key == Key.Down && Resultados.SelectedIndex < Resultados.Items.Count - 1) { Resultados.SelectedIndex++; e.Handled = true; }
        else if (e.Key == Key.Up && Resultados.SelectedIndex > 0) { Resultados.SelectedIndex--; e.Handled = true; }
        if (e.Handled) Resultados.ScrollIntoView(Resultados.SelectedItem);
    }

    private void Resultados_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, OK does nothing and the dialog stays open.
        if (Resultados.SelectedItem is not Sugestao s) return;
        Escolhido = s.Clube;
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
