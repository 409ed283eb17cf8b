/*
 * Keeps the notes of an update that has just been downloaded, and shows them once on the next
 * start, after which they are forgotten.
 */
using System.Text.Json;

namespace FmKits.Localizacao;

public static class Novidades
{
    private static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitConverter", "novidades.json");

    public static void Guardar(string versao, string notas)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(new[] { versao, notas }));
    }

    /// <summary>Calls mostrar(title, text) when notes are kept, then deletes them.</summary>
    public static void MostrarSePreciso(Action<string, string> mostrar)
    {
        if (!File.Exists(Arquivo)) return;
        string[]? guardado;
        try { guardado = JsonSerializer.Deserialize<string[]>(File.ReadAllText(Arquivo)); }
        catch (JsonException) { guardado = null; }
        File.Delete(Arquivo);
        if (guardado is [var versao, var notas] && notas.Length > 0)
            mostrar(Loc.T("upd.novidades", versao), notas);
    }
}
