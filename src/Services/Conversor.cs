/*
 * Converts a PES 2021 kit texture into the FM26 layout. Converter draws the PES texture through the
 * PES -> FM26 mesh (malha_pes_fm26.json) over a background colour, writes the site signature strip
 * and puts a collar model on the neck ring; TrocarGola and PreviaGola put another model on the kit
 * kept without a collar. OrigemPes holds the same mesh the other way round, so that Fm27 reads each
 * FM26 point straight from the PES texture. The embedded signature strips and the round collar
 * ring of the FM layout are kept here too.
 */
namespace KitConverter.Services;

public static class Conversor
{
    /// <summary>The PES -> FM26 mesh, read once.</summary>
    private static readonly Lazy<Mapeamento> Malha = new(() => Mapeamento.Carregar("malha_pes_fm26.json"));

    /// <summary>Corner and size of the site signature strip in the FM kit, where Fm27 looks for it.</summary>
    private const int AssinaturaX = 372, AssinaturaY = 74, AssinaturaL = 280, AssinaturaA = 56;

    /// <summary>The PES collar band (2048 texture) that the collar lattices point into.</summary>
    private const int FaixaGolaX = 672, FaixaGolaY = 1877, FaixaGolaL = 704, FaixaGolaA = 82;

    /// <summary>Side of the square PreviaGola cuts round the collar ring: the window Aplicar paints.</summary>
    private const int LadoPrevia = 120;

    private static readonly Lazy<Imagem> Padrao = new(() => Recurso("assinatura-280x56.png"));
    private static readonly Lazy<Imagem> PadraoPrevia = new(() => Recurso("assinatura-previa-200x40.png"));

    /// <summary>
    /// Draws the PES texture through the mesh (brought to the mesh's source size first), writes
    /// the signature strip when asked and applies the collar model op.Gola, model 1 when the kit
    /// has none. The result keeps the kit without its collar and the PES texture the collar read.
    /// </summary>
    public static ResultadoConversao Converter(Imagem pes, OpcoesConversao op)
    {
        var malha = Malha.Value;
        int lo = malha.Origem[0], ao = malha.Origem[1];
        // A larger input is read at the mesh's size and flagged, so that Fm27 re-reads it at 2x.
        bool hd = pes.Largura > lo || pes.Altura > ao;
        var fonte = pes.Largura == lo && pes.Altura == ao ? pes : pes.Redimensionar(lo, ao);
        var semGola = Desenhar(fonte, op.CorFundo);
        if (op.AssinaturaSite) EscreverAssinatura(semGola, op.ImagemAssinatura ?? FaixaPadrao);
        // A kit with no PES collar (EA FC) gets its collar band painted in the kit's colour, and
        // that texture is the one kept, so collar swaps read the same plain band.
        if (op.GolaPintada) fonte = PintarFaixaDaGola(fonte, CorDoKit(semGola));
        int modelo = op.Gola ?? 1;
        return new ResultadoConversao(ComGola(semGola, fonte, modelo, op.GolaPolo, op.EscurecerGola), modelo, hd, semGola, fonte);
    }

    /// <summary>
    /// The collar window (LadoPrevia square round the ring centre) of the kit wearing collar
    /// model <paramref name="modelo"/>, a polo one when KitPes.GolasPolo lists it.
    /// </summary>
    public static Imagem PreviaGola(ResultadoConversao r, int modelo)
    {
        var kit = TrocarGola(r, modelo, KitPes.GolasPolo.Contains(modelo));
        var anel = Redonda.Value;
        int x0 = (int)(anel.Cx - LadoPrevia / 2), y0 = (int)(anel.Cy - LadoPrevia / 2);
        var previa = new Imagem(LadoPrevia, LadoPrevia);
        for (int y = 0; y < LadoPrevia; y++)
            Buffer.BlockCopy(kit.Px, ((y0 + y) * kit.Largura + x0) * 4, previa.Px, y * LadoPrevia * 4, LadoPrevia * 4);
        return previa;
    }

