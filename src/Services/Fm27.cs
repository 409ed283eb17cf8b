/*
 * Converts a kit texture from the older layout to the newer one using a lookup table. For each N×N
 * destination pixel the table gives a part code and a source coordinate in sixteenths of a pixel.
 * The private Converter reads each mapped pixel from the source image or from the pes data, fills
 * holes, bleeds the edges, paints the collar interior and the signature, and can render at 2048.
 * The public Converter then runs fixed-order passes on that result: armhole stripes, ring warp,
 * sock top, cuff bands, cuff lining and side blending. All tables load lazily from compressed
 * resources and are shared read-only, while every pass rewrites the Imagem it is given in place.
 */
using System.Collections.Concurrent;
using System.IO.Compression;

namespace KitConverter.Services;

/// <summary>
/// Converte kits do molde do FM 26 para o molde do FM 27.
/// </summary>
public static partial class Fm27
{
    /// <summary>
    /// Side of the lookup grid; every table array is indexed y * N + x, and the scale factor e =
    /// Largura / N is 1 for 1024 output and 2 for 2048 output.
    /// </summary>
    private const int N = 1024;

    // Bit alto do byte da tabela: pixel sem origem, a completar depois.
    private const byte Completa = 128;
    /// <summary>
    /// Target rectangle of the copied signature area at 1x; EmHd writes the same area doubled,
    /// 468×216 starting at row 652.
    /// </summary>
    public const int AssX = 0, AssY = 326, AssW = 234, AssH = 108;

    /// <summary>
    /// Part code of the collar in the low seven bits of the p table; the flood fills and the pes
    /// reading treat it specially.
    /// </summary>
    private const byte
        Gola = 7;
    /// <summary>
    /// Value of the x channel of q marking a destination pixel that has no source coordinate.
    /// </summary>
    private const ushort SemOrigem = 0xFFFF;

    /// <summary>
    /// Maximum number of extrapolation rounds in EstenderPeloPes; each round can reach one more
    /// pixel into a hole.
    /// </summary>
    private const int Extensao = 10;
    /// <summary>
    /// Search radius for texture offsets in MelhoresDeslocamentos, giving 81×81 candidates.
    /// </summary>
    private const int Busca = 40;
    /// <summary>
    /// Depth, in 4-connected steps, of the known ring gathered around a hole by AnelEmVolta.
    /// </summary>
    private const int Anel = 6;
    /// <summary>
    /// Maximum number of distinct offsets kept as labels for one hole.
    /// </summary>
    private const int Rotulos = 8;
    /// <summary>
    /// Cap on ring and hole pixels sampled per candidate offset, which bounds the cost of the 81×81
    /// search.
    /// </summary>
    private const int Amostras = 1500;

    // Estados usados ao completar os buracos.
    private const byte Fora = 0, Conhecido = 1, Buraco = 2, Preenchido = 3;

    /// <summary>
    /// Row, at 1x, where the native signature strip is pasted; it is multiplied by the scale.
    /// </summary>
    private const int FaixaY = 387;

    /// <summary>
    /// Base lookup table loaded on first use: q holds two ushorts per pixel (source x and y in
    /// sixteenths), p holds one part byte per pixel.
    /// </summary>
    private static readonly System.Lazy<(ushort[] q, byte[] p)> Tabela = new(() => Ler("fm26_fm27_tabela.gz"));

    /// <summary>
    /// Uses the adjusted table when its resource exists and falls back to the base table otherwise;
    /// the first stream only probes for the resource and is disposed before Ler opens it again.
    /// </summary>
    private static readonly System.Lazy<(ushort[] q, byte[] p)> TabelaDoFm26 = new(() =>
    {
        using (var s = Recursos.Abrir("fm26_fm27_ajustada.gz"))
            if (s == null) return Tabela.Value;
        return Ler("fm26_fm27_ajustada.gz");
    });

    /// <summary>
    /// Source coordinates with the sock bar and the measured sock offsets applied; the private
    /// Converter uses them when protegerMeiao is set.
    /// </summary>
    private static readonly System.Lazy<ushort[]> BarraFm26 = new(() => MapearMeiao(TabelaDoFm26.Value));

    /// <summary>
    /// Base table coordinates after AlinharBarra; the private Converter uses them whenever pes data
    /// is given.
    /// </summary>
    private static readonly System.Lazy<ushort[]> BarraPes = new(() => AlinharBarra(Tabela.Value));

    /// <summary>
    /// Pes collar maps at 1x and 2x: region origin, region width and per-pixel source coordinates.
    /// Converter picks one of them by output width.
    /// </summary>
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> GolaPes =
        new(() => LerMapa("gola_pes_001_fm27_1x.gz"));
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> GolaPesHd =
        new(() => LerMapa("gola_pes_001_fm27_2x.gz"));

    // Lista (destino, origem) de pixels do pes a copiar para sangrar as bordas.
    private static readonly System.Lazy<byte[]> SangriaPes = new(() => LerGz("sangria_pes_fm27.gz"));

    /// <summary>
    /// The whole content of a gzip-compressed resource; a missing one throws FileNotFoundException.
    /// </summary>
    internal static byte[] LerGz(string nome)
    {
        using var s = Recursos.Abrir(nome) ?? throw new System.IO.FileNotFoundException(nome);
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var ms = new System.IO.MemoryStream();
        gz.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Four channels of 2048 values in 2048-scale coordinates. From their use in
    /// AjustarBarraELaterais, channels 0 and 1 are the left and right torso edges per row, and
    /// channels 2 and 3 are band rows per column for the upper and lower band.
    /// </summary>
    private static readonly System.Lazy<ushort[]> BordasTroncoPes = new(() =>
    {
        using var s = Recursos.Abrir("bordas_tronco_pes_fm27.gz") ?? throw new System.IO.FileNotFoundException("bordas_tronco_pes_fm27.gz");
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var r = new System.IO.BinaryReader(gz);
        var limites = new ushort[4 * 2048];
        // The values are read one ushort at a time, so the order is channel by channel and index
        // by index, matching the c = canal * 2048 + indice lookup.
        for (int i = 0; i < limites.Length; i++) limites[i] = r.ReadUInt16();
        return limites;
    });

    /// <summary>
    /// Side-surface maps for pes input and for plain input, each at 1x and 2x;
    /// AplicarSuperficieCurta chooses one by input type and output scale.
    /// </summary>
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> CurtaPesHd =
        new(() => LerMapa("curta_pes_2x.gz"));
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> CurtaPes =
        new(() => LerMapa("curta_pes_1x.gz"));
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> CurtaFm26 =
        new(() => LerMapa("curta_fm26_1x.gz"));
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> CurtaFm26Hd =
        new(() => LerMapa("curta_fm26_2x.gz"));

    /// <summary>
    /// Collar and shirt maps read from the fm24 image; the private Converter paints them only on
    /// the DeFm24 path.
    /// </summary>
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> GolaFm24 =
        new(() => LerMapa("gola_fm24_fm27.gz"));
    private static readonly System.Lazy<(int x0, int y0, int w, ushort[] q)> CamisaFm24 =
        new(() => LerMapa("camisa_fm24_fm27.gz"));

    /// <summary>
    /// Each record holds a scale byte, a destination x and y in output pixels at that scale, a
    /// source x and y in sixteenths of a table pixel, and a weight scaled to 0..1.
    /// </summary>
    private static readonly System.Lazy<(byte esc, ushort x, ushort y, double ox, double oy, double w)[]> ForroDosPunhos = new(() =>
    {
        using var s = Recursos.Abrir("forro_punhos_fm27.gz") ?? throw new System.IO.FileNotFoundException("forro_punhos_fm27.gz");
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var r = new System.IO.BinaryReader(gz);
        var lista = new List<(byte, ushort, ushort, double, double, double)>();
        int esc;
        // The scale byte is read straight from the GZipStream; a -1 from ReadByte marks the end of
        // the stream and ends the list.
        while ((esc = gz.ReadByte()) >= 0)
            lista.Add(((byte)esc, r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16() / 16.0, r.ReadUInt16() / 16.0, r.ReadByte() / 255.0));
        return lista.ToArray();
    });

    // Costuras da cava, por lado: ponto na manga (x, y) e ponto no tronco (xTronco, yTronco).
    private static readonly (double x, double y, double xTronco, double yTronco)[][] CosturasDaCava = {
        new (double x, double y, double xTronco, double yTronco)[] {
            (305.25, 6.5, 357, 405.5), (315.5, 7, 367, 406.5), (325.5, 9.5, 377, 409), (335.25, 17, 386.75, 416.5),
            (340.5, 29, 392, 428), (342.5, 43.5, 394.25, 442.5), (343.5, 64.5, 395.5, 464), (343, 87.5, 395, 487),
            (341.25, 105.5, 393.25, 505), (342.25, 121.5, 394.25, 521), (342, 136, 394.25, 535.5), (341.75, 149.5, 393.75, 549.5),
            (341.5, 161, 393.5, 560.5), (341.75, 171, 393.5, 570.75), (340.5, 179.5, 392.5, 579.5), (340, 190, 392.75, 588),
            (340.5, 199, 392.5, 598.5), (341.5, 209, 393.5, 608.75), (341.75, 219, 393.75, 619), (341.25, 231.5, 393.25, 631.5),
            (340, 245.5, 392, 645.5), (337.25, 260.5, 389.5, 660), (333.25, 276, 385.75, 676), (331, 289.5, 383.5, 689.5),
            (325.75, 299.5, 378.25, 699), (321, 309, 373.5, 709.25), (314.75, 318, 366.5, 718.5), (309.75, 322.5, 361.75, 722.75),
            (304.25, 324.5, 356, 725)},
        new (double x, double y, double xTronco, double yTronco)[] {
            (722, 8, 669, 405.5), (711, 8.5, 658.5, 406.5), (699, 10, 647, 408.5),
            (690.5, 17.5, 638, 415.5), (686, 28, 633, 426), (684, 43, 631, 441.5),
            (681.5, 65.5, 629, 464), (683, 88.5, 630.5, 487.5), (684.5, 106.5, 631.5, 505.5),
            (682.5, 122.5, 630, 521.25), (683, 137, 630, 535.75), (684, 151, 631, 550.25),
            (684, 162.5, 631, 561.75), (684.5, 172, 631.5, 572.25), (686, 180.5, 633, 579.5),
            (686, 189, 633, 589), (686.5, 199.5, 633.5, 599), (685.5, 208.5, 632.5, 608.25),
            (685, 219.5, 632.5, 618.5), (685.5, 231.5, 632.5, 630.75), (686, 245.5, 633.5, 644.75),
            (687.5, 261, 634.5, 660.5), (690, 278.5, 637.5, 677.75), (694.5, 292, 642, 691.75),
            (700.5, 302.5, 647.5, 702), (705.5, 310, 652.5, 709.75), (711.5, 318, 658.5, 717.75),
            (717, 323, 664.5, 722.5), (722.5, 329, 670, 729)},
    };

    private static readonly (double, double, double)[][] AnelLongo = {
        new (double, double, double)[] {
            (14, 7.5, 222.5), (22.5, 14.11, 231.34), (33.5, 19.67, 238.65), (48.5, 34.28, 259.97),
            (57.5, 40.97, 271.27), (66, 47.86, 282.62), (80, 65.37, 303.42), (90, 76.66, 318.09),
            (104.5, 98.76, 341.22), (114, 112.7, 353.34), (138.5, 137.58, 380.68), (153, 150.94, 392.55),
            (170.5, 169.48, 411.52), (180, 178.04, 420.56), (201, 195.7, 438.14), (210, 203.78, 446),
            (224.5, 218.16, 460.65), (234, 229.03, 469.98), (245, 242.52, 480.87), (255.5, 254.63, 491.4),
            (267.5, 270.97, 504.36), (278, 282.66, 515.36), (289, 291.15, 528.12), (301, 300.25, 540.83),
            (312, 307.51, 551.63), (321.5, 314.5, 562)},
        new (double, double, double)[] {
            (14.5, 7.5, 222.5), (23.5, 14.36, 232.9), (34, 20.03, 241.49), (49, 34.42, 262.81),
            (58.5, 41.07, 272.66), (66.5, 47.95, 284.31), (81, 65.48, 304.15), (90.5, 76.79, 315.91),
            (105, 98.91, 334.78), (115, 112.79, 344.63), (139, 137.67, 370.2), (156.5, 151.03, 383.03),
            (172, 169.54, 405.12), (180.5, 178.1, 416.87), (201.5, 195.76, 438.83), (210.5, 203.83, 448.65),
            (225, 218.23, 463.14), (234.5, 229.09, 472.13), (245.5, 242.58, 484.53), (256, 254.68, 494.5),
            (268, 271.02, 505.96), (278.5, 282.68, 512.92), (289.5, 291.17, 524.99), (301.5, 300.26, 538.11),
            (312, 307.52, 550.29), (322, 314.5, 562)},
    };

    // Interior da gola: tudo o que, na caixa da gola, não é alcançado a partir do tronco.
    private static readonly System.Lazy<bool[]> DentroDaGola = new(() =>
    {
        // Flood fill from the seed at (512, 800) through pixels of part 2 or collar; in the collar
        // box, whatever the fill cannot reach counts as interior.
        var p = Tabela.Value.p;
        var exterior = new bool[N * N];
        var fila = new Queue<int>();
        int s = 800 * N + 512; exterior[s] = true; fila.Enqueue(s);
        while (fila.Count > 0)
        {
            int i = fila.Dequeue(), x = i % N, y = i / N;
            foreach (int v in Vizinhos4(x, y))
            {
                // Masking with 127 drops the Completa bit, so pixels still waiting to be filled
                // conduct the fill like their part does.
                if (exterior[v] || ((p[v] & 127) != 2 && (p[v] & 127) != Gola)) continue;
                exterior[v] = true; fila.Enqueue(v);
            }
        }
        // Only the box x 430..599, y 500..699 is marked; outside it the mask is always false.
        var d = new bool[N * N];
        for (int y = 500; y < 700; y++)
            for (int x = 430; x < 600; x++)
                d[y * N + x] = !exterior[y * N + x];
        return d;
    });

    // Pixels da gola a até 2 px do interior.
    private static readonly System.Lazy<bool[]> BeiradaDaGola = new(() =>
    {
        // Marks collar pixels that have an interior pixel within a 5×5 window, i.e. Chebyshev
        // distance at most 2.
        var p = Tabela.Value.p;
        var d = DentroDaGola.Value;
        var borda = new bool[N * N];
        for (int y = 500; y < 700; y++)
            for (int x = 430; x < 600; x++)
            {
                if ((p[y * N + x] & 127) != Gola) continue;
                // The outer loop ends once the pixel is marked, and the break leaves only the
                // inner loop; the box margins keep x ± 2 and y ± 2 inside the grid.
                for (int dy = -2; dy <= 2 && !borda[y * N + x]; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        if (!d[(y + dy) * N + x + dx]) continue;
                        borda[y * N + x] = true;
                        break;
                    }
                }
            }
        return borda;
    });

