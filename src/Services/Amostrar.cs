/*
 * Samples an image between pixels. Whole coordinates are pixel centres, so (0, 0) is the centre
 * of the first pixel, and every lookup is clamped to the image, which repeats the edge pixels
 * outward. Bilinear blends the four nearest pixels; Bicubica the sixteen nearest with a
 * Catmull-Rom kernel, clamped to the byte range. All four channels are sampled alike.
 */
namespace KitConverter.Services;

public static class Amostrar
{
    public static Cor Bilinear(Imagem img, double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        Span<double> s = stackalloc double[4];
        for (int dy = 0; dy < 2; dy++)
            for (int dx = 0; dx < 2; dx++)
            {
                double w = (dx == 0 ? 1 - fx : fx) * (dy == 0 ? 1 - fy : fy);
                if (w == 0) continue;
                var c = Pixel(img, x0 + dx, y0 + dy);
                s[0] += w * c.R; s[1] += w * c.G; s[2] += w * c.B; s[3] += w * c.A;
            }
        return new Cor(Byte(s[0]), Byte(s[1]), Byte(s[2]), Byte(s[3]));
    }

    public static Cor Bicubica(Imagem img, double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        Span<double> wx = stackalloc double[4];
        Span<double> wy = stackalloc double[4];
        Pesos(fx, wx);
        Pesos(fy, wy);
        Span<double> s = stackalloc double[4];
        for (int j = 0; j < 4; j++)
            for (int i = 0; i < 4; i++)
            {
                double w = wx[i] * wy[j];
                if (w == 0) continue;
                var c = Pixel(img, x0 - 1 + i, y0 - 1 + j);
                s[0] += w * c.R; s[1] += w * c.G; s[2] += w * c.B; s[3] += w * c.A;
            }
        return new Cor(Byte(s[0]), Byte(s[1]), Byte(s[2]), Byte(s[3]));
    }

    /// <summary>
    /// Catmull-Rom weights of the four taps at −1, 0, 1 and 2 for a fraction t; they sum to 1,
    /// and t = 0 gives (0, 1, 0, 0).
    /// </summary>
    private static void Pesos(double t, Span<double> w)
    {
        double t2 = t * t, t3 = t2 * t;
        w[0] = 0.5 * (-t3 + 2 * t2 - t);
        w[1] = 0.5 * (3 * t3 - 5 * t2 + 2);
        w[2] = 0.5 * (-3 * t3 + 4 * t2 + t);
        w[3] = 0.5 * (t3 - t2);
    }

    private static Cor Pixel(Imagem img, int x, int y) =>
        img.Get(Math.Clamp(x, 0, img.Largura - 1), Math.Clamp(y, 0, img.Altura - 1));

    private static byte Byte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
