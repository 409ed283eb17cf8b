/*
 * Decodes BC7 block-compressed texture data (FTEX format 11) through the BCnEncoder.Net package,
 * whose RGBA pixels are copied into the BGRA buffer of an Imagem.
 */
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace KitConverter.Services;

public static class Bc7
{
    /// <summary>
    /// Blocks run in row order, 16 bytes each. As with DXT, data that runs short leaves the pixels
    /// of the missing blocks untouched (transparent black).
    /// </summary>
    public static Imagem Decodificar(byte[] dados, int w, int h)
    {
        int blocosX = (w + 3) / 4, blocos = dados.Length / 16;
        // The package wants every block, so missing ones are padded and their pixels skipped.
        if (blocos < blocosX * ((h + 3) / 4)) Array.Resize(ref dados, blocosX * ((h + 3) / 4) * 16);
        ColorRgba32[] rgba = new BcDecoder().DecodeRaw(dados, w, h, CompressionFormat.Bc7);
        var img = new Imagem(w, h);
        for (int i = 0; i < rgba.Length; i++)
        {
            if ((i / w / 4) * blocosX + (i % w) / 4 >= blocos) continue;
            img.Px[i * 4] = rgba[i].b;
            img.Px[i * 4 + 1] = rgba[i].g;
            img.Px[i * 4 + 2] = rgba[i].r;
            img.Px[i * 4 + 3] = rgba[i].a;
        }
        return img;
    }
}
