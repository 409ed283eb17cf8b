/*
 * Unpacks a texture container into a decoded image: Abrir checks the signature and header, reads
 * the chunk table, joins the stored or zlib-compressed chunks into one buffer of the declared
 * size, and passes it to the decoder picked by the format field.
 */
using System.IO;
using System.IO.Compression;

namespace KitConverter.Services;

public static class Ftex
{
    public static Imagem Abrir(string caminho) => Abrir(File.ReadAllBytes(caminho), caminho);

    public static Imagem Abrir(byte[] d, string caminho)
    {
        if (d.Length < 80 || d[0] != 0x46 || d[1] != 0x54 || d[2] != 0x45 || d[3] != 0x58)
            throw new InvalidDataException(Path.GetFileName(caminho) + " não é um arquivo FTEX.");

        ushort fmt = BitConverter.ToUInt16(d, 8), w = BitConverter.ToUInt16(d, 10), h = BitConverter.ToUInt16(d, 12);
        int inicioTabela = BitConverter.ToInt32(d, 64), tamanho = BitConverter.ToInt32(d, 68);
        ushort numPartes = BitConverter.ToUInt16(d, 78);

        // The table must fit in the file, and the declared size can't exceed the chunk count times
        // the 65536-byte maximum chunk.
        if (tamanho < 0 || inicioTabela < 0 || (long)inicioTabela + numPartes * 8L > d.Length || tamanho > numPartes * 65536L)
            throw new InvalidDataException(Path.GetFileName(caminho) + " está corrompido.");

        var bruto = new byte[tamanho];
        int pos = 0;
        for (int i = 0; i < numPartes; i++)
        {
            // Each 8-byte table entry holds the stored size, the unpacked size and an offset from
            // the table start with its top two bits masked off.
            int e = inicioTabela + i * 8;
            int tamanhoGuardado = BitConverter.ToUInt16(d, e), tamanhoReal = BitConverter.ToUInt16(d, e + 2);
            long inicio = inicioTabela + (long)(BitConverter.ToUInt32(d, e + 4) & 0x3FFFFFFF);
            // 0 stands for a full 65536-byte chunk, which a 16-bit field can't hold.
            if (tamanhoReal == 0) tamanhoReal = 65536;
            if (inicio + tamanhoGuardado > d.Length || (long)pos + tamanhoReal > bruto.Length)
                throw new InvalidDataException(Path.GetFileName(caminho) + " está corrompido.");
            int ini = (int)inicio;
            // Equal sizes mean a stored chunk; ReadExactly throws if a compressed one inflates to
            // fewer bytes than declared.
            if (tamanhoGuardado == tamanhoReal)
                System.Buffer.BlockCopy(d, ini, bruto, pos, tamanhoReal);
            else
            {
                using var z = new ZLibStream(new MemoryStream(d, ini, tamanhoGuardado), CompressionMode.Decompress);
                z.ReadExactly(bruto, pos, tamanhoReal);
            }
            pos += tamanhoReal;
        }

        return fmt switch
        {
            0 => Bgra(bruto, w, h),
            2 => Dxt.Decodificar(bruto, w, h, Dxt.Tipo.Dxt1),
            3 => Dxt.Decodificar(bruto, w, h, Dxt.Tipo.Dxt3),
            4 => Dxt.Decodificar(bruto, w, h, Dxt.Tipo.Dxt5),
            11 => Bc7.Decodificar(bruto, w, h),
            _ => throw new InvalidDataException($"{Path.GetFileName(caminho)}: formato de textura {fmt} ainda não suportado.")
        };
    }

    private static Imagem Bgra(byte[] dados, int w, int h)
    {
        var img = new Imagem(w, h);
        System.Buffer.BlockCopy(dados, 0, img.Px, 0, Math.Min(dados.Length, img.Px.Length));
        return img;
    }
}