    /// <summary>Alinha as listras da manga com as do tronco ao longo das costuras da cava.</summary>
    private static void AlinharListrasDaCava(Imagem kit)
    {
        // Output scale, 1 or 2; the seam tables are in 1x table coordinates.
        int escala = kit.Largura / N;
        // Converts a table coordinate to the output pixel centre at this scale: uv 10 at scale 2
        // gives (10.5) * 2 − 0.5 = 20.5.
        double Pixel(double uv) => (uv + .5) * escala - .5;
        Imagem? copia = null;
        for (int lado = 0; lado < 2; lado++)
        {
            // Side 0 is the left sleeve with the sleeve to the left of its seam, side 1 is
            // mirrored; sinal flips every horizontal step.
            int sinal = lado == 0 ? 1 : -1;
            var costura = CosturasDaCava[lado];
            // Rows covered run from the first to the last seam point: on the left side at scale 1,
            // 6.5 rounds up to 7 and 324.5 down to 324, so h = 318.
            int y0 = (int)Math.Ceiling(Pixel(costura[0].y));
            int h = (int)Math.Floor(Pixel(costura[^1].y)) - y0 + 1;
            var xCostura = new double[h];
            var manga = new Cor[h];
            var tronco = new Cor[h];
            // j only moves forward because the rows go down and the seam y values rise, so each
            // row finds its polyline segment in amortised constant time.
            int j = 1;
            for (int n = 0; n < h; n++)
            {
                // v is the row's centre back in table coordinates, so it can be matched to the
                // seam's y values.
                double v = (y0 + n + .5) / escala - .5;
                while (j < costura.Length - 1 && costura[j].y < v) j++;
                var a = costura[j - 1];
                var b = costura[j];
                double r = (v - a.y) / (b.y - a.y);
                xCostura[n] = Pixel(a.x + r * (b.x - a.x));
                // The sleeve column is read one table pixel inside the sleeve, and the torso is
                // read one table pixel beyond its seam point, so seam blur is not compared.
                manga[n] = Amostrar.Bilinear(kit, xCostura[n] - sinal * escala, y0 + n);
                tronco[n] = Amostrar.Bilinear(kit, Pixel(a.xTronco + r * (b.xTronco - a.xTronco)) + sinal * escala, Pixel(a.yTronco + r * (b.yTronco - a.yTronco)));
            }

            var soma = new double[h];
            var peso = new double[h];
            // Half window of 4 table pixels and a maximum shift of 3; starting i at janela +
            // alcance keeps i + k + d inside the arrays.
            int janela = 4 * escala, alcance = 3 * escala;
            int i = janela + alcance;
            // Mean squared RGB distance between the torso window around row i and the sleeve
            // window shifted by d rows; it reads the current i through the closure.
            double Erro(int d)
            {
                double total = 0;
                for (int k = -janela; k <= janela; k++)
                    total += DistanciaRgb(tronco[i + k], manga[i + k + d]);
                return total / (2 * janela + 1);
            }
            for (; i < h - janela - alcance; i++)
            {
                // Só onde o tronco muda de cor (borda de listra).
                if (DistanciaRgb(tronco[i - escala], tronco[i + escala]) < 3600) continue;
                // Integer search first, then a parabolic refinement; the zero-shift error is kept
                // for the improvement test below.
                double erro0 = Erro(0), melhor = erro0;
                int melhorD = 0;
                for (int d = -alcance; d <= alcance; d++)
                {
                    double erro = Erro(d);
                    if (erro < melhor) { melhor = erro; melhorD = d; }
                }
                double desloc = melhorD;
                if (Math.Abs(melhorD) < alcance)
                {
                    // Fits a parabola through the errors at best − 1, best and best + 1. With
                    // antes 100, melhor 40 and depois 60, curvatura is 80 and t = 40 / 160 = 0.25,
                    // so the shift grows by 0.25 and melhor becomes the vertex value 37.5.
                    double antes = Erro(melhorD - 1), depois = Erro(melhorD + 1), curvatura = antes + depois - 2 * melhor;
                    if (curvatura > 0)
                    {
                        double t = Math.Clamp((antes - depois) / (2 * curvatura), -.5, .5);
                        desloc += t;
                        melhor += (depois - antes) * t / 2 + curvatura * t * t / 2;
                    }
                }
                // Skips shifts under a quarter pixel, matches whose error stays above the absolute
                // limit, and shifts that cut the zero-shift error by less than 35 %.
                if (Math.Abs(desloc) < .25 || melhor > 3072 || melhor > erro0 * .65) continue;
                // Spreads the shift over the window with triangular weights, 1 at the centre down
                // to 1/(janela + 1) at the ends, so nearby edges blend smoothly.
                for (int k = -janela; k <= janela; k++)
                {
                    double w = 1 - (double)Math.Abs(k) / (janela + 1);
                    peso[i + k] += w;
                    soma[i + k] += desloc * w;
                }
            }

            // The copy is taken once, just before the first write, and both sides read from it, so
            // every sample comes from pixels as they were before this pass.
            for (int n = alcance; n < h - alcance; n++)
            {
                if (peso[n] == 0) continue;
                copia ??= kit.Copia();
                // Dividing by at least 1 damps rows with little support: soma 1 and peso 0.5 give
                // a shift of 1, not 2.
                double desloc = soma[n] / Math.Max(1, peso[n]);
                // Columns run from 2 table pixels outside the seam to 12 inside the sleeve, and
                // only part 1 pixels are rewritten.
                for (int largura = 12 * escala, dx = -2 * escala; dx < largura; dx++)
                {
                    int px = (int)Math.Round(xCostura[n]) - sinal * dx;
                    if (Peca(px / escala, (y0 + n) / escala) != 1) continue;
                    // The shift is full at and outside the seam and fades linearly to zero at
                    // largura: at scale 1, dx = 6 keeps half of it.
                    double fc = n + desloc * (1 - (double)Math.Max(0, dx) / largura);
                    // fm is capped at h − 2 so that fm + 1 is a valid row; fx follows the seam's
                    // horizontal drift between the two rows.
                    int fm = Math.Min((int)Math.Floor(fc), h - 2);
                    double fx = xCostura[fm] + (fc - fm) * (xCostura[fm + 1] - xCostura[fm]);
                    kit.Set(px, y0 + n, Amostrar.Bilinear(copia, px + fx - xCostura[n], y0 + fc));
                }
            }
        }
    }

