/*
 * The settings the windows read and write, kept as JSON in the program's AppData folder. Atual
 * reads the file once; a missing or unreadable file gives the defaults. Salvar writes it back.
 */
using System.Text.Json;
using KitConverter.Services;

namespace KitConverter;

public sealed class Configuracao
{
    private static readonly string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitConverter");
    public static readonly string Arquivo = Path.Combine(Pasta, "config.json");
    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    private static Configuracao? _atual;
    public static Configuracao Atual => _atual ??= Ler();

    /// <summary>Id of the chosen profile; one that matches none falls back to the first.</summary>
    public string Perfil { get; set; } = "";
    public List<int> GolasPolo { get; set; } = [.. KitPes.GolasPoloPadrao];
    public bool AssinaturaSite { get; set; } = true;
    /// <summary>The chosen signature image; null means the default strip.</summary>
    public string? AssinaturaArquivo { get; set; }
    public string Saida { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "KitConverter");
    public ModoGola ModoGolaPes { get; set; } = ModoGola.Original;
    public bool UsarPng { get; set; }
    public bool MapearFm { get; set; } = true;
    public bool ManterPastas { get; set; }

    internal static Configuracao Ler()
    {
        try
        {
            if (File.Exists(Arquivo))
                return JsonSerializer.Deserialize<Configuracao>(File.ReadAllText(Arquivo)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LogService.Registrar("Settings unreadable, defaults used: " + ex.Message);
        }
        return new();
    }

    public void Salvar()
    {
        Directory.CreateDirectory(Pasta);
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(this, Opcoes));
    }

    /// <summary>The chosen signature image, or null when none is set or it can't be read.</summary>
    public Imagem? ImagemAssinatura()
    {
        if (AssinaturaArquivo == null) return null;
        try { return Imagem.Abrir(AssinaturaArquivo); }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            LogService.Registrar($"Signature image unreadable: {AssinaturaArquivo}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads the image first, so a file that can't be read throws and changes nothing; then keeps
    /// its path, turns the signature on and saves.
    /// </summary>
    public Imagem DefinirAssinatura(string arquivo)
    {
        var imagem = Imagem.Abrir(arquivo);
        AssinaturaArquivo = arquivo;
        AssinaturaSite = true;
        Salvar();
        return imagem;
    }
}
