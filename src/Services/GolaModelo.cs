/*
 * Loads a per-model collar mesh and uses it in both directions between a kit texture and a
 * 2048×2048 pes texture. The mesh is a lattice of 16-bit triples read from an indexed PNG: the
 * first two values are pes coordinates times 16, and the third is a class value. Aplicar walks kit
 * pixels around the ring centre and maps each subsample through a fixed affine step into the
 * lattice, painting pes colours, an inside colour or a darkening halo. DesenharFaixaNoPes inverts
 * the same lattice to write kit colours into a fixed pes band. Loaded meshes and the smoothed
 * contour are cached, so instances are reused across conversions.
 */
using System.IO;

namespace KitConverter.Services;

/// <summary>
/// Gola sobreposta ao colarinho do kit, a partir de uma malha calibrada por modelo.
/// </summary>
public sealed class GolaModelo
{
    /// <summary>
    /// Holds one instance per model number, filled by Carregar. A null result is stored too, so a
    /// model that failed once returns null on later calls without being read again.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, GolaModelo> Cache = new();

    /// <summary>
    /// Parsed once from golas.txt on first access. It is null when that resource is absent, which
    /// makes Modelos empty and Carregar return null.
    /// </summary>
    private static readonly System.Lazy<(int X0, int Y0, int W, int H, int Ss, System.Collections.Generic.Dictionary<int, string> Gola)?>
        Indice = new(LerIndice);

    private static Stream? Abrir(string nome) =>
        Recursos.Abrir($"golas/{nome}");

    /// <summary>
    /// A lattice of (_w·_ss)×(_h·_ss) cells, three ushorts each, stored row by row. _x0 and _y0
    /// place it in the source space that PontoDaTabela maps into, and _ss is cells per unit.
    /// </summary>
    private readonly ushort[] _px;
    private readonly int _x0, _y0, _w, _h, _ss;

    private GolaModelo(ushort[] px, int x0, int y0, int w, int h, int ss)
    { _px = px; _x0 = x0; _y0 = y0; _w = w; _h = h; _ss = ss; }

    private static (int X0, int Y0, int W, int H, int Ss, System.Collections.Generic.Dictionary<int, string> Gola)? LerIndice()
    {
        using var s = Abrir("golas.txt");
        if (s is null) return null;
        var l = new StreamReader(s).ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The text after '=' on the first line must hold X0,Y0,W,H,Ss in that order, with at least
        // five integers.
        var g = l[0].Split('=')[1].Split(',').Select(int.Parse).ToArray();
        var gola = new System.Collections.Generic.Dictionary<int, string>();
        foreach (var linha in l.Skip(1))
        {
            var p = linha.Split('=');
            // Every later line maps model=number, so 7=12 becomes gola[7] = "012.png". Lines that
            // don't parse as two integers are skipped, and a repeated model keeps its last entry.
            if (p.Length == 2 && int.TryParse(p[0], out var m) && int.TryParse(p[1], out var n))
                gola[m] = $"{n:000}.png";
        }
        return (g[0], g[1], g[2], g[3], g[4], gola);
    }

    public static IReadOnlyList<int> Modelos => Indice.Value?.Gola.Keys.Order().ToList() ?? [];

    public static GolaModelo? Carregar(int modelo) => Cache.GetOrAdd(modelo, n =>
    {
        if (Indice.Value is not { } ind) return null;
        // A model missing from the index falls back to model 1's file, and the result is null only
        // if model 1 is missing as well.
        if (!ind.Gola.TryGetValue(n, out var arq) && !ind.Gola.TryGetValue(1, out arq)) return null;
        using var s = Abrir(arq);
        if (s is null) return null;
        var (px, w, h) = Imagem.LerRgb48(s);
        // The image must be exactly W·Ss by H·Ss, the lattice size that PontoDaTabela and the mesh
        // loops index into.
        if (w != ind.W * ind.Ss || h != ind.H * ind.Ss) return null;
        return new GolaModelo(px, ind.X0, ind.Y0, ind.W, ind.H, ind.Ss);
    });

