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
    public static Cor CorPrincipal(Imagem img, int x0, int y0, int x1, int y1) => throw new NotImplementedException();
    public static readonly Lazy<Molde> Redonda = new(() => throw new NotImplementedException());

    public sealed class Molde
    {
        public double Cx { get; init; }
        public double Cy { get; init; }
        public double[] RaioOut { get; init; } = [];
        public static double Raio(double[] raioOut, double graus) => throw new NotImplementedException();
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
