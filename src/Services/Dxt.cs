/*
 * Decodes block-compressed colour data one 4×4 block at a time in row order: DXT3 and DXT5 blocks
 * first fill a 16-entry alpha array from their leading 8 bytes, then every type decodes the same
 * 8-byte colour part through Paleta and Rgb565, and a buffer that runs short stops decoding with
 * the remaining pixels untouched.
 */
namespace KitConverter.Services;

public static class Dxt
{
    public enum Tipo { Dxt1, Dxt3, Dxt5 }

    public static Imagem Decodificar(byte[] d, int w, int h, Tipo tipo)
    {
        var img = new Imagem(w, h);
        int bloco = tipo == Tipo.Dxt1 ? 8 : 16, blocosX = (w + 3) / 4, blocosY = (h + 3) / 4;
        Span<byte> alfa = stackalloc byte[16];

        for (int by = 0; by < blocosY; by++)
            for (int bx = 0; bx < blocosX; bx++)
            {
                int off = (by * blocosX + bx) * bloco;
                if (off + bloco > d.Length) return img;
                alfa.Fill(255);

                if (tipo == Tipo.Dxt3)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        // Two 4-bit alphas per byte, low nibble first; multiplying by 17 spreads
                        // 0–15 over 0–255 (15 × 17 = 255).
                        int nib = (d[off + i / 2] >> ((i % 2) * 4)) & 0xF;
                        alfa[i] = (byte)(nib * 17);
                    }
                    off += 8;
                }
                else if (tipo == Tipo.Dxt5)
                {
                    AlfaDxt5(d, off, alfa);
                    off += 8;
                }

                int c0 = d[off] | (d[off + 1] << 8), c1 = d[off + 2] | (d[off + 3] << 8);
                int[] paleta = Paleta(c0, c1, tipo == Tipo.Dxt1, out bool transparente3);
                uint indices = BitConverter.ToUInt32(d, off + 4);

                for (int i = 0; i < 16; i++)
                {
                    int x = bx * 4 + i % 4, y = by * 4 + i / 4;
                    if (x >= w || y >= h) continue;
                    int idx = (int)((indices >> (i * 2)) & 3);
                    int p = paleta[idx];
                    // Index 3 is fully transparent only in the three-colour DXT1 mode; otherwise
                    // alpha comes from the alpha part or stays 255.
                    byte a = transparente3 && idx == 3 ? (byte)0 : alfa[i];
                    img.Set(x, y, new Cor((byte)(p >> 16), (byte)(p >> 8), (byte)p, a));
                }
            }
        return img;
    }

    private static int[] Paleta(int c0, int c1, bool dxt1, out bool transparente3)
    {
        int RGB(int r, int g, int b) => (r << 16) | (g << 8) | b;
        var (r0, g0, b0) = Rgb565(c0);
        var (r1, g1, b1) = Rgb565(c1);
        transparente3 = false;

        // The endpoints are compared as raw 16-bit values, before expansion; DXT3 and DXT5 always
        // take the four-colour mode.
        if (c0 > c1 || !dxt1)
            return
            [
                RGB(r0, g0, b0), RGB(r1, g1, b1),
                RGB((2 * r0 + r1) / 3, (2 * g0 + g1) / 3, (2 * b0 + b1) / 3),
                RGB((r0 + 2 * r1) / 3, (g0 + 2 * g1) / 3, (b0 + 2 * b1) / 3),
            ];

        transparente3 = true;
        return [RGB(r0, g0, b0), RGB(r1, g1, b1), RGB((r0 + r1) / 2, (g0 + g1) / 2, (b0 + b1) / 2), 0];
    }

    private static (int r, int g, int b) Rgb565(int c)
    {
        int r = (c >> 11) & 31, g = (c >> 5) & 63, b = c & 31;
        // The top bits are repeated into the low end so full scale reaches 255: red 31 gives 248 |
        // 7 = 255.
        return ((r << 3) | (r >> 2), (g << 2) | (g >> 4), (b << 3) | (b >> 2));
    }

    private static void AlfaDxt5(byte[] d, int o, Span<byte> alfa)
    {
        int a0 = d[o], a1 = d[o + 1];
        Span<int> tabela = stackalloc int[8];
        tabela[0] = a0; tabela[1] = a1;
        // With a0 > a1 six values are interpolated, e.g. a0 = 200 and a1 = 100 give 1300 / 7 = 185
        // at index 2; otherwise four values plus a fixed 0 and 255.
        if (a0 > a1)
        {
            for (int i = 1; i < 7; i++) tabela[i + 1] = ((7 - i) * a0 + i * a1) / 7;
        }
        else
        {
            for (int i = 1; i < 5; i++) tabela[i + 1] = ((5 - i) * a0 + i * a1) / 5;
            tabela[6] = 0; tabela[7] = 255;
        }

        ulong bits = 0;
        // The six bytes after the endpoints form a 48-bit little-endian field of sixteen 3-bit
        // indices.
        for (int i = 0; i < 6; i++) bits |= (ulong)d[o + 2 + i] << (8 * i);
        for (int i = 0; i < 16; i++)
            alfa[i] = (byte)tabela[(int)((bits >> (3 * i)) & 7)];
    }
}
