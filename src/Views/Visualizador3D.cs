/*
 * Loads kit meshes from embedded OBJ resources once per body type, shares them across every
 * viewer, and draws them in a Viewport3D with one ambient and three directional lights. Carregar
 * reads each piece through LerObj and merges their bounds into one box. The box's centre is moved
 * to the origin, and its height sets the camera distance and zoom limits. Dragging turns the model
 * about Y and X, and the wheel scales the camera distance. A double click restores the start view,
 * and a press and release less than 4 pixels apart raises Clicado. DefinirTextura swaps the
 * materials of every piece in one pass.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Globalization;

namespace KitConverter.Views;

/// <summary>
/// Visualização 3D do kit em OBJ real (camisa, shorts e meias). Gira com o mouse.
/// A iluminação é ambiente + direcional, e a cor pode vir do cinza padrão ou de uma textura.
/// </summary>
public sealed class Visualizador3D : Border
{
    /// <summary>
    /// Carregar builds each resource name as folder/name.obj, so every entry must match an embedded
    /// OBJ exactly or LerObj throws FileNotFoundException.
    /// </summary>
    private static readonly string[] Pecas = { "KitShortSleeveTop_Male_01_LOD0", "KitShorts_Male_01_LOD0", "KitSocks_Male_01_LOD0" };
    private static readonly string[] Pecas27 = { "ShirtShortSleevesTopMeso_Male_01_LOD0", "KitShortsMeso_Male_01_LOD0", "KitSocksMeso_Male_01_LOD0" };
    /// <summary>
    /// Each body's meshes load on first use only, and because LerObj freezes them, one set of
    /// geometry serves every viewer instance.
    /// </summary>
    private static readonly Lazy<(MeshGeometry3D[] Mesh, Point3D Centro, double Altura)> Modelo = new(() => Carregar("3d", Pecas));
    private static readonly Lazy<(MeshGeometry3D[] Mesh, Point3D Centro, double Altura)> Modelo27 = new(() => Carregar("3d27", Pecas27));
    // PES: a camisa é feita de várias partes (corpo, manga, gola), que vão todas juntas
    // com shorts e meias.
    private static readonly string[] PecasPes = { "shirt_out", "sleeve_short_001", "collar_001",
        "pants_001", "pants_out_sub", "socks_middle" };
    // FM 24: as três peças são camisa, shorts e meias.
    private static readonly string[] Pecas24 = { "shirt", "shorts", "socks" };
    private static readonly Lazy<(MeshGeometry3D[] Mesh, Point3D Centro, double Altura)> ModeloPes =
        new(() => Carregar("3dpes", PecasPes));
    private static readonly Lazy<(MeshGeometry3D[] Mesh, Point3D Centro, double Altura)> Modelo24 =
        new(() => Carregar("3d24", Pecas24));

    private const double Afastamento = 3.4; // câmera a 3.4 alturas da camisa (sem cortar o tronco na miniatura)

    public Corpo3D Corpo { get; }

    private readonly Viewport3D _vista = new() { ClipToBounds = true };
    private readonly PerspectiveCamera _camera = new() { FieldOfView = 30 };
    private readonly AxisAngleRotation3D _giroY = new(new Vector3D(0, 1, 0), 0);
    private readonly AxisAngleRotation3D _giroX = new(new Vector3D(1, 0, 0), 0);
    private readonly List<GeometryModel3D> _modelos = new();
    /// <summary>
    /// Height of the merged bounding box; it scales both the start distance and the zoom limits.
    /// </summary>
    private readonly double _altura;
    private double _distancia;
    /// <summary>
    /// Last pointer position while a drag is in progress, null otherwise; MouseMove measures each
    /// delta from it.
    /// </summary>
    private Point? _arraste;
    private Point _inicio;
    public event Action? Clicado;

    public Visualizador3D(Corpo3D corpo = Corpo3D.Fm26)
    {
        // Fm27, Pes and Fm24 pick their own model; any other value, including the default Fm26,
        // uses Modelo.
        Corpo = corpo;
        (MeshGeometry3D[] mesh, Point3D centro, double altura) = corpo == Corpo3D.Fm27 ? Modelo27.Value
            : corpo == Corpo3D.Pes ? ModeloPes.Value
            : corpo == Corpo3D.Fm24 ? Modelo24.Value
            : Modelo.Value;
        _altura = altura;

        Background = Brushes.Transparent;
        ClipToBounds = true; // corte nítido — o mundo 3D não escapa à borda (sem sobra transparente)
        Child = _vista;
        _vista.Camera = _camera;

        // Luz difusa e homogênea: ambiente + direcionais de lados opostos.
        var cena = new Model3DGroup();
        cena.Children.Add(new AmbientLight(Color.FromRgb(105, 105, 105)));
        cena.Children.Add(new DirectionalLight(Color.FromRgb(165, 165, 165), new Vector3D(-0.45, -0.35, -1))); // frente
        cena.Children.Add(new DirectionalLight(Color.FromRgb(70, 70, 75), new Vector3D(0.8, -0.1, -0.3)));    // esquerda
        cena.Children.Add(new DirectionalLight(Color.FromRgb(60, 60, 60), new Vector3D(0.2, -0.3, 1)));       // trás
        // Cor básica: cinza médio, opaco (DiffuseMaterial puro → sem brilho lustroso).
        foreach (var peca in mesh)
        {
            // Each piece gets its own GeometryModel3D so DefinirTextura can later replace its
            // materials without rebuilding geometry.
            var m = new GeometryModel3D(peca, new DiffuseMaterial(Brushes.Gray))
            {
                BackMaterial = new DiffuseMaterial(Brushes.DimGray) // lados de dentro (gola/madato) — sem furo
            };
            _modelos.Add(m);
            cena.Children.Add(m);
        }

        // Centraliza o modelo na origem e expõe graus de liberdade (arraste) + zoom (scroll).
        var transformacoes = new Transform3DGroup();
        // Order matters: translating by the negative centre first puts the model's middle at the
        // origin, so both rotations pivot about it rather than about the OBJ origin.
        transformacoes.Children.Add(new TranslateTransform3D(-centro.X, -centro.Y, -centro.Z));
        transformacoes.Children.Add(new RotateTransform3D(_giroY));
        // Applied after the Y turn, the X tilt stays about the screen's horizontal axis whatever
        // the spin.
        transformacoes.Children.Add(new RotateTransform3D(_giroX));
        // The transform sits on the group holding both lights and meshes, so the lights turn with
        // the model and each piece keeps the same shading as it rotates.
        cena.Transform = transformacoes;

        _vista.Children.Add(new ModelVisual3D { Content = cena });
        // Needed once here because _distancia starts at zero and the camera has not been placed
        // yet.
        Reiniciar();

        MouseLeftButtonDown += (_, e) =>
        {
            // A double click resets the view and skips capture, so no drag starts from it.
            if (e.ClickCount == 2) { Reiniciar(); return; }
            _arraste = _inicio = e.GetPosition(this);
            // Capture keeps MouseMove and MouseLeftButtonUp arriving even when the pointer leaves
            // the control mid-drag.
            CaptureMouse();
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_arraste is null) return;
            _arraste = null; ReleaseMouseCapture();
            // Only start and end are compared: pressing at (10,10) and releasing at (12,11) is
            // about 2.2 pixels, under 4, so Clicado fires even after a drag that wandered and came
            // back.
            if ((e.GetPosition(this) - _inicio).Length < 4) Clicado?.Invoke(); // foi clique, não arraste
        };
        // Capture lost before the button comes up (e.g. the window is deactivated) ends the drag.
        LostMouseCapture += (_, _) => _arraste = null;
        MouseMove += (_, e) =>
        {
            if (_arraste is not { } anterior) return;
            var atual = e.GetPosition(this);
            // Horizontal movement spins at 0.6 degrees per pixel with no limit; vertical movement
            // tilts at 0.4 degrees per pixel, clamped to ±60 so the model never flips over.
            _giroY.Angle += (atual.X - anterior.X) * 0.6;
            _giroX.Angle = Math.Clamp(_giroX.Angle + (atual.Y - anterior.Y) * 0.4, -60, 60);
            _arraste = atual;
        };
        MouseWheel += (_, e) =>
        {
            // Only the sign of Delta counts: each notch in multiplies by 0.88, each notch out by
            // 1.14, bounded to 0.5–6 heights; from the start of 3.4 heights, one notch in gives
            // about 2.99.
            _distancia = Math.Clamp(_distancia * (e.Delta > 0 ? 0.88 : 1.14), altura * 0.5, altura * 6);
            Posicionar();
        };

        Cursor = Cursors.SizeAll;
    }

    /// <summary>
    /// Aplica (ou limpa) uma textura: a imagem vira o <i>diffuse</i> de todas as
    /// peças do kit, com um leve brilho especular por cima. O verso recebe uma cópia escurecida;
    /// com null volta o cinza.
    /// </summary>
    public void DefinirTextura(ImageSource? textura)
    {
        Material frente, verso;
        if (textura is null)
        {
            frente = new DiffuseMaterial(Brushes.Gray);
            // Without a texture both sides share plain gray, unlike the constructor, which gives
            // the back DimGray.
            verso = frente;
        }
        else
        {
            // Escala de alta qualidade do WPF, pra textura reduzida não deixar a malha borrada.
            var brush = new ImageBrush(textura) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1) };
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            // Frozen, the one brush can be shared by both materials on every piece.
            brush.Freeze();
            // The front adds a faint dark-gray specular layer with power 18 for a soft sheen over
            // the texture.
            frente = new MaterialGroup { Children = { new DiffuseMaterial(brush),
                new SpecularMaterial(new SolidColorBrush(Color.FromRgb(38, 38, 38)), 18) } };
            // verso: a mesma textura, escurecida por uma camada preta translúcida
            verso = new MaterialGroup { Children = { new DiffuseMaterial(brush),
                new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0))) } };
        }
        // All pieces receive the same two material instances, so one image covers shirt, shorts
        // and socks through each piece's own UVs.
        foreach (var m in _modelos)
        {
            m.Material = frente;
            m.BackMaterial = verso;
        }
    }

    private void Reiniciar()
    {
        _giroY.Angle = 0;
        _giroX.Angle = 0;
        // With a height of 2 units the camera starts at Z = 6.8.
        _distancia = _altura * Afastamento;
        Posicionar();
    }

    private void Posicionar()
    {
        // The camera stays on the Z axis looking at the origin; only the model rotates, so zoom is
        // just the Z position.
        _camera.Position = new Point3D(0, 0, _distancia);
        _camera.LookDirection = new Vector3D(0, 0, -1);
        _camera.UpDirection = new Vector3D(0, 1, 0);
    }

    private static (MeshGeometry3D[] Mesh, Point3D Centro, double Altura) Carregar(string pasta, string[] pecas)
    {
        var mesh = pecas.Select(n => LerObj(pasta + "/" + n + ".obj")).ToArray();
        // Starting from Rect3D.Empty makes the first Union take the first piece's bounds instead
        // of also including the origin.
        var caixa = Rect3D.Empty; // Union vai expandindo a caixa com cada peça
        foreach (var m in mesh) { caixa.Union(m.Bounds); }
        // só o tamanho e o centro — o material (cor ou textura) é escolhido em cada instância.
        var centro = new Point3D(caixa.X + caixa.SizeX / 2, caixa.Y + caixa.SizeY / 2, caixa.Z + caixa.SizeZ / 2);
        // A merged box from Y = −1 to 1.2 gives centre Y 0.1 and height 2.2.
        return (mesh, centro, caixa.SizeY);
    }

    private static MeshGeometry3D LerObj(string recurso)
    {
        using var stream = typeof(Visualizador3D).Assembly.GetManifestResourceStream(recurso)
                           ?? throw new FileNotFoundException(recurso);
        using var leitor = new StreamReader(stream);
        var vertices = new List<Point3D>();
        var uvs = new List<Point>();
        var normais = new List<Vector3D>();
        var geo = new MeshGeometry3D();
        // Invariant culture keeps '.' as the decimal separator even under locales that use a
        // comma.
        var cultura = CultureInfo.InvariantCulture;
        string? linha;
        while ((linha = leitor.ReadLine()) != null)
        {
            // Removing empty entries absorbs repeated spaces, and blank lines give no tokens and
            // are skipped; keywords other than v, vn, vt and f fall through the switch and are
            // ignored.
            var t = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            switch (t[0])
            {
                case "v": vertices.Add(new Point3D(double.Parse(t[1], cultura), double.Parse(t[2], cultura), double.Parse(t[3], cultura))); break;
                case "vn": normais.Add(new Vector3D(double.Parse(t[1], cultura), double.Parse(t[2], cultura), double.Parse(t[3], cultura))); break;
                // A vt of (0.25, 0.8) becomes (0.25, 0.2).
                case "vt": uvs.Add(new Point(double.Parse(t[1], cultura), 1 - double.Parse(t[2], cultura))); break; // V do OBJ é invertido na GUI
                case "f":
                    var faces = t.Skip(1).Select(x =>
                    {
                        var p = x.Split('/');
                        // OBJ indices start at 1, so each is reduced by one; a missing or empty
                        // slot becomes −1, so '5//3' gives v 4, t −1, n 2.
                        return (v: int.Parse(p[0]) - 1,
                                t: p.Length > 1 && p[1] != "" ? int.Parse(p[1]) - 1 : -1,
                                n: p.Length > 2 && p[2] != "" ? int.Parse(p[2]) - 1 : -1);
                    }).ToArray();
                    // A face of n corners yields n−2 triangles sharing the first corner; the quad
                    // 1 2 3 4 becomes (1,2,3) and (1,3,4).
                    for (int i = 1; i + 1 < faces.Length; i++) // fan-triangulation
                    {
                        foreach (var (facev, facet, facen) in new[] { faces[0], faces[i], faces[i + 1] })
                        {
                            // Every triangle corner appends a new position rather than reusing
                            // shared vertices, so each corner keeps its own UV and normal; its
                            // index is simply the current position count.
                            geo.TriangleIndices.Add(geo.Positions.Count);
                            geo.Positions.Add(vertices[facev]);
                            // Corners without UVs map to (0,0), and corners without a usable
                            // normal index get +Z.
                            geo.TextureCoordinates.Add(facet < 0 ? new Point() : uvs[facet]);
                            geo.Normals.Add(facen >= 0 && facen < normais.Count ? normais[facen] : new Vector3D(0, 0, 1));
                        }
                    }
                    break;
            }
        }
        geo.Freeze();
        return geo;
    }
}
