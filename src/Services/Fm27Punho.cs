/*
 * The source row of the long cuff band: AnelLongo lists, per side, table rows of the band with
 * the FM26 row and the PES row each one reads, and LinhaDoPunhoLongo interpolates between them.
 */
namespace KitConverter.Services;

public static partial class Fm27
{
    /// <summary>
    /// Source row for table row v on one side (esquerda true is the left, AnelLongo's first list):
    /// the PES row in 2048 units when comPes is true, the FM26 row otherwise. Rows outside the list
    /// take its first or last entry.
    /// </summary>
    private static double LinhaDoPunhoLongo(double v, bool esquerda, bool comPes)
    {
        var anel = AnelLongo[esquerda ? 0 : 1];
        double Valor((double, double, double) p) => comPes ? p.Item3 : p.Item2;
        if (v <= anel[0].Item1) return Valor(anel[0]);
        for (int i = 1; i < anel.Length; i++)
        {
            if (v > anel[i].Item1) continue;
            double t = (v - anel[i - 1].Item1) / (anel[i].Item1 - anel[i - 1].Item1);
            return Valor(anel[i - 1]) + t * (Valor(anel[i]) - Valor(anel[i - 1]));
        }
        return Valor(anel[^1]);
    }
}
