/*
 * The way back from the FM27 layout to the FM26 layout. ParaFm26 inverts the table that the
 * FM26 -> FM27 conversion reads: every FM27 pixel finds the FM26 point Fm27 would read for it (as
 * the 1x conversion does, or as EmHd does at 2x) and lends its colour to the FM26 pixel nearest
 * that point; FM26 pixels no FM27 pixel reaches take the colour of the nearest one reached.
 * CorDaGola reads the dominant colour of a kit's collar with the histogram Fm27 uses for a part's
 * flat colour.
 */
namespace KitConverter.Services;

public static partial class Fm27
{
    /// <summary>
    /// Leva um kit do molde do FM 27 de volta ao molde do FM 26, pelo inverso da tabela.
    /// </summary>
    public static Imagem ParaFm26(Imagem fm27)
    {
        // A 2048 kit is read at 2x, as EmHd writes it; any other size is read at 1024.
        int e = fm27.Largura == 2 * N && fm27.Altura == 2 * N ? 2 : 1;
        var kit = e == 2 || fm27.Largura == N && fm27.Altura == N ? fm27 : fm27.Redimensionar(N, N);
        int L = e * N;
        // The same table and coordinates the conversion without pes reads.
        var p = TabelaDoFm26.Value.p;
        var q = BarraFm26.Value;
        var fm26 = new Imagem(L, L);
        // Squared distance from each FM26 pixel centre to the nearest FM27 point lent to it.
        var perto = new float[L * L];
        Array.Fill(perto, float.MaxValue);
        for (int y = 0; y < L; y++)
            for (int x = 0; x < L; x++)
            {
                // Table position of the pixel centre, and the table pixel that decides its part.
                double tx = (x + .5) / e - .5, ty = (y + .5) / e - .5;
                int cx = Math.Clamp((int)Math.Round(tx), 0, N - 1), cy = Math.Clamp((int)Math.Round(ty), 0, N - 1);
                int i = cy * N + cx, peca = p[i] & 127;
                // Pixels Fm27 fills rather than reads give nothing back.
                if (peca == 0 || peca == 5 || peca == 6 || (p[i] & Completa) != 0 || q[i * 2] == SemOrigem ||
                    !OrigemBilinear(q, p, tx, ty, peca, out double fx, out double fy)) continue;
                // The FM26 point in output pixels: at 2x, table point f is pixel 2f + 0.5.
                double u = (fx + .5) * e - .5, v = (fy + .5) * e - .5;
                int ox = (int)Math.Round(u), oy = (int)Math.Round(v);
                if (ox < 0 || oy < 0 || ox >= L || oy >= L) continue;
                float d = (float)((u - ox) * (u - ox) + (v - oy) * (v - oy));
                int j = oy * L + ox;
                if (d >= perto[j]) continue;
                perto[j] = d;
                fm26.Set(ox, oy, kit.Get(x, y) with { A = 255 });
            }

        // Breadth-first from every reached pixel: each pixel left over copies the neighbour it was
        // reached from, so it ends with the colour of a nearest reached pixel.
        var fila = new Queue<int>();
        for (int j = 0; j < L * L; j++)
            if (perto[j] < float.MaxValue) fila.Enqueue(j);
        while (fila.Count > 0)
        {
            int j = fila.Dequeue(), x = j % L, y = j / L;
            var cor = fm26.Get(x, y);
            foreach (var (vx, vy) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
            {
                if (vx < 0 || vy < 0 || vx >= L || vy >= L || fm26.Px[(vy * L + vx) * 4 + 3] != 0) continue;
                fm26.Set(vx, vy, cor);
                fila.Enqueue(vy * L + vx);
            }
        }
        return fm26;
    }

    /// <summary>
    /// The dominant colour of a 1024 kit's collar, by the histogram that gives a part its flat
    /// colour: over Fm27's collar part, or over the pixels noAnel marks (index y·1024 + x).
    /// </summary>
    internal static Cor CorDaGola(Imagem kit, Func<int, bool>? noAnel = null)
    {
        var p = new byte[N * N];
        var estado = new byte[N * N];
        for (int i = 0; i < N * N; i++)
        {
            if (!(noAnel?.Invoke(i) ?? Peca(i % N, i / N) == Gola)) continue;
            p[i] = Gola;
            estado[i] = Conhecido;
        }
        return CorPrincipalDaPeca(kit, estado, p, Gola);
    }
}
