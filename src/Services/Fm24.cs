/*
 * Converts between the FM24 and FM26 layouts. (Declarations only until the Fm24 issue lands.)
 */
namespace KitConverter.Services;

public static class Fm24
{
    public static Imagem ParaFm26(Imagem fm24, bool a) => throw new NotImplementedException();
    public static Imagem DeFm26(Imagem fm26) => throw new NotImplementedException();
}
