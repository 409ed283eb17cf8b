/*
 * Holds a BGRA32 pixel buffer and moves it in and out of WPF bitmaps. Loading converts any decoded
 * frame to Bgra32, while LerRgb48 instead returns raw 16-bit RGB for data lattices. Saving wraps
 * the buffer in a frozen BitmapSource for the PNG encoder. Get and Set swap between the buffer's
 * B, G, R, A byte order and Cor's R, G, B, A fields, and Redimensionar chooses between block
 * averaging and bilinear sampling.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KitConverter.Services;

/// <summary>Bitmap mutável BGRA 32 bits linha a linha, sem premultiplicação.</summary>
public sealed class Imagem(int largura, int altura)
{
    public int Largura { get; } = largura;
    public int Altura { get; } = altura;
    /// <summary>
    /// Four bytes per pixel, rows packed without padding, so the stride is Largura·4.
    /// </summary>
    public byte[] Px { get; } = new byte[largura * altura * 4];

    public Imagem Copia()
    {
        var r = new Imagem(Largura, Altura);
        Buffer.BlockCopy(Px, 0, r.Px, 0, Px.Length);
        return r;
    }

    public Cor Get(int x, int y)
    {
        // There is no bounds check beyond the array's own, so x and y must lie inside the image.
        int i = (y * Largura + x) * 4;
        return new(Px[i + 2], Px[i + 1], Px[i], Px[i + 3]);
    }

    public void Set(int x, int y, Cor c)
    {
        int i = (y * Largura + x) * 4;
        Px[i] = c.B; Px[i + 1] = c.G; Px[i + 2] = c.R; Px[i + 3] = c.A;
    }

    /// <summary>Redução por média de blocos quando o tamanho divide exatamente;
    /// nos demais casos, amostragem bilinear.</summary>
    public Imagem Redimensionar(int largura, int altura)
    {
        // Block averaging applies only when shrinking by whole factors on both axes; for example,
        // 2048→1024 gives 2×2 blocks of area 4. Each of the four bytes is averaged on its own and
        // the result truncated, so the byte order is kept.
        if (Largura % largura == 0 && Altura % altura == 0 && Largura > largura)
        {
            int rx = Largura / largura, ry = Altura / altura, area = rx * ry;
            var r = new Imagem(largura, altura);
            for (int y = 0; y < altura; y++)
                for (int x = 0; x < largura; x++)
                {
                    int sr = 0, sg = 0, sb = 0, sa = 0;
                    for (int j = 0; j < ry; j++)
                        for (int i = 0; i < rx; i++)
                        {
                            int k = ((y * ry + j) * Largura + x * rx + i) * 4;
                            sb += Px[k]; sg += Px[k + 1]; sr += Px[k + 2]; sa += Px[k + 3];
                        }
                    var o = (y * largura + x) * 4;
                    r.Px[o] = (byte)(sb / area); r.Px[o + 1] = (byte)(sg / area);
                    r.Px[o + 2] = (byte)(sr / area); r.Px[o + 3] = (byte)(sa / area);
                }
            return r;
        }
        var resultado = new Imagem(largura, altura);
        // Pixel centres stay aligned: target x maps to (x + 0.5)·ex − 0.5. Upscaling 1024→2048
        // gives ex = 0.5, so x = 0 samples source position −0.25.
        double ex = (double)Largura / largura, ey = (double)Altura / altura;
        for (int y = 0; y < altura; y++)
            for (int x = 0; x < largura; x++)
                resultado.Set(x, y, Amostrar.Bilinear(this, (x + 0.5) * ex - 0.5, (y + 0.5) * ey - 0.5));
        return resultado;
    }

    public static Imagem Abrir(string caminho)
    {
        using var s = File.OpenRead(caminho);
        // OnLoad decodes the frame fully here, so the stream can be closed when the method
        // returns.
        return De(BitmapFrame.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
    }

    public static Imagem LerPng(Stream s, bool preservarFormato = true) =>
        De(BitmapFrame.Create(s, preservarFormato ? BitmapCreateOptions.PreservePixelFormat : BitmapCreateOptions.None,
                              BitmapCacheOption.OnLoad));

    /// <summary>Lê uma imagem convertida para RGB48 (16 bits por canal) e devolve
    /// os canais RGB linha a linha.</summary>
    public static (ushort[] Rgb, int W, int H) LerRgb48(Stream s)
    {
        var bmp = new FormatConvertedBitmap(
            BitmapFrame.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad),
            PixelFormats.Rgb48, null, 0);
        var px = new ushort[bmp.PixelWidth * bmp.PixelHeight * 3];
        // The stride is width·6 bytes, three 16-bit channels per pixel.
        bmp.CopyPixels(px, bmp.PixelWidth * 6, 0);
        return (px, bmp.PixelWidth, bmp.PixelHeight);
    }

    public static Imagem De(BitmapSource fonte)
    {
        var b = new FormatConvertedBitmap(fonte, PixelFormats.Bgra32, null, 0);
        var im = new Imagem(b.PixelWidth, b.PixelHeight);
        b.CopyPixels(im.Px, im.Largura * 4, 0);
        return im;
    }

    public BitmapSource ParaBitmap()
    {
        var b = BitmapSource.Create(Largura, Altura, 96, 96, PixelFormats.Bgra32, null, Px, Largura * 4);
        // Frozen so the bitmap can be used from other threads.
        b.Freeze();
        return b;
    }

    public void SalvarPng(string caminho)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(ParaBitmap()));
        using var s = File.Create(caminho);
        enc.Save(s);
    }
}
