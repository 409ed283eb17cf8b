/*
 * What a conversion from a PES texture gives: the FM kit with its collar, the collar model used,
 * whether the PES input was larger than the mesh's source size, the same kit without a collar and
 * the PES texture that was read.
 */
namespace KitConverter.Services;

public sealed record ResultadoConversao(Imagem Kit, int ModeloGolaPes, bool EntradaHd, Imagem SemGola, Imagem Pes);
