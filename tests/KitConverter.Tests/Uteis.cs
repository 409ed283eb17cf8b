/*
 * Small helpers shared by the tests: plain images and a scratch folder that is removed afterwards.
 */
using KitConverter.Services;

namespace KitConverter.Tests;

internal static class Uteis
{
    /// <summary>An image of one colour.</summary>
    public static Imagem Lisa(int w, int h, Cor c)
    {
        var img = new Imagem(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                img.Set(x, y, c);
        return img;
    }
}

/// <summary>A new empty folder under the temp folder, deleted on Dispose.</summary>
internal sealed class PastaTemp : IDisposable
{
    public string Caminho { get; } = Directory.CreateTempSubdirectory("kitconverter-").FullName;
    public void Dispose() { try { Directory.Delete(Caminho, true); } catch (IOException) { } }
}