    /// <summary>
    /// Squared Euclidean RGB distance, from 0 up to 3 × 255² = 195075.
    /// </summary>
    private static int DistanciaRgb(Cor a, Cor b)
    {
        int dr = a.R - b.R, dg = a.G - b.G, db = a.B - b.B;
        return dr * dr + dg * dg + db * db;
    }

    /// <summary>
    /// The stream must start with a six-character tag and two ushorts equal to N, otherwise
    /// InvalidDataException is thrown.
    /// </summary>
    private static (ushort[] q, byte[] p) Ler(string nome)
    {
        using var s = Recursos.Abrir(nome) ?? throw new System.IO.FileNotFoundException(nome);
        return Ler(s, nome);
    }

    /// <summary>Reads a table from its compressed stream; nome names it in the exception.</summary>
    internal static (ushort[] q, byte[] p) Ler(System.IO.Stream s, string nome)
    {
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var r = new System.IO.BinaryReader(gz);
        if (new string(r.ReadChars(6)) != "FM2627" || r.ReadUInt16() != N || r.ReadUInt16() != N) throw new System.IO.InvalidDataException(nome);

        // 4·N² bytes form 2·N² ushorts, the x and y pairs; BlockCopy takes them in machine byte
        // order, then N² part bytes follow.
        var raw = r.ReadBytes(N * N * 8 / 2);
        var q = new ushort[2 * N * N];
        System.Buffer.BlockCopy(raw, 0, q, 0, raw.Length);
        return (q, r.ReadBytes(N * N));
    }

    /// <summary>
    /// Part code at a table pixel with the Completa bit removed; x and y must lie in 0..N−1.
    /// </summary>
    public static byte Peca(int x, int y) => (byte)(Tabela.Value.p[y * N + x] & 127);

    /// <summary>Cópia da tabela em que a barra do meião recebe os ajustes medidos (meiao_fm26_fm27.bin).</summary>
    private static ushort[] MapearMeiao((ushort[] q, byte[] p) tabela)
    {
        // Starts from the AlinharBarra result, so the bar mirroring and the measured offsets add
        // up.
        var q = AlinharBarra(tabela);

        using var s = Recursos.Abrir("meiao_fm26_fm27.bin");
        // Recurso ausente: mantém o resultado padrão (AlinharBarra).
        if (s == null)
            return q;
        using var r = new System.IO.BinaryReader(s);

        // Deslocamentos (x, y) numa grade 24x17 por lado.
        var deslocamentos = new short[2, 24, 17, 2];
        for (int lado = 0; lado < 2; lado++)
            for (int iv = 0; iv < 24; iv++)
                for (int iu = 0; iu < 17; iu++)
                    for (int k = 0; k < 2; k++) deslocamentos[lado, iv, iu, k] = r.ReadInt16();

        // Two sock rectangles, x 4..236 and 790..1022, rows 454..685. Only pixels whose whole part
        // byte is 4 are changed, so pixels carrying the Completa bit are skipped, and so are
        // pixels without a source.
        for (int lado = 0; lado < 2; lado++)
        {
            int x0 = lado == 0 ? 4 : 790;
            for (int y = 454; y <= 685; y++)
            {
                for (int x = x0; x <= x0 + 232; x++)
                {
                    int i = y * N + x;
                    if (tabela.p[i] != 4 || q[2 * i] == SemOrigem) continue;
                    // u spans 0..16 across 232 columns and v spans 0..23 across 231 rows; capping
                    // the cell at 15 and 22 keeps iu + 1 and iv + 1 inside the grid. At x = x0 +
                    // 116, u = 8.
                    double u = (x - x0) * 16 / 232.0, v = (y - 454) * 23 / 231.0;
                    int iu = System.Math.Min((int)u, 15), iv = System.Math.Min((int)v, 22);
                    double du = u - iu, dv = v - iv;
                    for (int k = 0; k < 2; k++)
                    {
                        double a = (1 - du) * deslocamentos[lado, iv, iu, k] + du * deslocamentos[lado, iv, iu + 1, k];
                        double b = (1 - du) * deslocamentos[lado, iv + 1, iu, k] + du * deslocamentos[lado, iv + 1, iu + 1, k];
                        // Offsets are relative to the identity in sixteenths: at x 100 with an
                        // offset of 24, the value is 1624, read back as 101.5; the clamp keeps it
                        // at most 1023 × 16.
                        double valor = 16.0 * (k == 0 ? x : y) + (1 - dv) * a + dv * b;
                        q[2 * i + k] = (ushort)System.Math.Round(System.Math.Clamp(valor, 0, 16368.0));
                    }
                }
            }
        }
        return q;
    }

    /// <summary>
    /// Barra do meião: na parte de baixo (y &gt;= 978) puxa a leitura vertical de
    /// cada pixel para a do pixel espelhado.
    /// </summary>
    private static ushort[] AlinharBarra((ushort[] q, byte[] p) tabela)
    {
        // Works on a clone, so the shared table stays unchanged.
        var q = (ushort[])tabela.q.Clone();
        for (int y = 978; y < N; y++)
        {
            for (int x = 298; x <= 330; x++)
            {
                // j mirrors x around 165.5: x 298 pairs with 33, x 330 with 1. Only the vertical
                // channel (2i + 1) is rewritten.
                int i = y * N + x, j = y * N + 331 - x;
                if ((tabela.p[i] & 127) != 3 || (tabela.p[j] & 127) != 3) continue;
                int yAqui = tabela.q[2 * i + 1], yEspelho = tabela.q[2 * j + 1];
                if (yAqui == SemOrigem || yEspelho == SemOrigem) continue;
                // The blend ramps in over x 298..314 and rows 978..990, and the two ramps
                // multiply: x 306 at row 984 gives 0.5 × 0.5 = 0.25.
                double peso = System.Math.Clamp((x - 298) / 16.0, 0, 1) *
                               System.Math.Clamp((y - 978) / 12.0, 0, 1);
                q[2 * i + 1] = (ushort)System.Math.Round(yAqui + peso * (yEspelho - yAqui));
            }
        }
        return q;
    }

    /// <summary>
    /// Converte o kit do molde do FM 26 para o do FM 27, com os ajustes de
    /// cava, anel, punhos e superfície curta; com pes, usa a origem dele.
    /// </summary>
    public static Imagem Converter(Imagem fm26, ResultadoConversao? pes = null)
    {
        // Sock protection applies only without pes; the remaining passes run in a fixed order on
        // the converted image.
        var img = Converter(fm26, pes, null, protegerMeiao: pes == null);
        AlinharListrasDaCava(img);
        AjustarAnel(img);
        // The sock top is reshaped only for pes input; cuff bands here are only for plain input,
        // because the private Converter already runs them with pes readings.
        if (pes != null) AjustarTopoDoMeiao(img);
        if (pes == null) AjustarFaixasDosPunhos(img, fm26, null, null);
        ForrarPunhos(img, pes != null);
        AplicarSuperficieCurta(img, fm26, pes);
        // The pes collar map is painted last, so it overrides every earlier pass; the map is
        // picked by output width.
        if (pes is { ModeloGolaPes: 1 })
        {
            PintarMapa(img, pes.Pes, img.Largura == 2048 ? GolaPesHd.Value : GolaPes.Value);
        }

        return img;
    }

    internal static Imagem PrepararBordasPes(Imagem pes)
    {
        // Records are written into the copy but read from the original, so one record never sees
        // another record's result.
        var img = pes.Copia();
        var lista = SangriaPes.Value;
        for (int i = 0; i < lista.Length; i += 8)
        {
            int x = BitConverter.ToUInt16(lista, i), y = BitConverter.ToUInt16(lista, i + 2);
            int ox = BitConverter.ToUInt16(lista, i + 4), oy = BitConverter.ToUInt16(lista, i + 6);
            img.Set(x, y, pes.Get(ox, oy));
        }
        return img;
    }

    private static void AjustarBarraELaterais(Imagem kit, Imagem pes, Conversor.OrigemPes origem)
    {
        // Works in 2048-scale units: escala is 1 for 2048-wide output and 2 for 1024.
        var limites = BordasTroncoPes.Value;
        double Contorno(int canal, int indice)
        {
            int c = canal * 2048 + indice;
            // Smooths a channel with weights 1, 2, 3, 2, 1 at offsets −6, −3, 0, 3, 6, divided by
            // 9.
            return (limites[c - 6] + 2 * limites[c - 3] + 3 * limites[c] + 2 * limites[c + 3] + limites[c + 6]) / 9.0;
        }
        var (q, p) = Tabela.Value;
        double escala = 2048.0 / kit.Largura;
        // Only the upper band (ry < 810) and the lower band (ry ≥ 1460) are touched; the rows
        // between are skipped.
        for (int y = (int)(268 / escala); y <= 2005 / escala; y++)
        {
            double ry = (y + .5) * escala - .5;
            bool cima = ry < 810;
            if (!cima && ry < 1460) continue;
            int iy = (int)Math.Round(ry);
            // The edge row is clamped to at least 300 above and at most 1970 below, so edge
            // lookups stay in the measured range.
            int h = cima ? Math.Max(300, iy) : Math.Min(1970, iy);
            int esq = limites[h], dir = limites[2048 + h];
            for (int x = (int)(esq / escala) - 2; x <= (dir + 2) / escala; x++)
            {
                double rx = (x + .5) * escala - .5;
                int ix = (int)Math.Round(rx);
                bool ladoEsq = rx < (esq + dir) * .5;
                double borda = Contorno(ladoEsq ? 0 : 1, h);
                int canal = cima ? 2 : 3;
                double faixa = limites[canal * 2048 + ix];
                // The band row is smoothed only where the values 6 columns to each side agree
                // within 4, so sharp steps keep their raw value.
                if (Math.Abs(limites[canal * 2048 + ix - 6] - faixa) < 4 && Math.Abs(limites[canal * 2048 + ix + 6] - faixa) < 4)
                    faixa = Contorno(canal, ix);
                double dLado = ladoEsq ? rx - borda : borda - rx;
                double dFaixa = cima ? ry - faixa : faixa - ry;
                // dLado and dFaixa are distances inward from the side edge and from the band;
                // pixels more than one unit outside either one are skipped.
                if (dLado < -1 || dFaixa < -1) continue;
                if (dLado >= 48 && dFaixa >= 48) continue;
                if (rx < limites[iy] - 1 || rx > limites[2048 + iy] + 1) continue;
                // The target point is pushed inward by 48 − d, so reading near an edge comes from
                // deeper in the torso.
                double tx = rx + (ladoEsq ? 1 : -1) * Math.Max(0, 48 - dLado);
                double ty = ry + (cima ? 1 : -1) * Math.Max(0, 48 - dFaixa);
                // The 2048 point is turned into table coordinates, (t + 0.5)/2 − 0.5, and must
                // resolve in part 2 and then through the pes reading.
                if (!OrigemBilinear(q, p, (tx + .5) / 2 - .5, (ty + .5) / 2 - .5, 2, out double ox, out double oy) ||
                    !origem.Ler(ox, oy, 1, 0, 0, 1, 2, out _, out double fx, out double fy, out _)) continue;
                // Near an edge, the pes coordinate is pulled toward a fixed centre in proportion
                // to the distance, which mirrors the inward push.
                if (dLado < 48)
                {
                    double centro = ladoEsq ? 703.5 : 1343.5;
                    fx = centro + (fx - centro) * Math.Clamp(dLado / 48, 0, 1);
                }
                if (dFaixa < 48)
                {
                    double centro = cima ? 47.5 : 1855.5;
                    fy = centro + (fy - centro) * Math.Clamp(dFaixa / 48, 0, 1);
                }
                // The blend weight ramps over 48 units from the 810 and 1460 limits: ry 786 gives
                // 0.5.
                double peso = Math.Clamp((cima ? 810 - ry : ry - 1460) / 48, 0, 1);
                var cor = Amostrar.Bicubica(pes, fx, fy) with { A = 255 };
                kit.Set(x, y, peso == 1 ? cor : MisturarTecido(kit.Get(x, y), cor, peso));
            }
        }
    }

