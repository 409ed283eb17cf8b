/*
 * Decodes BC7 block-compressed texture data (FTEX format 11) through the BCnEncoder.Net package.
 */
namespace KitConverter.Services;

public static class Bc7
{
    public static Imagem Decodificar(byte[] dados, int w, int h) => throw new NotImplementedException();
}
