/*
 * Asks for the collar colour of one batch row as "#RRGGBB". OK keeps the typed colour in
 * Escolhida; "Kit colour" closes with null, which means the colour the kit brings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FmKits.Localizacao;
using KitConverter.Services;

namespace KitConverter.Views;

public partial class SeletorCorWindow : Window
{
    public Cor? Escolhida { get; private set; }

    public SeletorCorWindow(Window dono, Cor? cor)
    {
        InitializeComponent();
        Owner = dono;
        Title = Loc.T("cor.titulo");
        Texto.Text = Loc.T("cor.texto");
        BotaoKit.Content = Loc.T("cor.doKit");
        BotaoCancelar.Content = Loc.T("caixa.cancelar");
        Hex.Text = cor?.ParaHex() ?? "";
        Loaded += (_, _) => Hex.Focus();
    }

    /// <summary>Six hex digits, with or without '#'; anything else gives null.</summary>
    private Cor? Lida => Hex.Text.Trim().TrimStart('#') is { Length: 6 } h && h.All(Uri.IsHexDigit) ? Cor.Hex(h) : null;

    private void Hex_TextChanged(object sender, TextChangedEventArgs e)
    {
        Amostra.Background = Lida is { } c ? new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)) : Brushes.Transparent;
        BotaoOk.IsEnabled = Lida != null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Escolhida = Lida;
        DialogResult = true;
    }

    private void DoKit_Click(object sender, RoutedEventArgs e)
    {
        Escolhida = null;
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
