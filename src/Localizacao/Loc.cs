/*
 * Gives the program's texts by key. The English texts ship as en.txt beside this file, one
 * "key=text" line each, with composite-format placeholders such as {0}; T formats them with
 * Cultura. A key with no text comes back as the key itself.
 */
using System.Globalization;
using System.Reflection;

namespace FmKits.Localizacao;

public static class Loc
{
    public static CultureInfo Cultura { get; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Raised when the language changes, so open views rewrite their texts.</summary>
#pragma warning disable CS0067 // only English ships, so nothing raises it yet
    public static event Action? IdiomaMudou;
#pragma warning restore CS0067

    private static readonly Lazy<Dictionary<string, string>> Textos = new(() =>
    {
        var textos = new Dictionary<string, string>();
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("localizacao/en.txt");
        if (s == null) return textos;
        using var leitor = new StreamReader(s);
        string? linha;
        while ((linha = leitor.ReadLine()) != null)
        {
            int i = linha.IndexOf('=');
            if (i <= 0 || linha.StartsWith('#')) continue;
            // "\n" in the file stands for a line break.
            textos[linha[..i].Trim()] = linha[(i + 1)..].Trim().Replace("\\n", "\n");
        }
        return textos;
    });

    public static string T(string chave, params object?[] args) =>
        Textos.Value.TryGetValue(chave, out var texto)
            ? args.Length == 0 ? texto : string.Format(Cultura, texto, args)
            : chave;
}
