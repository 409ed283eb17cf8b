/*
 * Opens the files embedded in the program by their exact resource name, such as
 * "golas/golas.txt"; a name that isn't embedded gives null, which the callers test for.
 */
using System.Reflection;

namespace KitConverter.Services;

public static class Recursos
{
    public static Stream? Abrir(string nome) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(nome);
}
