/*
 * Converts EA FC 26 kit textures. (Declarations only until the Fc26 issue lands.)
 */
namespace KitConverter.Services;

public static class Fc26
{
    public static ResultadoConversao Converter(Imagem camisa, string arquivo, OpcoesConversao op, bool a, bool b, bool c) => throw new NotImplementedException();
    public static Imagem ConverterFm27(Imagem camisa, string arquivo, OpcoesConversao op, bool a) => throw new NotImplementedException();
    public static Imagem ParaPes(Imagem camisa) => throw new NotImplementedException();
    public static void Completar(Imagem kit, Imagem? calcao, Imagem? meiao, bool a) => throw new NotImplementedException();
}
