/*
 * Lists the conversion profiles, each an id, a label and a source and target game, and exposes
 * them grouped by source game. The main window fills its two combo boxes from Origens and Destinos
 * and reads Atual to restore the saved choice.
 */
namespace KitConverter
{
    public static class Perfis
    {
        public static readonly List<Perfil> Todos =
        [
            new("pes21-fm26", "PES 21 → FM26", "PES 2021", "FM26"),
            new("pes21-fm27", "PES 21 → FM27", "PES 2021", "FM27"),
            new("fm26-fm27", "FM26 → FM27", "FM26", "FM27"),
            new("fm26-pes21", "FM26 → PES 21", "FM26", "PES 2021"),
            new("fm27-pes21", "FM27 → PES 21", "FM27", "PES 2021"),
            new("fc26-fm26", "EA FC → FM26", "EA FC 26", "FM26"),
            new("fc26-fm27", "EA FC → FM27", "EA FC 26", "FM27"),
            new("fm27-fm24", "FM27 → FM24", "FM27", "FM24"),
            new("fm26-fm24", "FM26 → FM24", "FM26", "FM24"),
            new("fm24-fm26", "FM24 → FM26", "FM24", "FM26"),
            new("fm24-fm27", "FM24 → FM27", "FM24", "FM27"),
        ];

        public static readonly List<string> Origens = Todos
            .Select(p => p.OrigemCurta)
            .Distinct()
            .OrderBy(o => Array.IndexOf(["PES 21", "FM24", "FM26", "FM27", "EA FC"], o) is var i && i < 0 ? 99 : i)
            .ToList();

        public static List<Perfil> Destinos(string origem) =>
            Todos.Where(p => p.OrigemCurta == origem).ToList();
        /// <summary>
        /// Falls back to the first profile when the saved id matches none.
        /// </summary>
        public static Perfil Atual =>
            Todos.FirstOrDefault(p => p.Id == Configuracao.Atual.Perfil) ?? Todos[0];
    }
}