    private static void AplicarSuperficieCurta(Imagem kit, Imagem fm26, ResultadoConversao? pes)
    {
        // e is the output scale; pes input goes through AjustarBarraELaterais before the side
        // surface is painted.
        int e = kit.Largura / N;
        var origem = pes == null ? null : Conversor.OrigemPes.De(pes);
        if (origem != null)
            AjustarBarraELaterais(kit, pes!.Pes, origem);
        var (q, p0) = pes == null ? TabelaDoFm26.Value : Tabela.Value;
        var m = (pes == null ? (e == 2 ? CurtaFm26Hd : CurtaFm26) : (e == 2 ? CurtaPesHd : CurtaPes)).Value;
        var origemSetor = pes?.Pes ?? fm26;
        for (int i = 0; i < m.q.Length; i += 2)
        {
            if (m.q[i] == SemOrigem) continue;
            int x = m.x0 + (i / 2) % m.w, y = m.y0 + (i / 2) / m.w;
            double u = (x + .5) / e - .5, v = (y + .5) / e - .5;
            // The weight is zero within 139 table pixels of column 513.5 and reaches 1 at 188; u =
            // 677 gives 0.5, which the smoothstep below leaves at 0.5.
            double peso = Math.Clamp((Math.Abs(u - 513.5) - 139) / 49, 0, 1);
            if (peso == 0) continue;
            peso = peso * peso * (3 - 2 * peso);
            // Map values are sixteenths of a 1024 grid, rescaled to the actual source size.
            double fx = (m.q[i] / 16.0 + .5) * origemSetor.Largura / 1024 - .5;
            double fy = (m.q[i + 1] / 16.0 + .5) * origemSetor.Altura / 1024 - .5;
            // In the blend zone the map reading is pulled toward the ordinary table reading.
            if (peso < 1)
            {
                if (!OrigemBilinear(q, p0, u, v, 2, out double ox, out double oy)) continue;
                double rx = (ox + .5) * origemSetor.Largura / 1024 - .5, ry = (oy + .5) * origemSetor.Altura / 1024 - .5;
                // && binds tighter than ||: a pixel is skipped when the pes reading fails or when
                // the two readings differ by more than 110 scaled pixels.
                if (origem != null && !origem.Ler(ox, oy, 1, 0, 0, 1, 2, out _, out rx, out ry, out _) ||
                    Math.Abs(fx - rx) + Math.Abs(fy - ry) > 110 * origemSetor.Largura / N) continue;
                fx = rx + (fx - rx) * peso;
                fy = ry + (fy - ry) * peso;
            }
            kit.Set(x, y, Amostrar.Bicubica(origemSetor, fx, fy) with { A = 255 });
        }
    }

    private static void AjustarTopoDoMeiao(Imagem kit)
    {
        int e = kit.Largura / N;
        // Rows are processed from bottom to top, so every row read (at or above the current one)
        // has not yet been rewritten.
        for (int ay = 548 * e - 1; ay >= 454 * e; ay--)
        {
            double ry = (ay + .5) / e;
            // The shift is 0.26 × min(ry − 454, 50), at most 13 table pixels. At ry 526 that is
            // 13, and v = 0.5 smooths it to 6.5, so the row reads 6.5·e rows higher.
            double w = Math.Min(ry - 454, 50) * .26;
            double v = Math.Clamp((548 - ry) / 44, 0, 1);
            w *= v * v * (3 - 2 * v);
            double ax = ay - e * w;
            for (int lado = 0; lado < 2; lado++)
            {
                int x0 = lado == 0 ? 4 : 790;
                for (int x = x0 * e; x < (x0 == 4 ? 236 : 1022) * e; x++)
                    kit.Set(x, ay, Amostrar.Bilinear(kit, x, ax));
            }
        }
    }

    private static void AjustarFaixasDosPunhos(Imagem kit, Imagem origem, double[]? pesX, double[]? pesY)
    {
        // comPes means pes readings are present. Source coordinates are then in 2048 units
        // (ladoFonte), otherwise in 1024.
        bool comPes = pesY != null;
        var (q, _) = comPes ? Tabela.Value : TabelaDoFm26.Value;
        int e = kit.Largura / N;
        double ladoFonte = comPes ? 2048.0 : N;
        // longo selects the long band (part 1) or the short band (part 2); esquerda selects the left side,
        // and the right side is mirrored through xx.
        foreach (bool longo in new[] { false, true })
            foreach (bool esquerda in new[] { true, false })
            {
                double inicio = longo ? (esquerda ? 27.25 : 24) : (esquerda ? 246.5 : 245);
                double yTopo = longo ? 14 : 411.5, yFundo = longo ? 321.5 : 721.25;
                double refX = longo ? (comPes ? 8 : (esquerda ? 7.30 : 7)) : (comPes ? (esquerda ? 490.5 : 491) : (esquerda ? 251.9 : 250.5));
                double fonteTopo = longo ? (comPes ? 223 : 7.50) : (comPes ? 734 : 413);
                double fonteFundo = longo ? (comPes ? 562 : 314.50) : (comPes ? 1170 : 720);
                int largura = longo ? 36 : 30;
                for (int y = (int)((yTopo - 2) * e); y < (yFundo + 2) * e; ++y)
                {
                    // h is the row's fraction between yTopo and yFundo, used to interpolate the
                    // band's source row linhaFonte.
                    double h = Math.Clamp(((y + .5) / e - yTopo) / (yFundo - yTopo), 0.0, 1.0);
                    double linhaFonte = fonteTopo + h * (fonteFundo - fonteTopo) - 0.5;
                    int coluna = (int)inicio + largura;
                    int cy = y / e * N + (esquerda ? coluna : N - 1 - coluna);
                    // Reads the source row at the column just past the band; it replaces the
                    // interpolation when it falls between fonteTopo and fonteFundo.
                    double yOrigem = comPes ? pesY![cy] : q[cy * 2 + 1] / 16.0;
                    if (yOrigem >= fonteTopo && yOrigem <= fonteFundo) linhaFonte = yOrigem;
                    double origY = longo ? LinhaDoPunhoLongo((y + .5) / e, esquerda, comPes) : linhaFonte;
                    for (int x = (int)((inicio - 10) * e); x < (inicio + largura) * e; x++)
                    {
                        int xx = esquerda ? x : kit.Largura - 1 - x;
                        if (Peca(xx / e, y / e) != (longo ? 1 : 2)) continue;
                        double d = (x + .5) / e - inicio;
                        double t = Math.Max(0, d);
                        // Inside the band the distance is stretched piecewise. Without pes on the
                        // long band, t = 5 gives 3 × 1.6 + 2 × 0.7 = 6.2.
                        double lx = longo ? Math.Min(t, 5) * 1.45 + Math.Max(0, t - 5) * .72 : t * (comPes ? .78 : 1);
                        if (longo && !comPes) lx = Math.Min(t, 3) * 1.6 + Math.Clamp(t - 3, 0, 8) * .70 + Math.Max(0, t - 11) * 1.05;
                        double lc = comPes ? (longo ? Math.Max(0, -d - .5) * 1.8 : 0) : d * (longo ? .67 : 1);
                        double lin = d < 0 ? lc : lx;
                        double xFonte = refX + lin * (comPes ? 2 : 1);
                        double xRef = (esquerda ? xFonte : ladoFonte - xFonte) * origem.Largura / ladoFonte - .5;
                        double yRef = (linhaFonte + (origY - linhaFonte) * Math.Clamp(1 - t / largura, 0, 1) + .5) * origem.Altura / ladoFonte - .5;
                        // Over the last 10 units of the band, w drops to 0 and the sample moves to
                        // the pixel's own table or pes reading.
                        double w = Math.Clamp((largura - d) / 10, 0, 1);
                        int i = y / e * N + xx / e;
                        if (w < 1)
                        {
                            double fx = comPes ? pesX![i] : q[i * 2] / 16.0;
                            double fy = comPes ? pesY![i] : q[i * 2 + 1] / 16.0;
                            // Missing readings (NaN, or SemOrigem/16, which exceeds ladoFonte)
                            // leave the pixel unchanged.
                            if (!double.IsFinite(fx) || !double.IsFinite(fy) || fx >= ladoFonte || fy >= ladoFonte) continue;
                            xRef += (1 - w) * ((fx + .5) * origem.Largura / ladoFonte - .5 - xRef);
                            yRef += (1 - w) * ((fy + .5) * origem.Altura / ladoFonte - .5 - yRef);
                        }
                        var c = Amostrar.Bicubica(origem, xRef, yRef) with { A = 255 };
                        // For the short band with pes, pixels left of inicio − 1 fade toward a
                        // base kit colour, fully at d ≤ −3: d = −2 gives half.
                        if (comPes && !longo && d < -1)
                        {
                            var baseKit = kit.Get(esquerda ? 800 : 821, 703);
                            c = MisturarTecido(c, baseKit, Math.Clamp((-1 - d) / 2.0, 0, 1));
                        }
                        kit.Set(xx, y, c);
                    }
                }
            }
    }

    private static Cor MisturarTecido(Cor baseKit, Cor tecido, double peso)
    {
        // Linear per-channel blend with rounding: base 100, fabric 200, weight 0.25 gives 125;
        // alpha is always 255.
        byte Canal(byte a, byte b) => (byte)Math.Round(a + peso * (b - a));
        return new(Canal(baseKit.R, tecido.R), Canal(baseKit.G, tecido.G), Canal(baseKit.B, tecido.B), 255);
    }