    /// <summary>
    /// The kit without its collar wearing collar model <paramref name="modelo"/>, with the
    /// default darkening of the inside colour.
    /// </summary>
    public static Imagem TrocarGola(ResultadoConversao r, int modelo, bool polo)
        => ComGola(r.SemGola, r.Pes, modelo, polo, new OpcoesConversao().EscurecerGola);

    /// <summary>The default signature strip, 280 x 56, read once.</summary>
    public static Imagem FaixaPadrao => Padrao.Value;

    /// <summary>The smaller version of the default strip that the signature boxes show.</summary>
    public static Imagem FaixaPadraoPrevia => PadraoPrevia.Value;

    /// <summary>The older default strip, which Fm27 recognises as a default strip too.</summary>
    public static readonly Lazy<Imagem> FaixaAntiga = new(() => Recurso("assinatura-antiga-280x56.png"));

    /// <summary>An embedded PNG image; a missing name throws FileNotFoundException.</summary>
    public static Imagem Recurso(string nome)
    {
        using var s = Recursos.Abrir(nome) ?? throw new FileNotFoundException(nome);
        return Imagem.LerPng(s);
    }

    /// <summary>
    /// The kit of the mesh's target size: the background colour (corFundo, else the PES colour
    /// at the mesh's background sample), and over it each region's triangles in z order, every
    /// pixel sampling the PES texture at its source point over its footprint.
    /// </summary>
    internal static Imagem Desenhar(Imagem pes, Cor? corFundo)
    {
        var malha = Malha.Value;
        var fundo = corFundo ?? pes.Get(malha.AmostraFundo[0], malha.AmostraFundo[1]);
        fundo.A = 255;
        var origem = new OrigemPes(pes, malha);
        var kit = new Imagem(malha.Destino[0], malha.Destino[1]);
        Parallel.For(0, kit.Altura, y =>
        {
            for (int x = 0; x < kit.Largura; x++)
            {
                // The topmost triangle holding the pixel centre is the one drawn last in z order.
                var cor = origem.Achar(x + .5, y + .5, null) is { } p ? origem.CorEm(p.X, p.Y, p.Jxx, p.Jxy, p.Jyx, p.Jyy) : fundo;
                cor.A = 255;
                kit.Set(x, y, cor);
            }
        });
        return kit;
    }

    /// <summary>
    /// Writes the strip at (372, 74) over the kit, by its alpha; a strip of another size than
    /// 280 x 56 is scaled into that place.
    /// </summary>
    internal static void EscreverAssinatura(Imagem kit, Imagem faixa)
    {
        bool medida = faixa.Largura == AssinaturaL && faixa.Altura == AssinaturaA;
        for (int y = 0; y < AssinaturaA; y++)
            for (int x = 0; x < AssinaturaL; x++)
            {
                var c = medida ? faixa.Get(x, y)
                    : Amostrar.Bilinear(faixa, (x + .5) * faixa.Largura / AssinaturaL - .5, (y + .5) * faixa.Altura / AssinaturaA - .5);
                if (c.A == 0) continue;
                var k = kit.Get(AssinaturaX + x, AssinaturaY + y);
                byte Canal(byte a, byte b) => (byte)Math.Round(a + (b - a) * c.A / 255.0);
                kit.Set(AssinaturaX + x, AssinaturaY + y, new Cor(Canal(k.R, c.R), Canal(k.G, c.G), Canal(k.B, c.B), 255));
            }
    }

    /// <summary>A copy of the PES texture whose collar band is one plain colour.</summary>
    internal static Imagem PintarFaixaDaGola(Imagem pes, Cor cor)
    {
        var r = pes.Copia();
        for (int y = FaixaGolaY; y < FaixaGolaY + FaixaGolaA; y++)
            for (int x = FaixaGolaX; x < FaixaGolaX + FaixaGolaL; x++)
                r.Set(x, y, cor with { A = 255 });
        return r;
    }

    /// <summary>The kit's main colour, read where Fm27 reads it.</summary>
    internal static Cor CorDoKit(Imagem kit) => CorPrincipal(kit, 10, 10, 330, 300);

