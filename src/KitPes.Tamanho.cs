/*
 * The part of KitPes that reads an image's size from its PNG header, so loose files can be
 * sorted without decoding them.
 */
namespace KitConverter;

public sealed partial class KitPes
{
    /// <summary>
    /// Width and height from the IHDR chunk, which a PNG always holds first; null for a file that
    /// doesn't start with the PNG signature or is too short.
    /// </summary>
    public static (int W, int H)? TamanhoPng(string arquivo)
    {
        ReadOnlySpan<byte> assinatura = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        Span<byte> cab = stackalloc byte[24];
        using (var s = File.OpenRead(arquivo))
            if (s.ReadAtLeast(cab, cab.Length, throwOnEndOfStream: false) < cab.Length) return null;
        if (!cab[..8].SequenceEqual(assinatura) || cab[12] != 'I' || cab[13] != 'H' || cab[14] != 'D' || cab[15] != 'R') return null;
        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(cab[16..]),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(cab[20..]));
    }
}
