/*
 * Converts a PES 2021 kit texture into the FM26 layout. (Declarations only until the Conversor
 * issue lands.)
 */
namespace KitConverter.Services;

public static class Conversor
{
    public static ResultadoConversao Converter(Imagem pes, OpcoesConversao op) => throw new NotImplementedException();
    public static Imagem PreviaGola(ResultadoConversao r, int modelo) => throw new NotImplementedException();
    public static Imagem TrocarGola(ResultadoConversao r, int modelo, bool polo) => throw new NotImplementedException();
    public static Imagem FaixaPadrao => throw new NotImplementedException();
    public static Imagem FaixaPadraoPrevia => throw new NotImplementedException();
    public static readonly Lazy<Imagem> FaixaAntiga = new(() => throw new NotImplementedException());
    public static Imagem Recurso(string nome) => throw new NotImplementedException();

    /// <summary>
    /// The dominant colour of the rectangle x0..x1 × y0..y1 (ends excluded, clipped to the image):
    /// pixels are grouped with 4 bits per channel, transparent ones left out, and the mean colour
    /// of the fullest group is returned, opaque. A rectangle with no opaque pixel gives mid grey.
    /// </summary>
    public static Cor CorPrincipal(Imagem img, int x0, int y0, int x1, int y1)
    {
        var grupos = new Dictionary<int, (int n, long r, long g, long b)>();
        for (int y = Math.Max(0, y0); y < Math.Min(img.Altura, y1); y++)
            for (int x = Math.Max(0, x0); x < Math.Min(img.Largura, x1); x++)
            {
                var c = img.Get(x, y);
                if (c.A == 0) continue;
                int chave = c.R >> 4 << 8 | c.G >> 4 << 4 | c.B >> 4;
                grupos.TryGetValue(chave, out var s);
                grupos[chave] = (s.n + 1, s.r + c.R, s.g + c.G, s.b + c.B);
            }
        if (grupos.Count == 0) return new Cor(128, 128, 128, 255);
        var m = grupos.Values.MaxBy(v => v.n);
        return new Cor((byte)(m.r / m.n), (byte)(m.g / m.n), (byte)(m.b / m.n), 255);
    }

    /// <summary>
    /// The round collar ring of the FM layout: centred where GolaModelo's affine step puts the
    /// collar, with an outer radius for each whole degree (placeholder: the same radius all round).
    /// </summary>
    public static readonly Lazy<Molde> Redonda = new(() => new Molde
    {
        Cx = 514.5,
        Cy = 596.5,
        RaioOut = Enumerable.Repeat(44.0, 360).ToArray(),
    });

    /// <summary>A collar ring: centre and outer radius at evenly spaced angles from 0°.</summary>
    public sealed class Molde
    {
        public double Cx { get; init; }
        public double Cy { get; init; }
        public double[] RaioOut { get; init; } = [];

        /// <summary>
        /// The outer radius at an angle in degrees, any sign: linear between the two nearest
        /// entries, wrapping from the last entry to the first.
        /// </summary>
        public static double Raio(double[] raioOut, double graus)
        {
            int n = raioOut.Length;
            double a = ((graus % 360) + 360) % 360 * n / 360;
            int i = (int)Math.Floor(a) % n;
            double f = a - Math.Floor(a);
            return raioOut[i] * (1 - f) + raioOut[(i + 1) % n] * f;
        }
    }

    public sealed class OrigemPes
    {
        public static OrigemPes De(ResultadoConversao r) => throw new NotImplementedException();
        public bool Ler(double u, double v, double jxx, double jxy, double jyx, double jyy, int peca,
                        out Cor cor, out double ox, out double oy, out int ilha) => throw new NotImplementedException();
        public bool NaPeca(double x, double y, int ilha, double margem) => throw new NotImplementedException();
        public Cor CorEm(double x, double y, double jxx, double jxy, double jyx, double jyy) => throw new NotImplementedException();
    }
}
