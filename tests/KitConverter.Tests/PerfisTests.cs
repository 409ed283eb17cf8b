/*
 * The profile list and its flags, as the views and Final read them.
 */
using KitConverter;

namespace KitConverter.Tests;

public class PerfisTests
{
    [Fact]
    public void OrigensListamCadaJogoUmaVezNaOrdemFixa()
    {
        Assert.Equal(["PES 21", "FM24", "FM26", "FM27", "EA FC"], Perfis.Origens);
    }
}
