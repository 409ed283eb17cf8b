/*
 * Converts an FM26 or FM27 kit into the PES 2021 layout. An FM27 kit first goes back to the FM26
 * layout (Fm27.ParaFm26). With "Redo collar" the kit's collar is repainted in one colour, the one
 * chosen or the collar's own dominant colour. The PES texture is then drawn through the PES ->
 * FM26 mesh the other way round: each PES pixel inside a region's source triangles takes the kit's
 * colour at the mapped FM point, and the rest takes the kit's main colour. Last, the collar band
 * is drawn from the kit's collar ring with model 1's lattice.
 */
namespace KitConverter.Services;

/// <summary>
/// Converte kits do molde do FM 26 ou do FM 27 para a textura do PES 2021.
/// </summary>
public static class FmParaPes
{
    /// <summary>
    /// Width, in 1024 pixels, of the outer band of the ring where the collar colour is read; it
    /// stays clear of the collar interior.
    /// </summary>
    private const double LarguraDoAnel = 8;

    /// <summary>The PES -> FM26 mesh, read once; PES is its source side.</summary>
    private static readonly Lazy<Mapeamento> Malha = new(() => Mapeamento.Carregar("malha_pes_fm26.json"));

    /// <summary>
    /// Converte o kit para o PES; com ModoGola.Automatico a gola é refeita em corGola (ou na cor
    /// automática), nos outros modos fica a gola do próprio kit.
    /// </summary>
    public static Imagem Converter(Imagem kit, Cor? corGola, ModoGola modoGola, bool fm27)
    {
        var fm26 = PrepararGola(kit, corGola, modoGola, fm27);
        var pes = DesenharMalha(fm26);
        GolaModelo.Carregar(1)?.DesenharFaixaNoPes(fm26, pes);
        return pes;
    }

    /// <summary>
    /// Cor dominante da gola do kit: no anel do FM 26 ou, num kit do FM 27, na peça da gola.
    /// </summary>
    public static Cor CorAutomaticaDaGola(Imagem kit, bool fm27)
    {
        var k = kit.Largura == 1024 && kit.Altura == 1024 ? kit : kit.Redimensionar(1024, 1024);
        if (fm27) return Fm27.CorDaGola(k);
        var anel = Conversor.Redonda.Value;
        double maior = anel.RaioOut.Max();
        return Fm27.CorDaGola(k, i =>
        {
            double dx = i % 1024 - anel.Cx, dy = i / 1024 - anel.Cy, r = Math.Sqrt(dx * dx + dy * dy);
            // Beyond the largest outer radius no angle is inside the ring.
            if (r >= maior) return false;
            double raio = Conversor.Molde.Raio(anel.RaioOut, Math.Atan2(dy, dx) * 180 / Math.PI);
            return r < raio && r >= raio - LarguraDoAnel;
        });
    }

    /// <summary>
    /// The kit in the FM26 layout that the mesh and the collar band read. With Automatico, a copy
    /// whose collar disc (inside the ring's outer radius; the ring gives no inner edge) is painted
    /// in corGola, or in the kit's automatic collar colour; with any other mode, the kit's own.
    /// </summary>
    internal static Imagem PrepararGola(Imagem kit, Cor? corGola, ModoGola modoGola, bool fm27)
    {
        var fm26 = fm27 ? Fm27.ParaFm26(kit) : kit;
        if (modoGola != ModoGola.Automatico) return fm26;
        var cor = (corGola ?? CorAutomaticaDaGola(kit, fm27)) with { A = 255 };
        var img = fm26.Copia();
        var anel = Conversor.Redonda.Value;
        double e = img.Largura / 1024.0, maior = anel.RaioOut.Max();
        // Only the ring's bounding box is scanned; ring positions are in 1024 pixels.
        for (int y = Math.Max(0, (int)((anel.Cy - maior) * e)); y < Math.Min(img.Altura, (anel.Cy + maior + 2) * e); y++)
            for (int x = Math.Max(0, (int)((anel.Cx - maior) * e)); x < Math.Min(img.Largura, (anel.Cx + maior + 2) * e); x++)
            {
                double dx = (x + .5) / e - .5 - anel.Cx, dy = (y + .5) / e - .5 - anel.Cy;
                if (Math.Sqrt(dx * dx + dy * dy) < Conversor.Molde.Raio(anel.RaioOut, Math.Atan2(dy, dx) * 180 / Math.PI))
                    img.Set(x, y, cor);
            }
        return img;
    }

