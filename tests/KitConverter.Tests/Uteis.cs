/*
 * Small helpers shared by the tests: plain images, .ftex files and a scratch folder that is
 * removed afterwards.
 */
using System.IO.Compression;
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

    /// <summary>
    /// Writes an .ftex file: the 80-byte header, the chunk table at 80, then dados in chunks of up
    /// to 65536 bytes, each stored or zlib-compressed (a full chunk only fits compressed).
    /// </summary>
    public static string Ftex(string arquivo, ushort formato, int w, int h, byte[] dados, bool zlib)
    {
        byte[] Parte(byte[] p)
        {
            if (!zlib) return p;
            var m = new MemoryStream();
            using (var z = new ZLibStream(m, CompressionLevel.Optimal)) z.Write(p);
            return m.ToArray();
        }
        var brutos = dados.Chunk(65536).ToArray();
        var partes = brutos.Select(Parte).ToArray();
        var d = new byte[80 + 8 * partes.Length + partes.Sum(p => p.Length)];
        "FTEX"u8.CopyTo(d);
        BitConverter.TryWriteBytes(d.AsSpan(8), formato);
        BitConverter.TryWriteBytes(d.AsSpan(10), (ushort)w);
        BitConverter.TryWriteBytes(d.AsSpan(12), (ushort)h);
        BitConverter.TryWriteBytes(d.AsSpan(64), 80);
        BitConverter.TryWriteBytes(d.AsSpan(68), dados.Length);
        BitConverter.TryWriteBytes(d.AsSpan(78), (ushort)partes.Length);
        // Each table entry: stored size, unpacked size (0 for 65536) and offset from the table.
        int pos = 8 * partes.Length;
        for (int i = 0; i < partes.Length; i++)
        {
            BitConverter.TryWriteBytes(d.AsSpan(80 + 8 * i), (ushort)partes[i].Length);
            BitConverter.TryWriteBytes(d.AsSpan(82 + 8 * i), (ushort)brutos[i].Length);
            BitConverter.TryWriteBytes(d.AsSpan(84 + 8 * i), (uint)pos);
            partes[i].CopyTo(d, 80 + pos);
            pos += partes[i].Length;
        }
        File.WriteAllBytes(arquivo, d);
        return arquivo;
    }
}

/// <summary>A new empty folder under the temp folder, deleted on Dispose.</summary>
internal sealed class PastaTemp : IDisposable
{
    public string Caminho { get; } = Directory.CreateTempSubdirectory("kitconverter-").FullName;
    public void Dispose() { try { Directory.Delete(Caminho, true); } catch (IOException) { } }
}
