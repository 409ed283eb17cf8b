/*
 * Reads a mesh mapping from JSON embedded in the assembly. Carregar opens the resource and Ler
 * builds the sizes and regions. Each region's source points pass through PuxarLados, which changes
 * x, and then AjustarCostas, which changes y. Target points pass through AjustarMeiasECalcoes, which
 * changes x. Each adjustment is picked by region name and overwrites the arrays JsonPontos built,
 * so no unadjusted copy remains. Regiao keeps the per-region data and reads Origem as a row-major
 * grid.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace KitConverter.Services;

/// <summary>
/// Mapeamento de malha entre a textura de origem e a de destino: tamanhos,
/// amostra de fundo e, por regiao, pontos, triangulos e interpolacao.
/// </summary>
public sealed class Mapeamento
{
    /// <summary>
    /// These defaults hold only when a Mapeamento is created without Ler, since Ler always sets all
    /// four from the JSON.
    /// </summary>
    public int[] Origem { get; init; } = [2048, 2048];
    public int[] Destino { get; init; } = [1024, 1024];
    public int[] AmostraFundo { get; init; } = [1024, 2020];
    public List<Regiao> Regioes { get; init; } = [];

    /// <summary>
    /// Ajusta horizontalmente os pontos de origem nas bordas das meias
    /// e nos lados do torso.
    /// </summary>
    private static double[][] PuxarLados(string nome, double[][] pontos)
    {
        if (nome == "sock_atlas_left")
        {
            foreach (var c in pontos)
            {
                // Each band is remapped linearly with its inner end fixed: x = 4 goes to 10 while
                // 30 stays 30, and above 350, x = 382 goes to 371 while 350 stays.
                if (c[0] < 30) c[0] = 10 + (c[0] - 4) * 20.0 / 26;
                else if (c[0] > 350) c[0] = 371 - (382 - c[0]) * 21.0 / 32;
            }
        }
        else if (nome == "sock_atlas_right")
        {
            foreach (var c in pontos)
            {
                // Mirror of the left sock: x = 2043 goes to 2039 with 2018 fixed, and x = 1664
                // goes to 1676 with 1696 fixed.
                if (c[0] > 2018) c[0] = 2039 - (2043 - c[0]) * 21.0 / 25;
                else if (c[0] < 1696) c[0] = 1676 + (c[0] - 1664) * 20.0 / 32;
            }
        }
        else if (nome == "torso_front_back_shoulders")
        {
            foreach (var c in pontos)
            {
                // The double negation adds 17 * (740 - x) / 60, so x = 680 moves right to 697,
                // while on the other side x = 1368 moves left to 1351. Points between 740 and 1308
                // are untouched.
                if (c[0] <= 740) c[0] -= -17 * (740 - c[0]) / 60;
                else if (c[0] >= 1308) c[0] += -17 * (c[0] - 1308) / 60;
            }
        }
        // The incoming array is modified in place and returned.
        return pontos;
    }

    /// <summary>
    /// Ajusta horizontalmente os pontos de destino das meias e dos calcoes.
    /// </summary>
    private static double[][] AjustarMeiasECalcoes(string nome, double[][] pontos)
    {
        // Piecewise-linear map that keeps 0 and 350 fixed and is continuous at each break: 37 goes
        // to 15, 182 stays 182, and 319 goes to frenteFm.
        double Mover(double x, double frenteFm)
        {
            if (x <= 37) return x * 15 / 37;
            if (x < 182) return 15 + (x - 37) * 167 / 145;
            if (x <= 319) return 182 + (x - 182) * (frenteFm - 182) / 137;
            // With frenteFm = 329, x = 319 maps to 329 and x = 350 stays 350.
            return frenteFm + (x - 319) * (350 - frenteFm) / 31;
        }

        // Shorts go through Mover, with the right leg mirrored around 1023, so x = 704 (1023 -
        // 319) lands on 697.5 (1023 - 325.5).
        foreach (var c in pontos)
        {
            // Sock outer edges: on the left, x = 6 goes to 0 with 40 fixed; on the right, x = 1018
            // goes to 1024 with 983 fixed.
            if (nome == "sock_atlas_left" && c[0] < 40) c[0] = (c[0] - 6) * 40.0 / 34;
            else if (nome == "sock_atlas_right" && c[0] > 983) c[0] = 1024 - (1018 - c[0]) * 41.0 / 35;
            // Inner sock bands are stretched by 38/34 away from 200 and 825, so left x = 234
            // becomes 238 and right x = 791 becomes 787.
            if (nome == "sock_atlas_left" && c[0] > 200) c[0] = 200 + (c[0] - 200) * 38.0 / 34;
            else if (nome == "sock_atlas_right" && c[0] < 825) c[0] = 825 - (825 - c[0]) * 38.0 / 34;
            else if (nome == "shorts_atlas_left") c[0] = Mover(c[0], 329);
            else if (nome == "shorts_atlas_right") c[0] = 1023 - Mover(1023 - c[0], 325.5);
        }
        return pontos;
    }

    /// <summary>
    /// Sobe os pontos de origem do torso: 15 unidades ate y = 700,
    /// diminuindo ate zero em y = 930.
    /// </summary>
    private static double[][] AjustarCostas(string nome, double[][] pontos)
    {
        if (nome != "torso_front_back_shoulders") return pontos;
        // Worked values: y = 700 rises the full 15, y = 815 rises 7.5, and y at or above 930 is
        // unchanged.
        foreach (var c in pontos)
            c[1] -= c[1] <= 700 ? 15
                  : c[1] < 930 ? 15 * (930 - c[1]) / 230
                  : 0;
        return pontos;
    }

    /// <summary>
    /// Looks up a manifest resource by its full name in the executing assembly. A missing name
    /// throws FileNotFoundException carrying that name, and the stream is disposed once Ler
    /// returns.
    /// </summary>
    public static Mapeamento Carregar(string nome)
    {
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nome)
            ?? throw new FileNotFoundException(nome);
        return Ler(s);
    }

    private static Mapeamento Ler(Stream s)
    {
        // source_size, target_size, background_sample and regions are required, as are name,
        // source_points, target_points and triangles in each region; GetProperty throws
        // KeyNotFoundException when one is absent.
        using var doc = JsonDocument.Parse(s);
        var r = doc.RootElement;
        int[] Inteiros(string p) => r.GetProperty(p).EnumerateArray().Select(o => o.GetInt32()).ToArray();
        return new Mapeamento
        {
            Origem = Inteiros("source_size"), Destino = Inteiros("target_size"), AmostraFundo = Inteiros("background_sample"),
            Regioes = r.GetProperty("regions").EnumerateArray().Select(g =>
            {
                // z_order and grid_columns fall back to 0 and interpolation to null when missing.
                return new Regiao
                {
                    Nome = g.GetProperty("name").GetString() ?? "",
                    Ordem = g.TryGetProperty("z_order", out var oz) ? oz.GetInt32() : 0,
                    Interpolacao = g.TryGetProperty("interpolation", out var oi) ? oi.GetString() : null,
                    Origem = AjustarCostas(g.GetProperty("name").GetString(),
                              PuxarLados(g.GetProperty("name").GetString(), JsonPontos(g.GetProperty("source_points")))),
                    Destino = AjustarMeiasECalcoes(g.GetProperty("name").GetString(),
                               JsonPontos(g.GetProperty("target_points"))),
                    Triangulos = g.GetProperty("triangles").EnumerateArray()
                        .Select(t => t.EnumerateArray().Select(v => v.GetInt32()).ToArray()).ToArray(),
                    Colunas = g.TryGetProperty("grid_columns", out var oc) ? oc.GetInt32() : 0
                };
            }).ToList()
        };
    }

    /// <summary>Regiao de mapeamento: pontos, triangulos, interpolacao.</summary>
    public sealed class Regiao
    {
        /// <summary>
        /// Empty when the JSON name is null, while the adjustments receive the raw null and match
        /// no region.
        /// </summary>
        public string Nome { get; init; } = "";
        public double[][] Origem { get; init; } = [];
        public double[][] Destino { get; init; } = [];
        public int[][] Triangulos { get; init; } = [];
        public int Ordem { get; init; }
        public string? Interpolacao { get; init; }
        public int Colunas { get; init; }

        /// <summary>
        /// Interpolacao Catmull-Rom entre p1 e p2.
        /// </summary>
        private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
            => 0.5 * (2 * p1 + (-p0 + p2) * t
                   + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t
                   + (-p0 + 3 * p1 - 3 * p2 + p3) * t * t * t);


        /// <summary>
        /// Ponto de origem da grade; fora dos limites e extrapolado
        /// linearmente a partir das duas linhas ou colunas da borda.
        /// </summary>
        private (double X, double Y) PontoGrade(int jj, int ii, int nl, int nc)
        {
            // Any jj below 0 yields 2·P(0) - P(1), one linear step however far out, and the other
            // three edges work the same way, so nl and nc must be at least 2. At corners, rows are
            // resolved first and the recursive calls then extrapolate columns.
            if (jj < 0) { var w0 = PontoGrade(0, ii, nl, nc); var w1 = PontoGrade(1, ii, nl, nc); return (2 * w0.X - w1.X, 2 * w0.Y - w1.Y); }
            if (jj >= nl) { var w0 = PontoGrade(nl - 1, ii, nl, nc); var w1 = PontoGrade(nl - 2, ii, nl, nc); return (2 * w0.X - w1.X, 2 * w0.Y - w1.Y); }
            if (ii < 0) { var w0 = PontoGrade(jj, 0, nl, nc); var w1 = PontoGrade(jj, 1, nl, nc); return (2 * w0.X - w1.X, 2 * w0.Y - w1.Y); }
            if (ii >= nc) { var w0 = PontoGrade(jj, nc - 1, nl, nc); var w1 = PontoGrade(jj, nc - 2, nl, nc); return (2 * w0.X - w1.X, 2 * w0.Y - w1.Y); }
            // Row jj, column ii sits at jj * nc + ii; for example, nc = 5, jj = 2 and ii = 3 give
            // index 13.
            var o = Origem[jj * nc + ii];
            return (o[0], o[1]);
        }

        /// <summary>
        /// The source point at a fractional row and column of the grid: Catmull-Rom along the
        /// four columns round the cell in each of the four rows round it, then down those rows.
        /// Whole row and column give the grid point itself; outside the grid the last cell is
        /// continued.
        /// </summary>
        public (double X, double Y) PontoNaGrade(double linha, double coluna)
        {
            int nc = Colunas, nl = Origem.Length / nc;
            int jj = Math.Clamp((int)Math.Floor(linha), 0, nl - 2), ii = Math.Clamp((int)Math.Floor(coluna), 0, nc - 2);
            double t = linha - jj, s = coluna - ii;
            Span<double> xs = stackalloc double[4];
            Span<double> ys = stackalloc double[4];
            for (int k = 0; k < 4; k++)
            {
                var p0 = PontoGrade(jj + k - 1, ii - 1, nl, nc);
                var p1 = PontoGrade(jj + k - 1, ii, nl, nc);
                var p2 = PontoGrade(jj + k - 1, ii + 1, nl, nc);
                var p3 = PontoGrade(jj + k - 1, ii + 2, nl, nc);
                xs[k] = CatmullRom(p0.X, p1.X, p2.X, p3.X, s);
                ys[k] = CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y, s);
            }
            return (CatmullRom(xs[0], xs[1], xs[2], xs[3], t), CatmullRom(ys[0], ys[1], ys[2], ys[3], t));
        }
    }

    /// <summary>
    /// Each point becomes a new double array of whatever length the JSON holds, while the
    /// adjustments read only [0] and [1].
    /// </summary>
    internal static double[][] JsonPontos(JsonElement e)
        => e.EnumerateArray().Select(p => p.EnumerateArray().Select(v => v.GetDouble()).ToArray()).ToArray();

}
