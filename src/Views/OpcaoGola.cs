/*
 * One collar model offered in the collar popup: its number, its thumbnail on the current kit and
 * whether it is the model in use. Both change after creation, so they notify the template.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace KitConverter.Views;

public sealed class OpcaoGola(int numero) : INotifyPropertyChanged
{
    public int Numero { get; } = numero;

    public ImageSource? Imagem { get => _imagem; set { _imagem = value; Avisar(); } }
    private ImageSource? _imagem;

    public bool Selecionada { get => _selecionada; set { _selecionada = value; Avisar(); } }
    private bool _selecionada;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Avisar([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
