/*
 * The update check and download against a server on loopback, reached through
 * KITCONVERTER_UPDATE_BASE: a manifest without a valid signature is refused, and a download whose
 * size or hash does not match throws and leaves no partial file beside the executable.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using KitConverter.Services;

namespace KitConverter.Tests;

public class AtualizacaoTests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 at a free port, answering each path with the bytes given (404
    /// otherwise), set as the update base while it lives.
    /// </summary>
    private sealed class Servidor : IDisposable
    {
        private readonly HttpListener _ouvinte = new();
        public string Base { get; }
        public List<string> Pedidos { get; } = [];

        public Servidor(Dictionary<string, byte[]> respostas)
        {
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Base = $"http://127.0.0.1:{((IPEndPoint)livre.LocalEndpoint).Port}/";
            livre.Stop();
            _ouvinte.Prefixes.Add(Base);
            _ouvinte.Start();
            Environment.SetEnvironmentVariable("KITCONVERTER_UPDATE_BASE", Base);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await _ouvinte.GetContextAsync(); }
                    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                    string caminho = c.Request.Url!.AbsolutePath.TrimStart('/');
                    lock (Pedidos) Pedidos.Add(caminho);
                    if (respostas.TryGetValue(caminho, out var corpo)) c.Response.OutputStream.Write(corpo);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("KITCONVERTER_UPDATE_BASE", null);
            _ouvinte.Close();
        }
    }

    private static string Sha(byte[] dados) => Convert.ToHexString(SHA256.HashData(dados)).ToLowerInvariant();

    [Fact]
    public async Task ManifestoMaisNovoSemAssinaturaERecusado()
    {
        byte[] exe = [1, 2, 3];
        var respostas = new Dictionary<string, byte[]>();
        using var servidor = new Servidor(respostas);
        respostas["latest.json"] = Encoding.UTF8.GetBytes($$"""
            {"versao": "99.0.0", "url": "{{servidor.Base}}kit.exe", "tamanho_bytes": 3,
             "sha256": "{{Sha(exe)}}", "notas": "New", "assinatura": ""}
            """);
        Assert.Null(await AtualizacaoService.VerificarAsync());
        Assert.Contains("latest.json", servidor.Pedidos);
    }

    [Theory]
    [InlineData(10, 4)]   // bigger than declared: stops while writing
    [InlineData(4, 4)]    // the declared size, but another hash
    public async Task DownloadQueNaoBateLancaENaoDeixaArquivo(int enviados, int declarados)
    {
        // Under dotnet test the process is the dotnet host, so this is e.g.
        // /usr/share/dotnet/dotnet.download.
        string parcial = Environment.ProcessPath + ".download";
        using var servidor = new Servidor(new() { ["kit.exe"] = new byte[enviados] });
        var info = new AtualizacaoService.InfoAtualizacao
        {
            Versao = "99.0.0", Url = servidor.Base + "kit.exe", TamanhoBytes = declarados, Sha256 = Sha([9, 9, 9, 9]),
        };
        await Assert.ThrowsAsync<InvalidDataException>(() => AtualizacaoService.BaixarAsync(info, new Progress<double>()));
        Assert.Contains("kit.exe", servidor.Pedidos);
        Assert.False(File.Exists(parcial));
    }
}
