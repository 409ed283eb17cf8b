/*
 * One conversion profile: its id, its label "SOURCE → TARGET", and the source and target games.
 * The flags tell the views which source and target they deal with, and Final runs the profile's
 * last step, handing the kit to the converter of its target.
 */
using KitConverter.Services;

namespace KitConverter;

/// <summary>The body the 3D preview shows for a target layout.</summary>
public enum Corpo3D { Fm26, Fm27, Pes, Fm24 }

public sealed record Perfil(string Id, string Nome, string Origem, string Destino)
{
    /// <summary>The source side of the label: "PES 21 → FM26" gives "PES 21".</summary>
    public string OrigemCurta => Nome.Split('→')[0].Trim();
    public string DestinoCurto => Nome.Split('→')[1].Trim();

    public bool DeFc26 => Origem == "EA FC 26";
    public bool DeFm24 => Origem == "FM24";
    public bool DeFm27 => Origem == "FM27";
    /// <summary>Every FM source, FM24 and FM27 included.</summary>
    public bool DeFm26 => Origem.StartsWith("FM", StringComparison.Ordinal);
    public bool ParaPes => Destino == "PES 2021";
    public bool ParaFm24 => Destino == "FM24";
    public bool ParaFm27 => Destino == "FM27";

    public Corpo3D Corpo3D => ParaPes ? Corpo3D.Pes : ParaFm24 ? Corpo3D.Fm24 : ParaFm27 ? Corpo3D.Fm27 : Corpo3D.Fm26;

    /// <summary>
    /// The profile's last step. An FM26 target keeps the kit (an FM24 source is moved to the FM26
    /// layout); an FM27 target goes through Fm27, from the kit alone for an FM source and with the
    /// PES reading for the others; PES and FM24 targets go through their converters. A null
    /// modoGola means the saved collar mode.
    /// </summary>
    public Imagem Final(Imagem kit, Cor? corGola = null, ModoGola? modoGola = null, ResultadoConversao? resultado = null)
    {
        if (ParaPes) return FmParaPes.Converter(kit, corGola, modoGola ?? Configuracao.Atual.ModoGolaPes, DeFm27);
        if (ParaFm24) return Fm24.DeFm26(DeFm27 ? Fm27.ParaFm26(kit) : kit);
        if (ParaFm27)
            return DeFm24 ? Fm27.DeFm24(kit) : DeFm26 ? Fm27.Converter(kit) : Fm27.Converter(kit, resultado);
        return DeFm24 ? Fm24.ParaFm26(kit, false) : kit;
    }
}