    /// <summary>Projeta a faixa da gola do kit na região fixa do pés (2048×2048).</summary>
    public void DesenharFaixaNoPes(Imagem fm, Imagem pes)
    {
        static int Dist(Cor p, Cor q) => Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
        // Works only on a 2048×2048 pes, and any other size leaves it unchanged. The band is
        // 704×82 pixels with its corner at (672, 1877).
        if (pes.Largura != 2048 || pes.Altura != 2048) return;
        const int FaixaX = 672, FaixaY = 1877, FaixaL = 704, FaixaA = 82;
        const ushort Cheio = 65535;
        int lw = _w * _ss, lh = _h * _ss;
        // Kit positions from the mesh are on a 1024-wide scale, so a 2048-wide fm gives escala 2.
        double escala = fm.Largura / 1024.0;
        // For each band pixel, cx and cy will hold the kit position that lands on it, and tem
        // marks the pixels that some triangle covered.
        var cx = new double[FaixaL * FaixaA];
        var cy = new double[FaixaL * FaixaA];
        var tem = new bool[FaixaL * FaixaA];
        int P(int x, int y) => (y * lw + x) * 3;
        bool Ok(int x, int y, ushort classe) =>
            x >= 0 && y >= 0 && x < lw && y < lh && _px[P(x, y) + 2] == classe;
        // Rasterises one lattice triangle in band space. u and v are the corners' pes positions
        // relative to the band corner, and tx and ty are the corners' kit positions, found by
        // inverting the affine step at cell centres (hence +0.5). Each band pixel inside the
        // triangle gets tx and ty blended by barycentric weights. The −0.02 slack lets edge pixels
        // shared by neighbouring triangles be covered, and near-zero det skips degenerate
        // triangles.
        void Tri(int a0, int a1, int b0, int b1, int c0, int c1)
        {
            var u = new double[3];
            var v = new double[3];
            var tx = new double[3];
            var ty = new double[3];
            var pts = new[] { (a0, a1), (b0, b1), (c0, c1) };
            for (int k = 0; k < 3; k++)
            {
                var (px, py) = pts[k];
                u[k] = _px[P(px, py)] / 16.0 - FaixaX;
                v[k] = _px[P(px, py) + 1] / 16.0 - FaixaY;
                tx[k] = AlvoX0 + (_x0 + (px + 0.5) / _ss - OrigX0) / Sx;
                ty[k] = AlvoY0 + (_y0 + (py + 0.5) / _ss - OrigY0) / Sy;
            }
            double det = (v[1] - v[2]) * (u[0] - u[2]) + (u[2] - u[1]) * (v[0] - v[2]);
            if (Math.Abs(det) < 1e-9) return;
            int ux0 = (int)Math.Floor(Math.Min(u[0], Math.Min(u[1], u[2])));
            int ux1 = (int)Math.Ceiling(Math.Max(u[0], Math.Max(u[1], u[2])));
            int vy0 = (int)Math.Floor(Math.Min(v[0], Math.Min(v[1], v[2])));
            int vy1 = (int)Math.Ceiling(Math.Max(v[0], Math.Max(v[1], v[2])));
            // Only the triangle's bounding box, clipped to the band, is scanned.
            for (int vy = Math.Max(vy0, 0); vy <= Math.Min(vy1, FaixaA - 1); vy++)
                for (int ux = Math.Max(ux0, 0); ux <= Math.Min(ux1, FaixaL - 1); ux++)
                {
                    double l0 = ((v[1] - v[2]) * (ux - u[2]) + (u[2] - u[1]) * (vy - v[2])) / det;
                    double l1 = ((v[2] - v[0]) * (ux - u[2]) + (u[0] - u[2]) * (vy - v[2])) / det;
                    double l2 = 1 - l0 - l1;
                    if (l0 < -0.02 || l1 < -0.02 || l2 < -0.02) continue;
                    int idx = vy * FaixaL + ux;
                    cx[idx] = l0 * tx[0] + l1 * tx[1] + l2 * tx[2];
                    cy[idx] = l0 * ty[0] + l1 * ty[1] + l2 * ty[2];
                    tem[idx] = true;
                }
        }

        // Each 2×2 block whose four corners all hold class 65535 is split into two triangles along
        // the diagonal from (x+1, y) to (x, y+1).
        for (int y = 0; y < lh - 1; y++)
            for (int x = 0; x < lw - 1; x++)
                if (Ok(x, y, Cheio) && Ok(x + 1, y, Cheio) && Ok(x, y + 1, Cheio) && Ok(x + 1, y + 1, Cheio))
                {
                    Tri(x, y, x + 1, y, x, y + 1);
                    Tri(x + 1, y, x + 1, y + 1, x, y + 1);
                }

        for (int y = 0; y < FaixaA; y++)
            for (int x = 0; x < FaixaL; x++)
            {
                int j = y * FaixaL + x;
                // Band rows above pes row 1919 (the first 42) are not written here, because the
                // column pass below always fills them.
                if (FaixaY + y < 1919) continue;
                if (!tem[j])
                {
                    // An uncovered pixel copies the nearest covered pixel in the same row,
                    // checking left before right at each distance. A row with no coverage at all
                    // leaves the pixel unwritten.
                    int viz = -1;
                    for (int l = 1; l < FaixaL && viz < 0; l++)
                    {
                        if (x - l >= 0 && tem[y * FaixaL + x - l]) viz = y * FaixaL + x - l;
                        else if (x + l < FaixaL && tem[y * FaixaL + x + l]) viz = y * FaixaL + x + l;
                    }
                    if (viz < 0) continue;
                    cx[j] = cx[viz];
                    cy[j] = cy[viz];
                }
                var cor = Amostrar.Bilinear(fm, cx[j] * escala, cy[j] * escala);
                cor.A = 255;
                pes.Set(FaixaX + x, FaixaY + y, cor);
            }

        for (int x = 0; x < FaixaL; x++)
        {
            // In each column, the colour at row 1952 is extended upward while the pixel above
            // stays within an RGB Manhattan distance of 40, stopping at 1919. Everything from the
            // band top down to that point is then overwritten with it. For example, if rows
            // 1930–1951 match, topo is 1930 and rows 1877–1929 take the row-1952 colour.
            var fundo = pes.Get(FaixaX + x, 1952);
            int topo = 1952;
            while (topo > 1919 && Dist(pes.Get(FaixaX + x, topo - 1), fundo) <= 40) topo--;
            for (int y = FaixaY; y < topo; y++) pes.Set(FaixaX + x, y, fundo);
        }

        // Pads the band by 14 pixels on every side. Each pixel of the surrounding rectangle that
        // lies outside the band copies the nearest band pixel, found by clamping its coordinates.
        for (int y = 1863; y <= 1972; y++)
            for (int x = 658; x <= 1389; x++)
            {
                int ox = Math.Clamp(x, FaixaX, FaixaX + FaixaL - 1);
                int oy = Math.Clamp(y, FaixaY, FaixaY + FaixaA - 1);
                if (ox != x || oy != y) pes.Set(x, y, pes.Get(ox, oy));
            }
    }