    /// <summary>
    /// Draws the mesh from PES to FM the other way: each PES pixel whose centre lies in a region's
    /// source triangle takes the kit's colour at the barycentric FM point (regions in z order, so
    /// a later one covers an earlier one). Mesh points are continuous coordinates (pixel x spans x
    /// to x + 1). Pixels left over keep the kit's main colour, as Fm27 fills what it leaves.
    /// </summary>
    internal static Imagem DesenharMalha(Imagem fm)
    {
        var m = Malha.Value;
        var pes = new Imagem(m.Origem[0], m.Origem[1]);
        // The texture starts in the main colour Fm27 falls back on, read from the sleeves, so
        // what the mesh leaves keeps it.
        int e = Math.Max(1, fm.Largura / 1024);
        var principal = Conversor.CorPrincipal(fm, 10 * e, 10 * e, 330 * e, 300 * e);
        System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(pes.Px.AsSpan())
            .Fill(BitConverter.ToUInt32([principal.B, principal.G, principal.R, principal.A]));
        double ex = (double)fm.Largura / m.Destino[0], ey = (double)fm.Altura / m.Destino[1];
        foreach (var reg in m.Regioes.OrderBy(r => r.Ordem))
            foreach (var t in reg.Triangulos)
            {
                double[] a = reg.Origem[t[0]], b = reg.Origem[t[1]], c = reg.Origem[t[2]];
                double det = (b[1] - c[1]) * (a[0] - c[0]) + (c[0] - b[0]) * (a[1] - c[1]);
                if (Math.Abs(det) < 1e-9) continue;
                double[] ta = reg.Destino[t[0]], tb = reg.Destino[t[1]], tc = reg.Destino[t[2]];
                int x0 = Math.Max(0, (int)Math.Floor(Math.Min(a[0], Math.Min(b[0], c[0])))), x1 = Math.Min(pes.Largura - 1, (int)Math.Ceiling(Math.Max(a[0], Math.Max(b[0], c[0]))));
                int y0 = Math.Max(0, (int)Math.Floor(Math.Min(a[1], Math.Min(b[1], c[1])))), y1 = Math.Min(pes.Altura - 1, (int)Math.Ceiling(Math.Max(a[1], Math.Max(b[1], c[1]))));
                // Rows of one triangle write disjoint pixels, so they run in parallel.
                Parallel.For(y0, y1 + 1, y =>
                {
                    double py = y + .5;
                    for (int x = x0; x <= x1; x++)
                    {
                        double px = x + .5;
                        double l0 = ((b[1] - c[1]) * (px - c[0]) + (c[0] - b[0]) * (py - c[1])) / det;
                        double l1 = ((c[1] - a[1]) * (px - c[0]) + (a[0] - c[0]) * (py - c[1])) / det;
                        double l2 = 1 - l0 - l1;
                        // A small slack covers centres on an edge shared by two triangles.
                        if (l0 < -1e-9 || l1 < -1e-9 || l2 < -1e-9) continue;
                        double fx = l0 * ta[0] + l1 * tb[0] + l2 * tc[0], fy = l0 * ta[1] + l1 * tb[1] + l2 * tc[1];
                        pes.Set(x, y, Amostrar.Bilinear(fm, fx * ex - .5, fy * ey - .5) with { A = 255 });
                    }
                });
            }
        return pes;
    }
}
