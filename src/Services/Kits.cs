/*
 * Opens a kit texture from disk: .ftex containers through Ftex, every other file through the
 * image decoder of Imagem.
 */
namespace KitConverter.Services;

public static class Kits
{
    public static Imagem AbrirTextura(string caminho) =>
        Path.GetExtension(caminho).Equals(".ftex", StringComparison.OrdinalIgnoreCase)
            ? Ftex.Abrir(caminho)
            : Imagem.Abrir(caminho);
}
