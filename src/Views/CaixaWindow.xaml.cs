/*
 * Replaces the system message box with a borderless themed dialog that Aviso and Confirmar build
 * through the private constructor and show modally, with Confirmar also showing the Cancel button.
 * Only OK returns true; the ✕ button, Esc and Cancel all close with false.
 */
using FmKits.Localizacao;
using System.Windows;
using System.Windows.Input;

namespace KitConverter.Views;

/// <summary>
/// Substitui o <see cref="MessageBox"/> do Windows.
/// </summary>
public partial class CaixaWindow : Window
{
    private CaixaWindow(Window? dono, string titulo, string texto, string ok, bool confirmar)
    {
        InitializeComponent();
        // WPF throws when Owner is set to a window that was never shown, hence the visibility
        // check.
        if (dono is { IsVisible: true }) Owner = dono;   // sem dono (menu inicial) a caixa abre solta, centralizada

        Titulo.Text = titulo.ToUpper(Loc.Cultura);
        Texto.Text = texto;
        BotaoOk.Content = ok;
        BotaoCancelar.Visibility = confirmar ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Aviso com OK.</summary>
    public static void Aviso(Window? dono, string titulo, string texto)
        => new CaixaWindow(dono, titulo, texto, "OK", false).ShowDialog();

    /// <summary>Pergunta com OK/Cancelar. <c>true</c> se o torcedor confirmar.</summary>
    public static bool Confirmar(Window? dono, string titulo, string texto, string? ok = null)
        => new CaixaWindow(dono, titulo, texto, ok ?? Loc.T("caixa.confirmar"), true).ShowDialog() == true;

    private void BarraTitulo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Needed because WindowStyle is None; DragMove throws unless the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // Esc fecha a caixa, como o botão de fechar.
    private void Janela_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DialogResult = false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