    /// <summary>
    /// A copy of the kit with collar model <paramref name="modelo"/> applied from the PES collar
    /// band. The inside colour is the kit's colour for a round collar and the collar band's own
    /// for a polo (its folded collar shows its underside), darkened by the fraction escurecer. A
    /// model that cannot be loaded leaves the kit without a collar.
    /// </summary>
    private static Imagem ComGola(Imagem semGola, Imagem pes, int modelo, bool polo, double escurecer)
    {
        var kit = semGola.Copia();
        var cor = polo ? CorPrincipal(pes, FaixaGolaX, FaixaGolaY, FaixaGolaX + FaixaGolaL, FaixaGolaY + FaixaGolaA) : CorDoKit(semGola);
        byte Escuro(byte c) => (byte)Math.Round(c * (1 - escurecer));
        var gola = GolaModelo.Carregar(modelo);
        if (gola == null) LogService.Registrar($"Collar model {modelo} could not be loaded; the kit has no collar");
        gola?.Aplicar(kit, pes, new Cor(Escuro(cor.R), Escuro(cor.G), Escuro(cor.B), 255));
        return kit;
    }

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

    /// <summary>
    /// The PES texture (its edges bled by Fm27.PrepararBordasPes) with the PES -> FM26 mesh the
    /// other way round: a point of the FM26 layout is looked up among the target triangles, by
    /// part, and read from the PES texture at its source point.
    /// </summary>
    public sealed class OrigemPes
    {
        /// <summary>Side, in target units, of the buckets that list the triangles reaching them.</summary>
        private const int Balde = 16;

        /// <summary>A found source point (edge-based mesh units), its island and its Jacobian per target unit.</summary>
        internal readonly record struct Ponto(int Ilha, double X, double Y, double Jxx, double Jxy, double Jyx, double Jyy);

        /// <summary>
        /// A mesh triangle ready for lookups: its region, that region's part, its point indices,
        /// its first target corner and the inverse of its target edges (target to barycentric).
        /// </summary>
        private sealed record Triangulo(int Regiao, int Peca, int[] K, double Ax, double Ay, double Ixx, double Ixy, double Iyx, double Iyy);

        private readonly Imagem _pes;
        private readonly Mapeamento.Regiao[] _regioes;
        private readonly Triangulo[][] _baldes;
        private readonly int _colunas, _linhas;
        /// <summary>Target units per FM26 table unit (1024 wide).</summary>
        private readonly double _escala;

        internal OrigemPes(Imagem pes, Mapeamento malha)
        {
            _pes = pes;
            _regioes = [.. malha.Regioes];
            _escala = malha.Destino[0] / 1024.0;
            _colunas = (malha.Destino[0] + Balde - 1) / Balde;
            _linhas = (malha.Destino[1] + Balde - 1) / Balde;
            var listas = new List<Triangulo>[_colunas * _linhas];
            for (int i = 0; i < listas.Length; i++) listas[i] = [];
            // Topmost region first (higher z order, then later in the file), as the drawing stacks them.
            foreach (int g in Enumerable.Range(0, _regioes.Length).OrderByDescending(g => _regioes[g].Ordem).ThenByDescending(g => g))
            {
                var r = _regioes[g];
                // Fm27's parts by region name; a name it does not know gives 0, which no reading asks for.
                int peca = r.Nome.StartsWith("sleeve") ? 1 : r.Nome.StartsWith("torso") ? 2
                    : r.Nome.StartsWith("shorts") ? 3 : r.Nome.StartsWith("sock") ? 4 : 0;
                foreach (var k in r.Triangulos)
                {
                    double[] a = r.Destino[k[0]], b = r.Destino[k[1]], c = r.Destino[k[2]];
                    double e1x = b[0] - a[0], e1y = b[1] - a[1], e2x = c[0] - a[0], e2y = c[1] - a[1];
                    double det = e1x * e2y - e2x * e1y;
                    if (Math.Abs(det) < 1e-12) continue;
                    var t = new Triangulo(g, peca, k, a[0], a[1], e2y / det, -e2x / det, -e1y / det, e1x / det);
                    int bx0 = Math.Max(0, (int)Math.Floor(Math.Min(a[0], Math.Min(b[0], c[0])) / Balde));
                    int bx1 = Math.Min(_colunas - 1, (int)Math.Floor(Math.Max(a[0], Math.Max(b[0], c[0])) / Balde));
                    int by0 = Math.Max(0, (int)Math.Floor(Math.Min(a[1], Math.Min(b[1], c[1])) / Balde));
                    int by1 = Math.Min(_linhas - 1, (int)Math.Floor(Math.Max(a[1], Math.Max(b[1], c[1])) / Balde));
                    for (int by = by0; by <= by1; by++)
                        for (int bx = bx0; bx <= bx1; bx++)
                            listas[by * _colunas + bx].Add(t);
                }
            }
            _baldes = listas.Select(l => l.ToArray()).ToArray();
        }

