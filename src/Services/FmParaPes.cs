/*
 * Converts an FM26 or FM27 kit into the PES 2021 layout. (Declarations only until the FmParaPes
 * issue lands.)
 */
namespace KitConverter.Services;

public static class FmParaPes
{
    public static Imagem Converter(Imagem kit, Cor? corGola, ModoGola modoGola, bool fm27) => throw new NotImplementedException();
    public static Cor CorAutomaticaDaGola(Imagem kit, bool fm27) => throw new NotImplementedException();
}