    private static void ForrarPunhos(Imagem kit, bool doPes)
    {
        int e = kit.Largura / N;
        // Both background colours are read before the loop, so records written later do not change
        // them.
        var fundoEsquerdo = kit.Get(800 * e, 703 * e);
        var fundoDireito = kit.Get(821 * e, 702 * e);
        foreach (var (esc, x, y, ox, oy, w) in ForroDosPunhos.Value)
        {
            // Only records whose scale byte matches the output scale are applied.
            if (esc != e) continue;
            if (doPes)
            {
                // For pes input, the record's pixel takes one of the two background colours,
                // depending on which side of column 810·e it lies.
                kit.Set(x, y, x < 810 * e ? fundoEsquerdo : fundoDireito);
                continue;
            }
            if (w == 0) continue;
            // Otherwise the pixel blends toward a lining colour sampled from the kit itself, so
            // records later in the list can see earlier writes.
            var forro = Amostrar.Bilinear(kit, (ox + .5) * e - .5, (oy + .5) * e - .5);
            var atual = kit.Get(x, y);
            kit.Set(x, y, MisturarTecido(atual, forro, w));
        }
    }

    /// <summary>
    /// Runs only the private conversion with no pes, no fm24 and no sock protection; none of the
    /// public Converter passes are applied.
    /// </summary>
    internal static Imagem DeFcViaFm26(Imagem fm26)
        => Converter(fm26, pes: null, fm24: null);

    private static void AjustarAnel(Imagem kit)
    {
        // Copies a block of 119·e pixels at (455·e, 536·e), 4 bytes per pixel and row by row, so
        // the warp reads unwarped pixels.
        int e = kit.Largura / N, L = 119 * e, x0 = 455 * e, y0 = 536 * e;
        var orig = new Imagem(L, L);
        for (int y = 0; y < L; y++)
            System.Buffer.BlockCopy(kit.Px, ((y0 + y) * kit.Largura + x0) * 4, orig.Px, y * L * 4, L * 4);

        for (int y = 0; y < L; y++)
        {
            for (int x = 0; x < L; x++)
            {
                // dx and dy are the offsets, in table pixels, from the centre of the block; pixels
                // at radius 59 or more are left unchanged.
                double dx = (x + .5) / e - 59 - .5, dy = (y + .5) / e - 59 - .5, r = Math.Sqrt(dx * dx + dy * dy);
                if (r >= 59) continue; // lá fora o padrão não muda nada
                // The weight is zero at the rim and full within radius 47, and it is scaled by e:
                // r = 53 gives a smoothstep of 0.5.
                double w = System.Math.Clamp((59 - r) / 12.0, 0, 1); w = w * w * (3 - 2 * w) * e;
                kit.Set(x0 + x, y0 + y, Amostrar.Bicubica(orig, x + w * dx * 0.0888888888888888, y + w * (2 + dy * 0.05617977528089879)));
            }
        }
    }

    /// <summary>
    /// The fm24 image is first turned into the fm26 layout by Fm24.ParaFm26, then the private
    /// Converter reads the sock and the shirt and collar maps straight from fm24.
    /// </summary>
    public static Imagem DeFm24(Imagem fm24)
        => Converter(Fm24.ParaFm26(fm24, true), null, fm24, false);

    private static void LimitarLeituraDoMeiao(int x, ref double u, ref double v)
    {
        // Clamps a source reading into the sock area on the pixel's own side, left when x < 512: u
        // 240 on the left becomes 232.
        bool esquerda = x < 512;
        u = esquerda ? Math.Clamp(u, 8, 232) : Math.Clamp(u, 792, 1015);
        v = Math.Clamp(v, esquerda ? 435 : 436, 699);
    }

    private static Imagem Converter(Imagem fm26, ResultadoConversao? pes, Imagem? fm24, bool protegerMeiao = false)
    {
        // The HD output path is taken only without pes and for a 2048×2048 input; base1024 is
        // always the 1024 version of the source.
        bool emHd = pes == null && fm26.Largura == 2048 && fm26.Altura == 2048;
        var base1024 = fm26.Largura == N && fm26.Altura == N ? fm26 : fm26.Redimensionar(N, N);
        var origem = pes == null ? null : Conversor.OrigemPes.De(pes);
        // With pes, the base table is used with BarraPes coordinates; otherwise the adjusted
        // table, with BarraFm26 when the sock is protected.
        var (q, p0) = pes != null ? Tabela.Value : TabelaDoFm26.Value;
        if (pes != null) q = BarraPes.Value;
        else if (protegerMeiao) q = BarraFm26.Value;
        // p is cloned because this conversion and its hole passes rewrite part bytes and clear
        // Completa bits.
        var p = (byte[])p0.Clone();

        var kit = new Imagem(N, N);
        var pesX = origem == null ? null : new double[N * N];
        var pesY = origem == null ? null : new double[N * N];
        var ilha = origem == null ? null : new int[N * N];
        // NaN marks pixels that have no pes reading; EstenderPeloPes and AjustarFaixasDosPunhos
        // test for it.
        if (pesX != null) { Array.Fill(pesX, double.NaN); Array.Fill(pesY!, double.NaN); }

        // Each row writes only its own pixels and its own array entries, which lets the rows run
        // in parallel.
        Parallel.For(0, N, y =>
        {
            for (int x = 0; x < N; x++)
            {
                int i = y * N + x;
                byte peca = (byte)(p[i] & 127);
                if (fm24 != null && peca == 4)
                {
                    kit.Set(x, y, AmostrarMeiaFm24(fm24, x, y));
                    p[i] = 4;
                    continue;
                }
                // Parts 0, 5 and 6, pixels without a source and flagged pixels are skipped here
                // and handled by the hole passes.
                if (peca == 0 || peca == 5 || peca == 6 || q[i * 2] == SemOrigem) continue;
                if ((p[i] & Completa) != 0) continue;
                double u = q[i * 2] / 16.0, v = q[i * 2 + 1] / 16.0;
                // On the fm24 path, part 3 rows above 850 blend from y − 6 at row 812 to the table
                // value at 850: row 831 gets halfway.
                if (fm24 != null && peca == 3 && y < 850)
                {
                    double t = Math.Clamp((y - 812) / 38.0, 0, 1);
                    v = y - 6 + t * (v - (y - 6));
                }
                if (protegerMeiao && peca == 4 && y < 686) LimitarLeituraDoMeiao(x, ref u, ref v);
                // The collar is never read from pes; other parts pass the local derivatives of the
                // mapping to origem.Ler.
                if (origem != null && peca != Gola)
                {
                    Jacobiano(q, p0, x, y, out double jxx, out double jxy, out double jyx, out double jyy);
                    if (origem.Ler(u, v, jxx, jxy, jyx, jyy, peca, out var cor, out double ox, out double oy, out int ilhaDaPeca))
                    {
                        kit.Set(x, y, cor);
                        pesX![i] = ox;
                        pesY![i] = oy;
                        ilha![i] = ilhaDaPeca;
                        continue;
                    }
                }
                kit.Set(x, y, Amostrar.Bicubica(base1024, u, v) with { A = 255 });
            }
        });
        // Extrapolating pes readings first clears the Completa bit on those pixels, so Completar
        // no longer treats them as holes.
        if (origem != null)
            EstenderPeloPes(kit, p, origem, pesX!, pesY!, ilha!);

        // Holes are filled before bleeding, so the 4-pixel bleed into background copies filled
        // colours as well.
        Completar(kit, p);
        Sangrar(kit, p, 4);

        // Fallback colour for any pixel that still has alpha 0 after filling and bleeding.
        var principal = Conversor.CorPrincipal(base1024, 10, 10, 330, 300);

        for (int i = 0; i < N * N; i++)
            if (kit.Px[i * 4 + 3] == 0) kit.Set(i % N, i / N, principal);

        // Colour painted over the collar interior, then the collar edge is median-cleaned.
        var miolo = Conversor.CorPrincipal(base1024, 500, 580, 530, 608);
        PintarDentroDaGola(kit, 1, miolo);
        LimparBordaDaGola(kit, 1);

        // The fm24 shirt and collar maps override the converted pixels before the signature is
        // copied.
        if (fm24 != null)
        {
            PintarMapa(kit, fm24, CamisaFm24.Value);
            PintarMapa(kit, fm24, GolaFm24.Value);
        }

        Assinatura(kit, base1024);

        // Alpha is forced to 255 everywhere before the cuff bands and the upscaling.
        for (int i = 3; i < kit.Px.Length; i += 4)
            kit.Px[i] = 255;

        // Cuff bands use the pes readings at 1024 before any upscaling.
        if (pes != null && pesY != null)
            AjustarFaixasDosPunhos(kit, pes.Pes, pesX, pesY);

        // Pes HD input: the 1024 result is upscaled, then part 2 pixels (whole byte 2, so never
        // flagged) are re-read from pes at 2x, except in a 124×124 box around (514, 596).
        if (pes is { EntradaHd: true })
        {
            var ampliado = kit.Redimensionar(2048, 2048);
            Parallel.For(0, ampliado.Altura, y =>
            {
                for (int x = 0; x < ampliado.Largura; x++)
                {
                    double tx = (x + .5) / 2 - .5, ty = (y + .5) / 2 - .5;
                    int i = y / 2 * N + x / 2;
                    if (p[i] != 2) continue;
                    if (Math.Abs(tx - 514) < 62 && Math.Abs(ty - 596) < 62) continue;
                    if (OrigemBilinear(q, p, tx, ty, 2, out double fx, out double fy) &&
                        origem!.Ler(fx, fy, .5, 0, 0, .5, 2, out var cor, out _, out _, out _))
                        ampliado.Set(x, y, cor with { A = 255 });
                }
            });
            return ampliado;
        }

        // Plain 2048 input goes through EmHd; the collar interior and edge are painted again
        // because EmHd resamples them.
        if (!emHd) return kit;
        var hd = EmHd(kit, fm26, base1024, q, p, protegerMeiao);
        PintarDentroDaGola(hd, 2, miolo);
        LimparBordaDaGola(hd, 2);
        return hd;
    }

    internal static (int x0, int y0, int w, ushort[] q) LerMapa(string nome)
    {
        using var s = Recursos.Abrir(nome) ?? throw new System.IO.FileNotFoundException(nome);
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var r = new System.IO.BinaryReader(gz);
        // Header of four ushorts: region origin x and y, width and height, followed by width ×
        // height pairs of source coordinates.
        int x0 = r.ReadUInt16(), y0 = r.ReadUInt16(), w = r.ReadUInt16(), h = r.ReadUInt16();
        var q = new ushort[2 * w * h];
        for (int i = 0; i < q.Length; i++) q[i] = r.ReadUInt16();
        return (x0, y0, w, q);
    }

