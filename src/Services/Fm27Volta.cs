/*
 * The way back from the FM27 layout to the FM26 layout. (Declaration only until the FmParaPes
 * issue lands.)
 */
namespace KitConverter.Services;

public static partial class Fm27
{
    public static Imagem ParaFm26(Imagem fm27) => throw new NotImplementedException();
}