        /// <summary>The PES texture of a conversion, its edges bled, with the mesh Converter uses.</summary>
        public static OrigemPes De(ResultadoConversao r) => new(Fm27.PrepararBordasPes(r.Pes), Malha.Value);

        /// <summary>
        /// Reads FM26 table point (u, v) from the PES texture through a region of part
        /// <paramref name="peca"/> (1 sleeves, 2 torso, 3 shorts, 4 socks): the colour over the
        /// footprint of the table Jacobian carried through the mesh, the PES point (pixel
        /// centres whole) and the region's index as the island. False when no such region covers
        /// the point.
        /// </summary>
        public bool Ler(double u, double v, double jxx, double jxy, double jyx, double jyy, int peca,
                        out Cor cor, out double ox, out double oy, out int ilha)
        {
            if (Achar((u + .5) * _escala, (v + .5) * _escala, peca) is not { } p)
            {
                cor = default;
                ox = oy = double.NaN;
                ilha = -1;
                return false;
            }
            // Footprint in PES pixels: the mesh's Jacobian times the table's, in target units.
            double e = _escala;
            double fxx = e * (p.Jxx * jxx + p.Jxy * jyx), fxy = e * (p.Jxx * jxy + p.Jxy * jyy);
            double fyx = e * (p.Jyx * jxx + p.Jyy * jyx), fyy = e * (p.Jyx * jxy + p.Jyy * jyy);
            ox = p.X - .5;
            oy = p.Y - .5;
            ilha = p.Ilha;
            cor = CorEm(ox, oy, fxx, fxy, fyx, fyy);
            return true;
        }

        /// <summary>
        /// Whether PES point (x, y) lies within <paramref name="margem"/> pixels of a source
        /// triangle of island <paramref name="ilha"/>.
        /// </summary>
        public bool NaPeca(double x, double y, int ilha, double margem)
        {
            if (ilha < 0 || ilha >= _regioes.Length) return false;
            var r = _regioes[ilha];
            double px = x + .5, py = y + .5;
            foreach (var t in r.Triangulos)
                if (Distancia(px, py, r.Origem[t[0]], r.Origem[t[1]], r.Origem[t[2]]) <= margem) return true;
            return false;
        }

        /// <summary>
        /// The PES colour at point (x, y) (pixel centres whole), averaged over the box that holds
        /// the footprint the Jacobian's columns span round it, each pixel weighted by its overlap
        /// (at least a pixel each way, which is a bilinear read).
        /// </summary>
        public Cor CorEm(double x, double y, double jxx, double jxy, double jyx, double jyy)
        {
            double w = Math.Max(1, Math.Abs(jxx) + Math.Abs(jxy)), h = Math.Max(1, Math.Abs(jyx) + Math.Abs(jyy));
            double x0 = x - w / 2, x1 = x + w / 2, y0 = y - h / 2, y1 = y + h / 2;
            double sr = 0, sg = 0, sb = 0, sa = 0;
            var px = _pes.Px;
            for (int j = (int)Math.Floor(y0 + .5); j <= (int)Math.Floor(y1 + .5); j++)
            {
                double cy = Math.Min(y1, j + .5) - Math.Max(y0, j - .5);
                if (cy <= 0) continue;
                int linha = Math.Clamp(j, 0, _pes.Altura - 1) * _pes.Largura;
                for (int i = (int)Math.Floor(x0 + .5); i <= (int)Math.Floor(x1 + .5); i++)
                {
                    double cx = Math.Min(x1, i + .5) - Math.Max(x0, i - .5);
                    if (cx <= 0) continue;
                    int k = (linha + Math.Clamp(i, 0, _pes.Largura - 1)) * 4;
                    double peso = cx * cy;
                    sb += peso * px[k]; sg += peso * px[k + 1]; sr += peso * px[k + 2]; sa += peso * px[k + 3];
                }
            }
            byte Media(double v) => (byte)Math.Clamp(Math.Round(v / (w * h)), 0, 255);
            return new Cor(Media(sr), Media(sg), Media(sb), Media(sa));
        }