    // q vale SemOrigem onde nada será lido.
    internal static void PintarMapa(Imagem kit, Imagem fonte, (int x0, int y0, int w, ushort[] q) mapa)
    {
        var (x0, y0, w, q) = mapa;
        // Pair index i/2 gives column (i/2) % w and row (i/2) / w inside the region.
        for (int i = 0; i < q.Length; i += 2)
        {
            if (q[i] == SemOrigem) continue;
            // Sixteenths of a 1024 grid rescaled to the source: q 1600 on a 2048 source gives
            // (100.5) × 2 − 0.5 = 200.5.
            double fx = (q[i] / 16.0 + .5) * fonte.Largura / 1024.0 - .5;
            double fy = (q[i + 1] / 16.0 + .5) * fonte.Altura / 1024.0 - .5;
            kit.Set(x0 + (i / 2) % w, y0 + (i / 2) / w, Amostrar.Bicubica(fonte, fx, fy) with { A = 255 });
        }
    }

    private static Cor AmostrarMeiaFm24(Imagem fm24, int x, int y)
    {
        // Rows from 687 down read a fixed column i1 and a fixed row 423.5; the rows above sweep a
        // 199-wide strip that starts at i0.
        bool baixo = y >= 687;
        bool esq = baixo ? x > 18 : x < 512;
        double i0 = esq ? 190 : 398, i1 = esq ? 351.4 : 435.0, cx = esq ? 160.3 : 864.0;
        // The fractional part of u wraps the horizontal position into the strip: u 1.25 on the
        // left gives 190 + 199 × 0.25 = 239.75.
        double u = (i1 - i0) / 199 + (x + .5 - cx) / 229.51;
        double i = baixo ? i1 : i0 + 199 * (u - Math.Floor(u));
        // The clamp keeps the sample half a pixel inside the strip.
        i = Math.Clamp(i, i0 + .5, i0 + 199 - .5);
        double y5 = y + .5;
        // The source row is piecewise linear: one slope above row 454 and another below it.
        double y24 = baixo ? 423.5 : y5 < 454 ? 423.5 + (y5 - 440) * 19.5 / 14 : 443 + (y5 - 454) * 246.79999999999995 / 230.79999999999995;
        return Amostrar.Bicubica(fm24, i * fm24.Largura / 1024.0 - .5, y24 * fm24.Altura / 1024.0 - .5) with { A = 255 };
    }

    /// <summary>Acabamento de um kit já no molde do FM 27: completa, sangra e pinta gola e assinatura.</summary>
    public static Imagem AcabarDireto(Imagem kit, Imagem fm26)
    {
        // Unlike Converter, this mutates and returns the kit it is given and never produces HD
        // output.
        var base1024 = fm26.Largura == N && fm26.Altura == N ? fm26 : fm26.Redimensionar(N, N);
        var p = (byte[])Tabela.Value.p.Clone();
        for (int i = 0; i < N * N; i++)
        {
            byte peca = (byte)(p[i] & 127);
            // Opaque pixels keep their part without the flag; transparent pixels of parts other
            // than 0, 5 and 6 are flagged as holes to fill.
            if (kit.Px[i * 4 + 3] != 0) p[i] = peca;
            else if (peca != 0 && peca != 5 && peca != 6) p[i] = (byte)(peca | Completa);
        }
        Completar(kit, p);
        Sangrar(kit, p, 4);

        var principal = Conversor.CorPrincipal(base1024, 10, 10, 330, 300);
        for (int i = 0; i < N * N; i++)
            if (kit.Px[i * 4 + 3] == 0) kit.Set(i % N, i / N, principal);

        var miolo = Conversor.CorPrincipal(base1024, 500, 580, 530, 608);
        PintarDentroDaGola(kit, 1, miolo);
        LimparBordaDaGola(kit, 1);
        Assinatura(kit, base1024);

        for (int i = 3; i < kit.Px.Length; i += 4)
            kit.Px[i] = 255;
        return kit;
    }

