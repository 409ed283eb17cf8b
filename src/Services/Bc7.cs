/*
 * Decodes BC7 block-compressed texture data (FTEX format 11) through the BCnEncoder.Net package,
 * whose RGBA pixels are copied into the BGRA buffer of an Imagem.
 */
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace KitConverter.Services;

public static class Bc7
{
    public static Imagem Decodificar(byte[] dados, int w, int h)
    {
        // Data that runs short is padded with zero blocks, which decode to transparent black,
        // as the untouched pixels of a short DXT buffer stay.
        int tamanho = (w + 3) / 4 * ((h + 3) / 4) * 16;
        if (dados.Length < tamanho) Array.Resize(ref dados, tamanho);
        ColorRgba32[] rgba = new BcDecoder().DecodeRaw(dados, w, h, CompressionFormat.Bc7);
        var img = new Imagem(w, h);
        for (int i = 0; i < rgba.Length; i++)
        {
            img.Px[i * 4] = rgba[i].b;
            img.Px[i * 4 + 1] = rgba[i].g;
            img.Px[i * 4 + 2] = rgba[i].r;
            img.Px[i * 4 + 3] = rgba[i].a;
        }
        return img;
    }
}
