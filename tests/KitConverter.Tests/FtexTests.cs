/*
 * Kits opened through Kits.AbrirTextura from .ftex files written here: one file per texture
 * format the games ship (DXT1, DXT5, BC7), with stored and zlib chunks, and the files it refuses.
 */
using KitConverter.Services;

namespace KitConverter.Tests;

public class FtexTests
{
    /// <summary>An .ftex file holding dados, stored or zlib-compressed.</summary>
    private static string Gravar(PastaTemp pasta, ushort formato, int w, int h, byte[] dados, bool zlib)
        => Uteis.Ftex(Path.Combine(pasta.Caminho, "kit.ftex"), formato, w, h, dados, zlib);

    [Fact]
    public void Dxt1GuardadoDaAsCoresDaPaletaNaOrdemCerta()
    {
        // Red and blue endpoints; pixel 0 takes index 0, pixel 1 index 1, pixel 2 index 2 (2/3 red).
        byte[] bloco = [0x00, 0xF8, 0x1F, 0x00, 0b10_01_00, 0, 0, 0];
        using var pasta = new PastaTemp();
        var kit = Kits.AbrirTextura(Gravar(pasta, 2, 4, 4, bloco, zlib: false));
        Assert.Equal((4, 4), (kit.Largura, kit.Altura));
        Assert.Equal(new Cor(255, 0, 0, 255), kit.Get(0, 0));
        Assert.Equal(new Cor(0, 0, 255, 255), kit.Get(1, 0));
        Assert.Equal(new Cor(170, 0, 85, 255), kit.Get(2, 0));
    }

    [Fact]
    public void Dxt5EmZlibDescomprimeEDaOAlfa()
    {
        // Alpha endpoints 255 and 0 with pixel 0 on index 0 and pixel 1 on index 1; green colour.
        byte[] bloco = [255, 0, 0b001_000, 0, 0, 0, 0, 0, 0xE0, 0x07, 0xE0, 0x07, 0, 0, 0, 0];
        byte[] dados = [.. Enumerable.Repeat(bloco, 4).SelectMany(b => b)];
        using var pasta = new PastaTemp();
        var kit = Kits.AbrirTextura(Gravar(pasta, 4, 8, 8, dados, zlib: true));
        Assert.Equal(new Cor(0, 255, 0, 255), kit.Get(4, 4));
        Assert.Equal(new Cor(0, 255, 0, 0), kit.Get(5, 4));
    }

    [Fact]
    public void Bc7DaRgbaNaOrdemDaImagemEBlocoQueFaltaFicaTransparente()
    {
        // A mode-6 block by hand: bit 6 set, then 7-bit endpoints R, G, B, A (two each), the two
        // p-bits and the indices, all 0 here, so every pixel is endpoint 0: (R0, G0, B0, A0) << 1 | p0.
        UInt128 b = 1u << 6;
        int pos = 7;
        foreach (uint v in new uint[] { 127, 0, 0, 0, 64, 0, 127, 0 }) { b |= (UInt128)v << pos; pos += 7; }
        b |= (UInt128)1 << pos;
        var bloco = new byte[16];
        BitConverter.TryWriteBytes(bloco, b);
        using var pasta = new PastaTemp();
        // 8 × 4 is two blocks, but the file holds only the first.
        var kit = Kits.AbrirTextura(Gravar(pasta, 11, 8, 4, bloco, zlib: false));
        Assert.Equal(new Cor(255, 1, 129, 255), kit.Get(3, 3));
        Assert.Equal(new Cor(0, 0, 0, 0), kit.Get(4, 0));
    }

    [Theory]
    [InlineData("sem assinatura")]
    [InlineData("tabela fora do arquivo")]
    public void ArquivoQueNaoEFtexOuTabelaCorrompidaSaoRecusados(string caso)
    {
        using var pasta = new PastaTemp();
        string arquivo = Gravar(pasta, 2, 4, 4, new byte[8], zlib: false);
        byte[] d = File.ReadAllBytes(arquivo);
        if (caso == "sem assinatura") "DDS "u8.CopyTo(d);
        else BitConverter.TryWriteBytes(d.AsSpan(84), 4000u);
        File.WriteAllBytes(arquivo, d);
        Assert.Throws<InvalidDataException>(() => Kits.AbrirTextura(arquivo));
    }
}