    // Mediana 3x3 na beirada da gola.
    private static void LimparBordaDaGola(Imagem img, int escala)
    {
        var borda = BeiradaDaGola.Value;
        // The median reads from a copy, so pixels already cleaned do not feed their neighbours.
        var copia = img.Copia();
        Span<byte> r = stackalloc byte[9];
        Span<byte> g = stackalloc byte[9];
        Span<byte> b = stackalloc byte[9];
        for (int y = 500 * escala; y < 700 * escala; y++)
        {
            for (int x = 430 * escala; x < 600 * escala; x++)
            {
                // Output pixels map to the table by integer division by the scale.
                if (!borda[y / escala * N + x / escala]) continue;
                int n = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++, n++)
                    {
                        var c = copia.Get(x + dx, y + dy);
                        r[n] = c.R;
                        g[n] = c.G;
                        b[n] = c.B;
                    }
                // Each channel is sorted on its own, and entry 4 of the 9 is the median.
                r.Sort();
                g.Sort();
                b.Sort();
                img.Set(x, y, new Cor(r[4], g[4], b[4], 255));
            }
        }
    }

    private static void PintarDentroDaGola(Imagem img, int escala, Cor cor)
    {
        // The interior mask is at 1x; at scale 2 each table pixel covers a 2×2 block.
        var dentro = DentroDaGola.Value;
        for (int y = 500 * escala; y < 700 * escala; y++)
            for (int x = 430 * escala; x < 600 * escala; x++)
                if (dentro[y / escala * N + x / escala])
                    img.Set(x, y, cor with { A = 255 });
    }

    /// <summary>
    /// Takes table coordinates; x and y must lie in 0..N−1.
    /// </summary>
    public static bool NoInteriorDaGola(int x, int y) => DentroDaGola.Value[y * N + x];

    // Estende a leitura do pes para os pixels sem origem, extrapolando dos vizinhos.
    private static void EstenderPeloPes(Imagem kit, byte[] p, Conversor.OrigemPes origem, double[] pesX, double[] pesY, int[] ilha)
    {
        (int dx, int dy)[] direcoes = [(1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)];
        var pendentes = new List<int>();
        for (int i = 0; i < N * N; i++)
        {
            int peca = p[i] & 127;
            // Only flagged pixels of parts 1, 3 and 4 are extended from pes.
            if ((p[i] & Completa) != 0 && (peca == 1 || peca == 3 || peca == 4)) pendentes.Add(i);
        }

        // Each round computes every prediction from the previous state and applies them
        // afterwards, so the results do not depend on thread order.
        for (int passo = 0; passo < Extensao && pendentes.Count > 0; passo++)
        {
            var novos = new ConcurrentBag<(int i, double x, double y, int ilha, double sx, double sy)>();
            Parallel.ForEach(pendentes, i =>
            {
                int x = i % N, y = i / N, peca = p[i] & 127;
                double somaX = 0, somaY = 0, escX = 0, escY = 0;
                int n = 0, ilhaVizinha = 0;
                foreach (var (dx, dy) in direcoes)
                {
                    // Linear extrapolation 2a − b from two neighbours along each of 8 directions:
                    // pesX[a] 10 and pesX[b] 9 predict 11.
                    int x1 = x - dx, y1 = y - dy, x2 = x - 2 * dx, y2 = y - 2 * dy;
                    if (x2 < 0 || y2 < 0 || x2 >= N || y2 >= N || x1 < 0 || y1 < 0 || x1 >= N || y1 >= N) continue;
                    int a = y1 * N + x1, b = y2 * N + x2;
                    // Both neighbours must have a reading, share the pixel's part and lie on the
                    // same island.
                    if (double.IsNaN(pesX[a]) || double.IsNaN(pesX[b]) || (p[a] & 127) != peca || (p[b] & 127) != peca || ilha[a] != ilha[b]) continue;
                    somaX += 2 * pesX[a] - pesX[b];
                    somaY += 2 * pesY[a] - pesY[b];
                    // A diagonal step counts as distance 2, so the spacing estimate is per unit
                    // step.
                    int distancia = Math.Max(1, Math.Abs(dx) + Math.Abs(dy));
                    escX += Math.Abs(pesX[a] - pesX[b]) / distancia;
                    escY += Math.Abs(pesY[a] - pesY[b]) / distancia;
                    ilhaVizinha = ilha[a];
                    n++;
                }
                // At least 3 agreeing directions are needed; the island recorded is the last
                // direction that agreed.
                if (n < 3) return;
                double nx = somaX / n, ny = somaY / n;
                // The prediction is applied only when origem.NaPeca accepts it for that island.
                if (origem.NaPeca(nx, ny, ilhaVizinha, 6))
                    novos.Add((i, nx, ny, ilhaVizinha, escX / n, escY / n));
            });
            if (novos.IsEmpty) break;
            foreach (var (i, nx, ny, ilhaNova, sx, sy) in novos)
            {
                pesX[i] = nx;
                pesY[i] = ny;
                ilha[i] = ilhaNova;
                p[i] = (byte)(p[i] & 127);
                // The colour is sampled with a spacing of at least 1 on each axis, and the flag is
                // cleared so the pixel leaves the pending list.
                kit.Set(i % N, i / N, origem.CorEm(nx, ny, Math.Max(sx, 1), 0, 0, Math.Max(sy, 1)));
            }
            pendentes = pendentes.Where(i => (p[i] & Completa) != 0).ToList();
        }
    }

    private static void Jacobiano(ushort[] q, byte[] p, int x, int y, out double jxx, out double jxy, out double jyx, out double jyy)
    {
        // Derivatives of the source coordinate per destination pixel, using only neighbours of the
        // same part that have a source.
        int peca = p[y * N + x] & 127;
        bool Ok(int xx, int yy) => xx >= 0 && yy >= 0 && xx < N && yy < N && (p[yy * N + xx] & 127) == peca && q[(yy * N + xx) * 2] != SemOrigem;
        double Qx(int xx, int yy) => q[(yy * N + xx) * 2] / 16.0;
        double Qy(int xx, int yy) => q[(yy * N + xx) * 2 + 1] / 16.0;

        // A central difference when both neighbours are valid, a one-sided one otherwise, and
        // identity when neither is: source x 102 at x + 1 and 100 at x − 1 give jxx 1.
        if (Ok(x + 1, y) && Ok(x - 1, y))
        {
            jxx = (Qx(x + 1, y) - Qx(x - 1, y)) / 2;
            jyx = (Qy(x + 1, y) - Qy(x - 1, y)) / 2;
        }
        else if (Ok(x + 1, y))
        {
            jxx = Qx(x + 1, y) - Qx(x, y);
            jyx = Qy(x + 1, y) - Qy(x, y);
        }
        else if (Ok(x - 1, y))
        {
            jxx = Qx(x, y) - Qx(x - 1, y);
            jyx = Qy(x, y) - Qy(x - 1, y);
        }
        else
        {
            jxx = 1;
            jyx = 0;
        }

        if (Ok(x, y + 1) && Ok(x, y - 1))
        {
            jxy = (Qx(x, y + 1) - Qx(x, y - 1)) / 2;
            jyy = (Qy(x, y + 1) - Qy(x, y - 1)) / 2;
        }
        else if (Ok(x, y + 1))
        {
            jxy = Qx(x, y + 1) - Qx(x, y);
            jyy = Qy(x, y + 1) - Qy(x, y);
        }
        else if (Ok(x, y - 1))
        {
            jxy = Qx(x, y) - Qx(x, y - 1);
            jyy = Qy(x, y) - Qy(x, y - 1);
        }
        else
        {
            jxy = 0;
            jyy = 1;
        }

        // Any mapping whose four entries sum above 8 in absolute value is replaced by identity.
        if (Math.Abs(jxx) + Math.Abs(jxy) + Math.Abs(jyx) + Math.Abs(jyy) > 8)
        {
            jxx = jyy = 1;
            jxy = jyx = 0;
        }
    }

    private static Imagem EmHd(Imagem kit1024, Imagem fm26hd, Imagem kit1024Fm26, ushort[] q, byte[] p, bool protegerMeiao)
    {
        var hd = new Imagem(2048, 2048);
        Parallel.For(0, 2048, y =>
        {
            for (int x = 0; x < 2048; x++)
            {
                // Each 2048 pixel maps to table coordinate t = (x + 0.5)/2 − 0.5, and the nearest
                // table pixel decides its part.
                double tx = (x + .5) / 2 - .5, ty = (y + .5) / 2 - .5;
                int cx = Math.Clamp((int)Math.Round(tx), 0, N - 1), cy = Math.Clamp((int)Math.Round(ty), 0, N - 1);
                int i = cy * N + cx, peca = p[i] & 127;
                // Background, hole, unmapped and unresolved pixels are filled by upscaling the
                // finished 1024 kit.
                if (peca == 0 || peca == 5 || peca == 6 || (p[i] & Completa) != 0 || q[i * 2] == SemOrigem ||
                    !OrigemBilinear(q, p, tx, ty, peca, out double fx, out double fy))
                {
                    hd.Set(x, y, Amostrar.Bilinear(kit1024, tx, ty) with { A = 255 });
                    continue;
                }
                if (protegerMeiao && peca == 4 && cy < 686) LimitarLeituraDoMeiao(cx, ref fx, ref fy);
                // 2·f + 0.5 is the 2048 pixel centre of table coordinate f.
                hd.Set(x, y, Amostrar.Bicubica(fm26hd, 2 * fx + .5, 2 * fy + .5) with { A = 255 });
            }
        });
        // The signature area is copied again at 2x, from the same source region scaled by 2.
        if (TemAssinatura(fm26hd, 2))
        {
            for (int y = 0; y < 216; y++)
                for (int x = 0; x < 468; x++)
                    hd.Set(x, 652 + y, Amostrar.Bilinear(fm26hd, 2 * (372 + (x + .5) * 280 / 468) - .5, 2 * ((y + .5) * 130 / 216) - .5) with { A = 255 });
        }
        if (TemFaixaPadrao(kit1024Fm26))
            FaixaNativa(hd, 2);
        return hd;
    }

    // Origem (bilinear) no ponto (tx, ty) usando só os vizinhos da mesma peça com origem.
    private static bool OrigemBilinear(ushort[] q, byte[] p, double tx, double ty, int peca, out double fx, out double fy)
    {
        // Bilinear blend over the four corners around (tx, ty), keeping only corners of the same
        // part that are unflagged and have a source.
        int x0 = (int)Math.Floor(tx), y0 = (int)Math.Floor(ty);
        double ax = tx - x0, ay = ty - y0, sx = 0, sy = 0, sw = 0;
        for (int dy = 0; dy < 2; dy++)
        {
            for (int dx = 0; dx < 2; dx++)
            {
                int x = Math.Clamp(x0 + dx, 0, N - 1);
                int i = Math.Clamp(y0 + dy, 0, N - 1) * N + x;
                if ((p[i] & 127) != peca || (p[i] & Completa) != 0 || q[i * 2] == SemOrigem) continue;
                double w = (dx == 0 ? 1 - ax : ax) * (dy == 0 ? 1 - ay : ay);
                sx += w * q[i * 2] / 16.0;
                sy += w * q[i * 2 + 1] / 16.0;
                sw += w;
            }
        }
        // The weights are renormalised over the valid corners. With tx 10.25 and only column 10
        // valid in one row at ay 0, the weight is 0.75 and fx is that corner's value.
        fx = sw > 0 ? sx / sw : 0;
        fy = sw > 0 ? sy / sw : 0;
        return sw > .01;
    }

    // Preenche os buracos de cada peça com a textura vizinha (deslocada) ou a cor principal.
    internal static void Completar(Imagem kit, byte[] p)
    {
        // Part byte 0 is outside; flagged pixels and parts 5 and 6 are holes; everything else is
        // known.
        var estado = new byte[N * N];
        for (int i = 0; i < N * N; i++)
        {
            int peca = p[i] & 127;
            estado[i] = p[i] == 0 ? Fora : (p[i] & Completa) != 0 || peca == 5 || peca == 6 ? Buraco : Conhecido;
        }

        // Flat colours are cached per target part; they use only known pixels, so earlier fills do
        // not change them.
        var cores = new Dictionary<int, Cor>();
        var visto = new bool[N * N];
        for (int i = 0; i < N * N; i++)
        {
            if (estado[i] != Buraco || visto[i]) continue;
            int peca = p[i] & 127;
            var comp = Componente(i, estado, p, visto);
            var anel = AnelEmVolta(comp, estado, p, peca);
            // Parts 5 and 6 take the flat colour of parts 1 and 3, and so do holes with fewer than
            // 20 ring pixels.
            if (anel.Count < 20 || peca == 5 || peca == 6)
            {
                int alvo = peca == 5 ? 1 : peca == 6 ? 3 : peca;
                if (!cores.TryGetValue(alvo, out var cor))
                    cores[alvo] = cor = CorPrincipalDaPeca(kit, estado, p, alvo);
                foreach (int j in comp)
                {
                    kit.Set(j % N, j / N, cor);
                    estado[j] = Preenchido;
                }
            }
            else
            {
                // Holes under 30 pixels get no labels, so Preencher only averages neighbours.
                var rotulos = comp.Count < 30 ? new List<(int dx, int dy)>() : MelhoresDeslocamentos(kit, estado, p, peca, comp, anel);
                Preencher(kit, estado, p, peca, comp, rotulos);
            }
        }
    }

    private static List<int> Componente(int inicio, byte[] estado, byte[] p, bool[] visto)
    {
        // Breadth-first search over 4-connected holes of the same part; visto keeps any pixel from
        // joining two components.
        int peca = p[inicio] & 127;
        var comp = new List<int>();
        var fila = new Queue<int>();
        fila.Enqueue(inicio);
        visto[inicio] = true;
        while (fila.Count > 0)
        {
            int i = fila.Dequeue();
            comp.Add(i);
            foreach (int v in Vizinhos4(i % N, i / N))
            {
                if (visto[v] || estado[v] != Buraco || (p[v] & 127) != peca) continue;
                visto[v] = true;
                fila.Enqueue(v);
            }
        }
        return comp;
    }

    /// <summary>
    /// Indices of the 4-connected neighbours that lie inside the grid.
    /// </summary>
    private static IEnumerable<int> Vizinhos4(int x, int y)
    {
        if (x > 0) yield return y * N + x - 1;
        if (x < N - 1) yield return y * N + x + 1;
        if (y > 0) yield return (y - 1) * N + x;
        if (y < N - 1) yield return (y + 1) * N + x;
    }

    // Pixels conhecidos da mesma peça a até Anel px do componente.
    private static List<int> AnelEmVolta(List<int> comp, byte[] estado, byte[] p, int peca)
    {
        // Breadth-first search out from the component through known or filled pixels of the same
        // part only, so other holes are never crossed.
        var dist = new Dictionary<int, int>();
        var fila = new Queue<int>();
        foreach (int i in comp)
        {
            dist[i] = 0;
            fila.Enqueue(i);
        }
        var anel = new List<int>();
        while (fila.Count > 0)
        {
            int i = fila.Dequeue(), d = dist[i];
            if (d >= Anel) continue;
            foreach (int v in Vizinhos4(i % N, i / N))
            {
                if (dist.ContainsKey(v) || (p[v] & 127) != peca || (estado[v] != Conhecido && estado[v] != Preenchido)) continue;
                dist[v] = d + 1;
                anel.Add(v);
                fila.Enqueue(v);
            }
        }
        return anel;
    }

    private static int Dif(Imagem img, int a, int b)
    {
        // Squared RGB distance read straight from Px, whose first three bytes per pixel are the
        // colour.
        int i = a * 4, j = b * 4;
        int dr = img.Px[i] - img.Px[j], dg = img.Px[i + 1] - img.Px[j + 1], db = img.Px[i + 2] - img.Px[j + 2];
        return dr * dr + dg * dg + db * db;
    }

    private static bool Origem(int i, int dx, int dy, byte[] estado, byte[] p, int peca, out int j)
    {
        // j is only meaningful when the result is true; x wraps are excluded because the bounds
        // check uses the shifted x and y.
        int x = i % N + dx, y = i / N + dy;
        j = y * N + x;
        return x >= 0 && y >= 0 && x < N && y < N && (p[j] & 127) == peca && (estado[j] == Conhecido || estado[j] == Preenchido);
    }

    private static List<T> Espalhar<T>(List<T> l, int max)
    {
        // Evenly strided subsample: 3000 items with max 1500 keeps every second one.
        if (l.Count <= max) return l;
        var r = new List<T>(max);
        double passo = (double)l.Count / max;
        for (int i = 0; i < max; i++) r.Add(l[(int)(i * passo)]);
        return r;
    }

    private static List<(int dx, int dy)> MelhoresDeslocamentos(Imagem kit, byte[] estado, byte[] p, int peca, List<int> comp, List<int> anel)
    {
        // Both lists are capped at Amostras, so each of the 81×81 candidates costs at most 3000
        // checks.
        var amostrasAnel = Espalhar(anel, Amostras);
        var amostrasComp = Espalhar(comp, Amostras);
        int lado = 2 * Busca + 1;
        var custo = new double[lado * lado];
        Parallel.For(0, lado, iy =>
        {
            int dy = iy - Busca;
            for (int ix = 0; ix < lado; ix++)
            {
                int dx = ix - Busca;
                custo[iy * lado + ix] = double.MaxValue;
                // Zero offset is excluded, since a hole would copy from itself.
                if (dx == 0 && dy == 0) continue;
                long soma = 0;
                int n = 0;
                foreach (int i in amostrasAnel)
                    if (Origem(i, dx, dy, estado, p, peca, out int j)) { soma += Dif(kit, i, j); n++; }
                // An offset needs a source for at least half of the ring samples and must cover at
                // least a tenth of the hole samples.
                if (n < amostrasAnel.Count / 2) continue;
                int cobertos = 0;
                foreach (int i in amostrasComp)
                    if (Origem(i, dx, dy, estado, p, peca, out _)) cobertos++;
                if (cobertos >= Math.Max(1, amostrasComp.Count / 10))
                    custo[iy * lado + ix] = (double)soma / n + 1.5 * Math.Sqrt(dx * dx + dy * dy);
            }
        });

        var melhores = new List<(int dx, int dy)>();
        // Greedy pick in cost order of up to Rotulos offsets, each more than 2 apart from every
        // one kept on some axis.
        foreach (int k in Enumerable.Range(0, custo.Length).Where(c => custo[c] < double.MaxValue).OrderBy(c => custo[c]))
        {
            int dx = k % lado - Busca, dy = k / lado - Busca;
            if (melhores.Any(o => Math.Abs(o.dx - dx) <= 2 && Math.Abs(o.dy - dy) <= 2)) continue;
            melhores.Add((dx, dy));
            if (melhores.Count == Rotulos) break;
        }
        return melhores;
    }

    private static void Preencher(Imagem kit, byte[] estado, byte[] p, int peca, List<int> comp, List<(int dx, int dy)> rotulos)
    {
        var rotuloDe = new Dictionary<int, int>();
        var restantes = comp;
        // Neighbours that count are known or filled pixels of the same part.
        bool Vizinho(int j) => (estado[j] == Conhecido || estado[j] == Preenchido) && (p[j] & 127) == peca;

        // Da borda para dentro, copiando do melhor deslocamento para cada pixel.
        for (int volta = 0; volta < 64 && restantes.Count > 0 && rotulos.Count > 0; volta++)
        {
            // Onion peeling: each round fills only the holes that touch a counted neighbour.
            var borda = restantes.Where(i => Vizinhos4(i % N, i / N).Any(Vizinho)).ToList();
            if (borda.Count == 0) break;
            var escolhas = new List<(int i, int rotulo, int fonte)>();
            foreach (int i in borda)
            {
                int melhor = -1, fonteMelhor = -1;
                double menor = double.MaxValue;
                for (int r = 0; r < rotulos.Count; r++)
                {
                    var (dx, dy) = rotulos[r];
                    if (!Origem(i, dx, dy, estado, p, peca, out int fonte)) continue;
                    double custo = 0;
                    foreach (int v in Vizinhos4(i % N, i / N))
                    {
                        if ((p[v] & 127) != peca) continue;
                        // A known neighbour adds its own mismatch under this offset, or 3000 when
                        // it has no source.
                        if (estado[v] == Conhecido)
                        {
                            custo += Origem(v, dx, dy, estado, p, peca, out int w) ? Dif(kit, v, w) : 3000;
                        }
                        else if (estado[v] == Preenchido && rotuloDe.TryGetValue(v, out int outro) && outro != r)
                        {
                            // A filled neighbour with a different label adds a seam penalty of
                            // 400, plus cross differences between the two labels' sources.
                            custo += 400;
                            var (ox, oy) = rotulos[outro];
                            custo += Origem(i, ox, oy, estado, p, peca, out int fo) ? Dif(kit, fonte, fo) : 3000;
                            custo += Origem(v, dx, dy, estado, p, peca, out int fv) ? Dif(kit, v, fv) : 3000;
                        }
                    }
                    // A quarter of the distance between the chosen source and each counted
                    // neighbour is added, and 5 per label rank favours cheaper labels.
                    foreach (int v in Vizinhos4(i % N, i / N))
                        if (Vizinho(v)) custo += .25 * Dif(kit, fonte, v);
                    custo += r * 5;
                    if (custo < menor)
                    {
                        menor = custo;
                        melhor = r;
                        fonteMelhor = fonte;
                    }
                }
                if (melhor >= 0) escolhas.Add((i, melhor, fonteMelhor));
            }
            if (escolhas.Count == 0) break;
            // Colours are gathered before any write, so choices made in the same round do not read
            // each other's pixels.
            var cores = escolhas.Select(e => kit.Get(e.fonte % N, e.fonte / N)).ToArray();
            for (int k = 0; k < escolhas.Count; k++)
            {
                var (i, rotulo, _) = escolhas[k];
                kit.Set(i % N, i / N, cores[k]);
                estado[i] = Preenchido;
                rotuloDe[i] = rotulo;
            }
            restantes = restantes.Where(i => estado[i] == Buraco).ToList();
        }

        // O que sobrar recebe a média dos vizinhos conhecidos.
        for (int volta = 0; volta < 256 && restantes.Count > 0; volta++)
        {
            // Holes still left, for example where no label had a source, take the integer mean of
            // their counted neighbours, one layer per round.
            var medias = new List<(int i, Cor cor)>();
            foreach (int i in restantes)
            {
                int r = 0, g = 0, b = 0, n = 0;
                foreach (int v in Vizinhos4(i % N, i / N))
                {
                    if (!Vizinho(v)) continue;
                    var c = kit.Get(v % N, v / N);
                    r += c.R;
                    g += c.G;
                    b += c.B;
                    n++;
                }
                if (n > 0) medias.Add((i, new Cor((byte)(r / n), (byte)(g / n), (byte)(b / n), 255)));
            }
            if (medias.Count == 0) break;
            foreach (var (i, cor) in medias)
            {
                kit.Set(i % N, i / N, cor);
                estado[i] = Preenchido;
            }
            restantes = restantes.Where(i => estado[i] == Buraco).ToList();
        }
    }

    private static Cor CorPrincipalDaPeca(Imagem kit, byte[] estado, byte[] p, int peca)
    {
        var grupos = new Dictionary<int, (int n, long r, long g, long b)>();
        // Histogram over every third pixel, with 4 bits per channel: colour (200, 40, 17) lands in
        // bucket 12·256 + 2·16 + 1 = 3105.
        for (int i = 0; i < N * N; i += 3)
        {
            if ((p[i] & 127) != peca || estado[i] != Conhecido) continue;
            var c = kit.Get(i % N, i / N);
            int chave = c.R >> 4 << 8 | c.G >> 4 << 4 | c.B >> 4;
            grupos.TryGetValue(chave, out var s);
            grupos[chave] = (s.n + 1, s.r + c.R, s.g + c.G, s.b + c.B);
        }
        // A part with no known pixels falls back to mid grey.
        if (grupos.Count == 0) return new Cor(128, 128, 128, 255);
        // The result is the mean colour of the fullest bucket, not its bucket centre.
        var m = grupos.Values.MaxBy(v => v.n);
        return new Cor((byte)(m.r / m.n), (byte)(m.g / m.n), (byte)(m.b / m.n), 255);
    }

    internal static void Sangrar(Imagem kit, byte[] p, int px)
    {
        // Multi-source breadth-first search: the seeds are part pixels that touch background, and
        // each step copies a colour one pixel outward.
        var feito = new bool[N * N];
        var fila = new Queue<int>();
        for (int i = 0; i < N * N; i++)
        {
            if (p[i] == 0) continue;
            feito[i] = true;
            if (Vizinhos4(i % N, i / N).Any(j => p[j] == 0)) fila.Enqueue(i);
        }
        for (int passo = 0; passo < px; passo++)
        {
            var proxima = new Queue<int>();
            while (fila.Count > 0)
            {
                int i = fila.Dequeue();
                var cor = kit.Get(i % N, i / N);
                foreach (int v in Vizinhos4(i % N, i / N))
                {
                    // feito stops a pixel from being written twice; all part pixels start marked,
                    // so only background is written.
                    if (feito[v]) continue;
                    feito[v] = true;
                    kit.Set(v % N, v / N, cor);
                    proxima.Enqueue(v);
                }
            }
            fila = proxima;
        }
    }

    private static void Assinatura(Imagem kit, Imagem fm26)
    {
        // The source region x 372..652, rows 0..130, is resampled into the 234×108 rectangle at
        // row 326.
        if (!TemAssinatura(fm26, 1)) return;
        for (int y = 0; y < AssH; y++)
            for (int x = 0; x < AssW; x++)
                kit.Set(x, AssY + y, Amostrar.Bilinear(fm26, 372 + (x + .5) * 280 / AssW - .5, (y + .5) * 130 / AssH - .5) with { A = 255 });
        // When the source shows the standard strip, the native strip image is pasted over it.
        if (TemFaixaPadrao(fm26))
            FaixaNativa(kit, 1);
    }

    private static bool TemFaixaPadrao(Imagem fm26)
    {
        // Mean absolute per-channel difference, sampled every 2 pixels at offset (372, 74), must
        // be below 14.
        static bool Parecida(Imagem img, Imagem faixa)
        {
            long soma = 0;
            int n = 0;
            for (int y = 0; y < faixa.Altura; y += 2)
            {
                for (int x = 0; x < faixa.Largura; x += 2)
                {
                    var a = img.Get(372 + x, 74 + y);
                    var b = faixa.Get(x, y);
                    soma += Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
                    n++;
                }
            }
            return soma / (3.0 * n) < 14;
        }
        return Parecida(fm26, Conversor.FaixaPadrao) || Parecida(fm26, Conversor.FaixaAntiga.Value);
    }

    private static void FaixaNativa(Imagem kit, int escala)
    {
        // The strip image is chosen by scale and pasted at column 0.
        var faixa = Conversor.Recurso(escala == 1 ? "assinatura-234x47.png" : "assinatura-468x94.png");
        for (int y = 0; y < faixa.Altura; y++)
            for (int x = 0; x < faixa.Largura; x++)
                kit.Set(x, FaixaY * escala + y, faixa.Get(x, y) with { A = 255 });
    }

    private static bool TemAssinatura(Imagem fm26, int escala)
    {
        // The colour at (380, 4) serves as background; sampled pixels more than 60 away in summed
        // channel distance count as marks.
        var fundo = fm26.Get(380 * escala, 4 * escala);
        int total = 0, diferentes = 0;
        for (int y = 0; y < 124 * escala; y += 2 * escala)
        {
            for (int x = 372 * escala; x < 652 * escala; x += 2 * escala)
            {
                var c = fm26.Get(x, y);
                total++;
                if (Math.Abs(c.R - fundo.R) + Math.Abs(c.G - fundo.G) + Math.Abs(c.B - fundo.B) > 60) diferentes++;
            }
        }
        // At least 1 % of the samples must differ: at scale 1 that is 62 × 140 = 8680 samples, so
        // 87 marks.
        return diferentes >= total * .01;
    }
}
