/*
 * Reads a collar number from a PNG texture with the Windows OCR engine. LerAsync takes a one-slot
 * semaphore, loads the texture scaled to a fixed 2048-pixel square, then for each pass in Passadas
 * walks the overlapping tiles from Areas, crops, optionally stretches and enlarges each one in
 * Pedaco and runs OCR on it. The first text matching Texto with a number from 1 to 200 is
 * returned; cancellation, no match, a missing engine or any exception give null.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Language = Windows.Globalization.Language;
using OcrEngine = Windows.Media.Ocr.OcrEngine;
using WindowsBitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using WindowsSoftwareBitmap = Windows.Graphics.Imaging.SoftwareBitmap;
using WindowsBitmapPixelFormat = Windows.Graphics.Imaging.BitmapPixelFormat;
using WindowsBitmapAlphaMode = Windows.Graphics.Imaging.BitmapAlphaMode;

namespace KitConverter.Services;

/// <summary>
/// Lê o número gravado na gola pelo próprio time (ex.: "Collar" + 71 em letreiro
/// amarelo) com o reconhecedor de texto do Windows, sem baixar nada. Só entra em
/// jogo quando o padrão bate; fora disso o chute geométrico segue como antes.
/// </summary>
public static class GolaEscrita
{
    /// <summary>
    /// One slot: concurrent callers queue here, so the shared engine and the heavy tiling handle
    /// one file at a time.
    /// </summary>
    private static readonly SemaphoreSlim Fila = new(1);

    /// <summary>
    /// Allows l, 1 or i in the two middle letters, up to four non-digits, then one to three digits
    /// captured in group 1.
    /// </summary>
    private static readonly Regex Texto = new(@"co[l1i]{2}ar\D{0,4}?(\d{1,3})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Created once with the class; when null, every read returns null at once.
    /// </summary>
    private static readonly OcrEngine? Motor = CriarMotor();

    /// <summary>
    /// Scaling every texture to this side makes the tile grid in Areas cover the same relative
    /// regions whatever the source size.
    /// </summary>
    private const int Lado = 2048;

    // (largura e altura da janela, fator de ampliação, esticar contraste?). A primeira passada
    // preserva o contraste original do nome gravado; a segunda ataca versões de baixo
    // contraste (prata/ciano e estilos alternativos) sem estragar as amarelas.
    private static readonly (int largura, int altura, int escala, bool contraste)[] Passadas =
    {
        (1024, 256, 2, false),
        (512, 192, 3, true),
    };

    private static OcrEngine? CriarMotor()
    {
        try { return OcrEngine.TryCreateFromLanguage(new Language("en-US")) ?? OcrEngine.TryCreateFromUserProfileLanguages(); }
        catch (Exception e)
        {
            LogService.Registrar("OCR unavailable: " + e.Message);
            return null;
        }
    }

    public static async Task<int?> LerAsync(string arquivo, CancellationToken cancelar = default)
    {
        // Só PNG passa pelo OCR; os demais formatos caem no chute geométrico.
        if (Motor is null || !arquivo.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return null;
        // The wait sits outside the try so the Release in finally runs only after the slot was
        // actually taken.
        try { await Fila.WaitAsync(cancelar); }
        catch (OperationCanceledException) { return null; }
        try
        {
            var textura = await Task.Run(() => Carregar(arquivo));
            foreach (var passada in Passadas)
                foreach (var area in Areas(passada.largura, passada.altura))
                {
                    // Cancellation is checked between tiles; a recognition already started runs to
                    // its end.
                    if (cancelar.IsCancellationRequested) return null;
                    using var pedaco = await Pedaco(textura, area, passada.escala, passada.contraste);
                    var resultado = await Motor.RecognizeAsync(pedaco);
                    var m = Texto.Match(resultado.Text);
                    if (m.Success && int.Parse(m.Groups[1].Value) is >= 1 and <= 200)
                        return int.Parse(m.Groups[1].Value);
                }
            return null;
        }
        catch (Exception e)
        {
            LogService.Registrar("Collar OCR failed for " + arquivo + ": " + e.Message);
            return null;
        }
        finally { Fila.Release(); }
    }

    private static IEnumerable<Int32Rect> Areas(int largura, int altura)
    {
        // Rows start at the bottom and climb by half a tile height, columns move right by half a
        // width: 1024 × 256 gives 15 rows of 3 tiles, 512 × 192 gives 20 rows of 7.
        for (int y = Lado - altura; y >= 0; y -= altura / 2)
            for (int x = 0; x + largura <= Lado; x += largura / 2)
                yield return new Int32Rect(x, y, largura, altura);
    }

    private static BitmapSource Carregar(string arquivo)
    {
        var b = new BitmapImage();
        b.BeginInit();
        // OnLoad reads the whole file during EndInit, and IgnoreImageCache makes a rewritten file
        // be read again.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        b.UriSource = new Uri(arquivo);
        b.EndInit();
        BitmapSource fonte = new FormatConvertedBitmap(b, PixelFormats.Bgr24, null, 0);
        if (fonte.PixelWidth != Lado || fonte.PixelHeight != Lado)
            fonte = new TransformedBitmap(fonte, new ScaleTransform(Lado / (double)fonte.PixelWidth,
                                                                    Lado / (double)fonte.PixelHeight));
        var congelado = new WriteableBitmap(fonte);
        congelado.Freeze();   // pode cruzar threads sem cópia
        return congelado;
    }

    private static async Task<WindowsSoftwareBitmap> Pedaco(BitmapSource textura, Int32Rect area, int escala, bool contraste)
    {
        byte[] bytes = await Task.Run(() =>
        {
            using var memoria = new MemoryStream();
            BitmapSource pedaco = new CroppedBitmap(textura, area);
            if (contraste) pedaco = Esticar(pedaco);
            var ampliado = new TransformedBitmap(pedaco, new ScaleTransform(escala, escala));
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(ampliado));
            png.Save(memoria);
            return memoria.ToArray();
        });

        // The tile goes through an in-memory PNG to become a Windows SoftwareBitmap for the OCR
        // engine; the caller disposes it.
        using var stream = new MemoryStream(bytes).AsRandomAccessStream();
        var decoder = await WindowsBitmapDecoder.CreateAsync(stream);

        return await decoder.GetSoftwareBitmapAsync(WindowsBitmapPixelFormat.Bgra8, WindowsBitmapAlphaMode.Premultiplied);
    }

    private static BitmapSource Esticar(BitmapSource origem)
    {
        var cinza = new FormatConvertedBitmap(origem, PixelFormats.Gray8, null, 0);
        int l = cinza.PixelWidth, a = cinza.PixelHeight;
        var valores = new byte[l * a];
        cinza.CopyPixels(valores, l, 0);
        var histograma = new int[256];
        foreach (byte v in valores) histograma[v]++;
        // corta 2% de cada ponta: um reflexo forte não puxa o contraste para o branco
        int corte = valores.Length / 50, baixo = 0, alto = 255;
        // Walks the cumulative histogram in from each end until 2% of the pixels are passed; a 512
        // × 192 tile has 98304 pixels, so corte is 1966.
        for (int c = 0; baixo < 255; baixo++) if ((c += histograma[baixo]) >= corte) break;
        for (int c = 0; alto > 0; alto--) if ((c += histograma[alto]) >= corte) break;
        if (alto - baixo < 8)                                 // imagem lisa: nada a esticar
            return cinza;
        for (int i = 0; i < valores.Length; i++)
            valores[i] = (byte)Math.Clamp((valores[i] - baixo) * 255 / (alto - baixo), 0, 255);
        return BitmapSource.Create(l, a, 96, 96, PixelFormats.Gray8, null, valores, l);
    }
}
