/*
 * A club of the game's club list, and a club suggested for a name with its match score. A
 * suggestion reads as its club, "Name (id) · Country", where a list shows it without a template.
 */
namespace KitConverter.Services;

/// <summary>Ordem is the club's position in the list file, used to break ties.</summary>
public sealed record ClubeFm(string Id, string Nome, string Pais, string Liga, int Ordem);

public sealed record Sugestao(ClubeFm Clube, double Nota)
{
    public override string ToString() =>
        Clube.Pais.Length > 0 ? $"{Clube.Nome} ({Clube.Id}) · {Clube.Pais}" : $"{Clube.Nome} ({Clube.Id})";
}
