/*
 * Appends dated lines to log.txt in the program's AppData folder, the folder the club choices use.
 * Writes are serialised, and a failed write is dropped, since the log must never stop a job.
 */
using System.Globalization;

namespace KitConverter.Services;

public static class LogService
{
    private static readonly string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitConverter");
    public static readonly string Arquivo = Path.Combine(Pasta, "log.txt");
    private static readonly object Trava = new();

    public static void Registrar(string texto)
    {
        var linha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + texto + Environment.NewLine;
        lock (Trava)
        {
            try
            {
                Directory.CreateDirectory(Pasta);
                File.AppendAllText(Arquivo, linha);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