    /// <summary>
    /// These two rectangles define the affine step between kit coordinates (Alvo) and the lattice's
    /// source space (Orig). Sx ≈ 92.7/81 ≈ 1.144, so kit x 474 maps to 468 and kit x 555 maps to
    /// 560.7.
    /// </summary>
    private const double OrigX0 = 468.0, OrigX1 = 560.7, OrigY0 = 552.7, OrigY1 = 642.0;
    private const double AlvoX0 = 474.0, AlvoX1 = 555.0, AlvoY0 = 558.0, AlvoY1 = 635.0;
    private static double Sx => (OrigX1 - OrigX0) / (AlvoX1 - AlvoX0);
    private static double Sy => (OrigY1 - OrigY0) / (AlvoY1 - AlvoY0);

    const ushort Nada = 0;

    /// <summary>
    /// Contour radii, filled on the first Contorno call.
    /// </summary>
    private (double[] Dentro, double[] Fora)? _contorno;

    /// <summary>Raios da borda do furo (branco) e da parte de fora, em 720 ângulos.
    /// Calculados uma vez por modelo da gola e reutilizados em cada conversão.</summary>
    private (double[] Dentro, double[] Fora) Contorno(Conversor.Molde anel)
    {
        // Once computed, the cached radii are returned on every later call, whatever ring is
        // passed.
        if (_contorno is { } pronto) return pronto;
        // Os raios são calculados uma vez por modelo, a 720 ângulos discretizados,
        // e cada pixel só faz uma interpolação entre os dois vizinhos.
        const int P = 720;
        var dentro = new double[P];
        var fora = new double[P];
        for (int i = 0; i < P; i++)
        {
            var a = i * 360.0 / P * Math.PI / 180;
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);
            // Marches outward in steps of 0.25 up to 80. dentro gets the first radius whose class
            // exceeds 60000, and fora gets the last such radius plus one step. An angle with no
            // hit keeps 0, which NoAngulo treats as having no contour.
            for (double r = 0; r < 80; r += 0.25)
            {
                if (Classe(anel.Cx + r * ca, anel.Cy + r * sa) > 60000)
                {
                    if (dentro[i] == 0) dentro[i] = r;
                    fora[i] = r + 0.25;
                }
            }
        }
        _contorno = (Suavizar(dentro), Suavizar(fora));
        return _contorno.Value;
    }

    /// <summary>Suaviza ao longo do ângulo (mediana e depois média móvel), para que
    /// pequenos degraus da máscara não marquem o contorno.</summary>
    private static double[] Suavizar(double[] v)
    {
        int n = v.Length;
        var med = new double[n];
        var buf = new System.Collections.Generic.List<double>(13);
        // Takes the median of the nonzero values within ±6 indices, wrapping round the circle.
        // Zero entries stay zero and are left out of their neighbours' windows, so gaps are never
        // filled.
        for (int i = 0; i < n; i++)
        {
            if (v[i] <= 0) continue;
            buf.Clear();
            for (int k = -6; k <= 6; k++) { var e = v[(i + k + n) % n]; if (e > 0) buf.Add(e); }
            buf.Sort();
            med[i] = buf[buf.Count / 2];
        }
        var media = new double[n];
        // Then takes a mean over the nonzero medians within ±4 indices. cnt is at least 1 because
        // the centre value itself is nonzero.
        for (int i = 0; i < n; i++)
        {
            if (med[i] <= 0) continue;
            double soma = 0; int cnt = 0;
            for (int k = -4; k <= 4; k++)
            {
                double e = med[(i + k + n) % n];
                if (e > 0) { soma += e; cnt++; }
            }
            media[i] = soma / cnt;
        }
        return media;
    }

    private static bool NoAngulo(double[] raios, double graus, out double raio)
    {
        const int P = 720;
        // Maps any angle, negative ones included, onto 720 slots at two per degree, so −90°
        // becomes 270° and a = 540. The radius is interpolated linearly with the next slot,
        // wrapping 719 to 0, and the call fails if either slot is 0.
        double a = (((graus % 360) + 360) % 360) * P / 360.0;
        int i = (int)Math.Floor(a) % P;
        int j = (i + 1) % P;
        raio = 0;
        if (raios[i] <= 0 || raios[j] <= 0) return false;
        double f = a - Math.Floor(a);
        raio = raios[i] * (1 - f) + raios[j] * f;
        return true;
    }

    /// <summary>
    /// Sobrepõe a gola ao colarinho. Dentro do furo, onde a máscara marca, pinta-se
    /// a cor de dentro; entre o furo e a borda exterior, a malha do modelo é amostrada
    /// do pés com relevo; logo fora da borda, um halo curto escurece o kit.
    /// </summary>
    public void Aplicar(Imagem kit, Imagem pes, Cor corDentro)
    {
        const int SS = 4;
        const double Halo = 3.5;    // antialias da saia, fora do contorno
        // Only a 120×120 window around the ring centre, clipped to the kit, is touched.
        var anel = Conversor.Redonda.Value;
        var (raiosDentro, raiosFora) = Contorno(anel);
        int ix0 = (int)(anel.Cx - 60), ix1 = (int)(anel.Cx + 60);
        int iy0 = (int)(anel.Cy - 60), iy1 = (int)(anel.Cy + 60);
        for (int y = Math.Max(0, iy0); y < Math.Min(kit.Altura, iy1); y++)
            for (int x = Math.Max(0, ix0); x < Math.Min(kit.Largura, ix1); x++)
            {
                double sr = 0, sg = 0, sb = 0, cov = 0;
                var original = kit.Get(x, y);
                // Each pixel takes 4×4 subsamples. Each subsample either adds a colour to the sums
                // and increments cov, or is skipped, which leaves its share to the original pixel.
                for (int oy = 0; oy < SS; oy++)
                    for (int ox = 0; ox < SS; ox++)
                    {
                        double fx = x + (ox + 0.5) / SS, fy = y + (oy + 0.5) / SS;
                        double dx = fx - anel.Cx, dy = fy - anel.Cy;
                        double r = Math.Sqrt(dx * dx + dy * dy);
                        double a = Math.Atan2(dy, dx) * 180 / Math.PI;
                        // Where the angle has no contour, the subsample is looked up directly in
                        // the lattice. A class above 60000 takes the pes colour at the mesh
                        // coordinates, a class between 30000 and 40000 takes corDentro, and any
                        // other class adds nothing.
                        if (!NoAngulo(raiosDentro, a, out var d) || !NoAngulo(raiosFora, a, out var f))
                        {
                            var c = Classe(fx, fy);
                            int ti0 = PontoDaTabela(fx, fy);
                            if (ti0 >= 0)
                            {
                                Cor cor;
                                if (c > 60000) cor = Amostrar.Bilinear(pes, _px[ti0] / 16.0, _px[ti0 + 1] / 16.0);
                                else if (c is > 30000 and < 40000) cor = corDentro;
                                else continue;
                                sr += cor.R; sg += cor.G; sb += cor.B; cov++;
                            }
                            continue;
                        }
                        // The outer edge is the larger of the ring's own radius at this angle and
                        // the mesh's outer radius f.
                        double pr = Math.Max(Conversor.Molde.Raio(anel.RaioOut, a), f);
                        if (r > pr)
                        {
                            if (r >= pr + Halo) continue;
                            // The halo factor is cp = 1 − 0.22·(1 − t)² with t = (r − pr)/3.5.
                            // That gives 0.78 at the edge, about 0.945 at 1.75 pixels out and 1 at
                            // 3.5.
                            double cp = 1 - 0.22 * Math.Pow(1 - (r - pr) / Halo, 2);
                            sr += original.R * cp; sg += original.G * cp; sb += original.B * cp; cov++;
                            continue;
                        }
                        if (r < d)
                        {
                            if (Classe(fx, fy) == Nada) continue;   // furo: o kit não se mostra por trás
                            sr += corDentro.R; sg += corDentro.G; sb += corDentro.B; cov++;
                            continue;
                        }
                        // The skirt [d, pr] is stretched linearly onto the mesh range [d, f],
                        // clamped 0.1 inside it, and sampled along the same ray. For example, d =
                        // 20, f = 40, pr = 50 and r = 35 give 20 + 15·20/30 = 30.
                        double alvoPonto = d + (r - d) * (f - d) / Math.Max(pr - d, 1e-6);
                        alvoPonto = Math.Clamp(alvoPonto, d + 0.1, f - 0.1);
                        fx = anel.Cx + dx / Math.Max(r, 1e-6) * alvoPonto; fy = anel.Cy + dy / Math.Max(r, 1e-6) * alvoPonto;
                        var cpt = Classe(fx, fy);
                        if (cpt <= 60000) continue;
                        int ti = PontoDaTabela(fx, fy);
                        if (ti < 0) continue;
                        // Relevo receives the normalised position across the skirt, 0 at d and 1
                        // at pr.
                        var p = Relevo(Amostrar.Bilinear(pes, _px[ti] / 16.0, _px[ti + 1] / 16.0),
                                       (r - d) / Math.Max(pr - d, 1e-6));
                        sr += p.R; sg += p.G; sb += p.B; cov++;
                    }
                if (cov == 0) continue;
                // Covered subsamples contribute their sum divided by 16, and the original fills
                // the uncovered share. For example, 12 of 16 covered gives m = 0.75 and keeps 25%
                // of the original.
                var m = cov / (SS * SS);
                kit.Set(x, y, new Cor(
                    (byte)Math.Round(sr / (SS * SS) + original.R * (1 - m)),
                    (byte)Math.Round(sg / (SS * SS) + original.G * (1 - m)),
                    (byte)Math.Round(sb / (SS * SS) + original.B * (1 - m)), 255));
            }
    }

    /// <summary>Relevo ao longo da saia: vinco junto à borda, brilho perto de 0,16 e
    /// escurecimento a partir de 0,45.</summary>
    private static Cor Relevo(Cor x, double d)
    {
        // brilho pulls each channel toward white, while vinco and baixo scale it down. At d =
        // 0.16, brilho = 0.11 and the other two are 0, so a channel of 100 becomes 100 + 155·0.11
        // ≈ 117. At d = 1, baixo = 0.14 turns 100 into 86.
        double brilho = 0.11 * Math.Exp(-Math.Pow((d - 0.16) / 0.13, 2));
        double vinco = d < 0.07 ? 0.10 * (1 - d / 0.07) : 0;
        double baixo = 0.14 * Math.Clamp((d - 0.45) / 0.55, 0, 1);
        double M(byte c) => (c + (255 - c) * brilho) * (1 - vinco) * (1 - baixo);
        return new((byte)Math.Round(M(x.R)), (byte)Math.Round(M(x.G)), (byte)Math.Round(M(x.B)), 255);
    }

    /// <summary>
    /// Returns the index of the cell's first ushort, or −1 when the mapped point falls outside the
    /// lattice. For example, kit (474, 558) maps to source (468, 552.7); with _x0 = 460 and _ss = 4
    /// that gives ix = floor(8·4) = 32.
    /// </summary>
    private int PontoDaTabela(double fx, double fy)
    {
        // Mapeamento afim das coordenadas do kit para a malha do modelo.
        double okx = OrigX0 + (fx - AlvoX0) * Sx, oky = OrigY0 + (fy - AlvoY0) * Sy;
        int ix = (int)Math.Floor((okx - _x0) * _ss), iy = (int)Math.Floor((oky - _y0) * _ss);
        if (ix < 0 || iy < 0 || ix >= _w * _ss || iy >= _h * _ss) return -1;
        return (iy * _w * _ss + ix) * 3;
    }

    /// <summary>
    /// Class value at a kit position; positions outside the lattice read as Nada.
    /// </summary>
    private ushort Classe(double fx, double fy)
    {
        int i = PontoDaTabela(fx, fy);
        return i >= 0 ? _px[i + 2] : Nada;
    }
}
