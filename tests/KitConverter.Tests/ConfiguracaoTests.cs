/*
 * The files the program keeps in its AppData folder: the settings, saved and read back, and the
 * notes of a downloaded update, shown once. Any file already there is put back afterwards.
 */
using System.Text.Json;
using FmKits.Localizacao;
using KitConverter;

namespace KitConverter.Tests;

public class ConfiguracaoTests
{
    /// <summary>Keeps a file's bytes (or its absence) and puts them back on Dispose.</summary>
    private sealed class Guardado(string arquivo) : IDisposable
    {
        private readonly byte[]? _antes = File.Exists(arquivo) ? File.ReadAllBytes(arquivo) : null;

        public void Dispose()
        {
            if (_antes != null) File.WriteAllBytes(arquivo, _antes);
            else File.Delete(arquivo);
        }
    }

    [Fact]
    public void ConfiguracaoSalvaVoltaIgualEArquivoEstragadoDaOPadrao()
    {
        // Atual is read first, so other tests keep what it held before this file is rewritten.
        _ = Configuracao.Atual;
        using var guardado = new Guardado(Configuracao.Arquivo);
        var c = new Configuracao
        {
            Perfil = "fm26-fm27", GolasPolo = [3, 4], AssinaturaSite = false, AssinaturaArquivo = "faixa.png",
            Saida = "saida", ModoGolaPes = ModoGola.Automatico, UsarPng = true, MapearFm = false, ManterPastas = true,
        };
        c.Salvar();
        Assert.Equal(JsonSerializer.Serialize(c), JsonSerializer.Serialize(Configuracao.Ler()));

        File.WriteAllText(Configuracao.Arquivo, "{ \"Perfil\": ");
        Assert.Equal(JsonSerializer.Serialize(new Configuracao()), JsonSerializer.Serialize(Configuracao.Ler()));
    }

    [Fact]
    public void NovidadesGuardadasAparecemUmaVez()
    {
        using var guardado = new Guardado(Path.Combine(Path.GetDirectoryName(Configuracao.Arquivo)!, "novidades.json"));
        var vistas = new List<(string, string)>();
        Novidades.Guardar("2.1.0", "Faster batch");
        Novidades.MostrarSePreciso((titulo, texto) => vistas.Add((titulo, texto)));
        Novidades.MostrarSePreciso((titulo, texto) => vistas.Add((titulo, texto)));
        Assert.Equal([("What's new in 2.1.0", "Faster batch")], vistas);
    }
}