        /// <summary>
        /// The topmost triangle of part <paramref name="peca"/> (any part when null) holding
        /// target point (tx, ty), with its source point: barycentric over the triangle's source
        /// points, or, in a region whose interpolation is "catmull_rom", the Catmull-Rom grid
        /// point at the barycentric row and column.
        /// </summary>
        internal Ponto? Achar(double tx, double ty, int? peca)
        {
            int bx = (int)Math.Floor(tx / Balde), by = (int)Math.Floor(ty / Balde);
            if (bx < 0 || by < 0 || bx >= _colunas || by >= _linhas) return null;
            foreach (var t in _baldes[by * _colunas + bx])
            {
                if (peca is { } pc && t.Peca != pc) continue;
                double dx = tx - t.Ax, dy = ty - t.Ay;
                double l1 = t.Ixx * dx + t.Ixy * dy, l2 = t.Iyx * dx + t.Iyy * dy;
                if (l1 < -1e-9 || l2 < -1e-9 || l1 + l2 > 1 + 1e-9) continue;
                var r = _regioes[t.Regiao];
                var k = t.K;
                double[] oa = r.Origem[k[0]], ob = r.Origem[k[1]], oc = r.Origem[k[2]];
                double f1x = ob[0] - oa[0], f1y = ob[1] - oa[1], f2x = oc[0] - oa[0], f2y = oc[1] - oa[1];
                double sx = oa[0] + l1 * f1x + l2 * f2x, sy = oa[1] + l1 * f1y + l2 * f2y;
                if (r.Interpolacao == "catmull_rom" && r.Colunas >= 2)
                {
                    int n = r.Colunas;
                    double l0 = 1 - l1 - l2;
                    (sx, sy) = r.PontoNaGrade(l0 * (k[0] / n) + l1 * (k[1] / n) + l2 * (k[2] / n),
                                              l0 * (k[0] % n) + l1 * (k[1] % n) + l2 * (k[2] % n));
                }
                // The triangle's affine Jacobian, source per target unit.
                return new Ponto(t.Regiao, sx, sy, f1x * t.Ixx + f2x * t.Iyx, f1x * t.Ixy + f2x * t.Iyy,
                                 f1y * t.Ixx + f2y * t.Iyx, f1y * t.Ixy + f2y * t.Iyy);
            }
            return null;
        }

        /// <summary>Distance from point (x, y) to a triangle, 0 inside it.</summary>
        private static double Distancia(double x, double y, double[] a, double[] b, double[] c)
        {
            static double Lado(double x, double y, double[] p, double[] q) => (q[0] - p[0]) * (y - p[1]) - (q[1] - p[1]) * (x - p[0]);
            static double AoSegmento(double x, double y, double[] p, double[] q)
            {
                double dx = q[0] - p[0], dy = q[1] - p[1], l = dx * dx + dy * dy;
                double t = l == 0 ? 0 : Math.Clamp(((x - p[0]) * dx + (y - p[1]) * dy) / l, 0, 1);
                return Math.Sqrt(Math.Pow(x - p[0] - t * dx, 2) + Math.Pow(y - p[1] - t * dy, 2));
            }
            double s1 = Lado(x, y, a, b), s2 = Lado(x, y, b, c), s3 = Lado(x, y, c, a);
            if ((s1 >= 0 && s2 >= 0 && s3 >= 0) || (s1 <= 0 && s2 <= 0 && s3 <= 0)) return 0;
            return Math.Min(AoSegmento(x, y, a, b), Math.Min(AoSegmento(x, y, b, c), AoSegmento(x, y, c, a)));
        }
    }
}
