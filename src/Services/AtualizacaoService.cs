/*
 * Checks for, downloads and installs a newer build of the running single-file executable.
 * VerificarAsync fetches latest.json within 10 seconds and returns it only if its version is
 * higher than VersaoAtual and ValidarManifesto accepts its hash format, URL, size and signature;
 * any failure gives null. BaixarAsync then streams the file beside the executable as .download,
 * hashing and counting as it writes, and tries to delete it on any error. InstalarEReabrir renames
 * the running file to .old, moves the download into its place and starts it. On the next start,
 * LimparSobras removes both leftovers. All steps share one HttpClient and paths derived from the
 * process path.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace KitConverter.Services
{
    /// <summary>
    /// Auto-update do conversor.
    ///
    /// Busca o manifesto (latest.json) com a versão, o tamanho, o sha256 do .exe e a lista de mudanças,
    /// confere o que veio e, se passar em tudo, baixa o .exe novo, troca o arquivo em uso e reabre.
    ///
    /// Travas antes de instalar qualquer coisa:
    ///   1. Assinatura ECDSA (P-256) sobre nome + versão + sha256, conferida contra as chaves públicas aceitas.
    ///   2. URL tem que estar debaixo da base de update e ser https (fora do simulador local).
    ///   3. Tamanho e sha256 do arquivo baixado têm que bater com o que o manifesto declarou.
    /// </summary>
    public static class AtualizacaoService
    {
        /// Versão deste .exe (major.minor.build).
        public static Version VersaoAtual { get; } =
            Assembly.GetExecutingAssembly().GetName().Version is Version v
                ? new Version(v.Major, v.Minor, Math.Max(0, v.Build))
                : new Version(1, 0, 0);

        /// <summary>
        /// Three fields always exist because the build was clamped to at least 0 above, e.g. 1.4.2.
        /// </summary>
        public static string TextoVersaoAtual => VersaoAtual.ToString(3);

        /// Single-file publish em produção tem Location vazio; fora disso é desenvolvimento.
        /// Auto-update só faz sentido em produção.
        public static bool PodeSeAtualizar => string.IsNullOrEmpty(typeof(AtualizacaoService).Assembly.Location) && Environment.ProcessPath != null;

        /// <summary>
        /// Must end with '/' because file names are appended to it directly.
        /// </summary>
        private const string BaseProducao = "https://updates.example/converter/";

        /// Onde o manifesto (e o .exe) estão. Só é mudado por variável de ambiente pra subir
        /// contra um simulador local na hora de conferir o auto-update; apenas 127.0.0.1 é aceito.
        private static string Base
        {
            get
            {
                string? env = Environment.GetEnvironmentVariable("KITCONVERTER_UPDATE_BASE");
                if (!string.IsNullOrWhiteSpace(env) && env.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                    return env.EndsWith('/') ? env : env + "/"; // uri "host/updates" (sem barra) faria 'Base + "latest.json"' virar host/updateslatest.json
                return BaseProducao;
            }
        }

        /// Cliente único, com vida do processo. Criar um por pedido é o jeito mais comum de
        /// esgotar porta do sistema (TIME_WAIT) num programa que fica aberto o dia inteiro.
        private static readonly Lazy<HttpClient> ClienteHttp = new(CriarCliente);
        private static HttpClient Http => ClienteHttp.Value;

        private static HttpClient CriarCliente()
        {
            var cliente = new HttpClient { Timeout = Timeout.InfiniteTimeSpan }; // o tempo limite de cada passo fica por conta do chamador/CancellationToken
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd("KitConverterAll/" + TextoVersaoAtual);
            return cliente;
        }

        /// Chaves públicas aceitas pra conferir a assinatura (base64 de SubjectPublicKeyInfo X.509).
        private static readonly string[] ChavesPublicas =
        {
            "<ECDSA_P256_PUBLIC_KEY_BASE64>",
        };

        /// Nome do artefato que este código aceita. Amarrado na assinatura: manifesto de outro
        /// programa não serve aqui.
        public const string NomeAssinatura = "KitConverterAll";

        /// <summary>
        /// Lowercase only; ValidarManifesto lowercases the hash before matching, so uppercase hex
        /// in the manifest still passes.
        /// </summary>
        private static readonly Regex ShaRegex = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

        /// Teto do .exe publicado, com folga generosa pra build futura não nascer inválida.
        private const long TamanhoMaximoBytes = 200L * 1024 * 1024;

        /// Confere a assinatura ECDSA P-256 (formato IEEE P1363) sobre "nome|versão|sha256"
        /// contra cada chave pública aceita.
        private static bool AssinaturaValida(InfoAtualizacao info)
        {
            byte[] assinatura;
            try { assinatura = Convert.FromBase64String((info.Assinatura ?? "").Trim()); }
            catch (FormatException) { return false; }
            // Only name, version and hash are signed, e.g. KitConverterAll|1.5.0|<64 hex>; since
            // ValidarManifesto lowercases the hash first, the signer must sign the lowercase form.
            byte[] dados = Encoding.UTF8.GetBytes($"{NomeAssinatura}|{info.Versao}|{info.Sha256}");
            foreach (string chave in ChavesPublicas)
            {
                try
                {
                    using ECDsa chaveEcdsa = ECDsa.Create();
                    // A key that fails to import or verify is skipped, so any one accepted key is
                    // enough.
                    chaveEcdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(chave), out _);
                    // P1363 expects the fixed 64-byte R||S form for P-256; a DER-encoded signature
                    // does not verify.
                    if (chaveEcdsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                        return true;
                }
                catch (Exception ex) when (ex is CryptographicException or FormatException) { }
            }
            return false;
        }

        /// Devolve o motivo da recusa do manifesto, ou null se ele passa em tudo.
        private static string? ValidarManifesto(InfoAtualizacao info)
        {
            // This rewrites info itself, so the hash signed in AssinaturaValida and compared in
            // BaixarAsync is the trimmed lowercase form.
            info.Sha256 = (info.Sha256 ?? "").Trim().ToLowerInvariant();
            if (!ShaRegex.IsMatch(info.Sha256)) return "invalid sha256";
            // The prefix check is ordinal on the raw string, so the URL must begin with the exact
            // base text.
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out Uri? url) || !info.Url.StartsWith(Base, StringComparison.Ordinal)) return "unexpected url";
            if (url.Scheme != Uri.UriSchemeHttps && !Base.StartsWith("http://127.0.0.1", StringComparison.Ordinal)) return "not https";
            // The size must be 1 byte to 200 MiB; a positive size also keeps the progress ratio in
            // BaixarAsync defined.
            if (info.TamanhoBytes is <= 0 or > TamanhoMaximoBytes) return "unexpected size";
            // The signature check runs last, after the cheaper checks.
            if (!AssinaturaValida(info)) return "signature does not match";
            return null;
        }

        public static async Task<InfoAtualizacao?> VerificarAsync(CancellationToken ct = default)
        {
            try
            {
                using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Ends the check after 10 seconds or on the caller's cancellation, whichever comes
                // first, since the client itself has no timeout.
                limite.CancelAfter(TimeSpan.FromSeconds(10));
                using HttpResponseMessage resp = await Http.GetAsync(Base + "latest.json", limite.Token);
                if (!resp.IsSuccessStatusCode) return null;
                var info = JsonSerializer.Deserialize<InfoAtualizacao>(await resp.Content.ReadAsStringAsync(limite.Token));
                if (info == null) return null;
                // A version that does not parse or is not newer returns null before any
                // validation; 1.4.2 against 1.4.2 gives null.
                if (!Version.TryParse(info.Versao, out Version? nova) || nova <= VersaoAtual) return null;
                return ValidarManifesto(info) != null ? null : info; // manifesto adulterado não vira release em lugar nenhum
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
            {
                // A cancellation by the caller also ends here, so the caller sees null rather than
                // an exception.
                return null; // sem rede, bloqueio, timeout ou JSON adulterado: o converter segue como está
            }
        }

        // O .exe novo é baixado ao lado do que está rodando; na troca, o antigo vira .old.
        private static string CaminhoExe => Environment.ProcessPath!;
        /// <summary>
        /// The temporary and old copies sit beside the executable, so the moves in InstalarEReabrir
        /// stay on the same volume.
        /// </summary>
        private static string CaminhoTemporario => CaminhoExe + ".download";
        private static string CaminhoAntigo => CaminhoExe + ".old";

        /// Baixa pro lado, conferindo o tamanho e o sha256 do manifesto —
        /// o arquivo em uso nunca é tocado antes da cópia estar inteira e certa.
        public static async Task BaixarAsync(InfoAtualizacao info, IProgress<double> progresso, CancellationToken ct = default)
        {
            try
            {
                // Reading only the headers first lets the body stream in chunks instead of being
                // buffered whole.
                string url = info.Url;
                using HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                await using (Stream origem = await resp.Content.ReadAsStreamAsync(ct))
                await using (var destino = new FileStream(CaminhoTemporario, FileMode.Create, FileAccess.Write, FileShare.None))
                using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    byte[] buffer = new byte[1 << 17];
                    long total = 0;
                    int lidos;
                    while ((lidos = await origem.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                    {
                        total += lidos;
                        // Checked while reading, so an oversized body stops as soon as it passes
                        // the declared size.
                        if (total > info.TamanhoBytes) throw new InvalidDataException("The download is bigger than expected.");
                        hash.AppendData(buffer, 0, lidos);
                        await destino.WriteAsync(buffer.AsMemory(0, lidos), ct);
                        // Progress runs from 0 to 1; 50 MiB of a 100 MiB file reports 0.5.
                        progresso.Report((double)total / info.TamanhoBytes);
                    }

                    string obtido = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                    // A short body passes the size check inside the loop, so the total is compared
                    // again here, and the hash confirms the content.
                    if (total != info.TamanhoBytes || obtido != info.Sha256)
                        throw new InvalidDataException("The downloaded file doesn't match the published checksum.");
                }
                // Notes are stored only after the file passed both checks.
                FmKits.Localizacao.Novidades.Guardar(info.Versao, info.Notas); // o que veio na atualização nova, pra mostrar depois da reabertura
            }
            catch
            {
                // Any failure, cancellation included, tries to remove the partial file before
                // rethrowing.
                TentarApagar(CaminhoTemporario);
                throw;
            }
        }

        /// Troca o .exe em uso e reabre: o Windows deixa renomear o .exe que está rodando.
        /// Se mover o novo pro lugar falhar, o antigo volta.
        public static bool InstalarEReabrir()
        {
            string atual = CaminhoExe;
            // A leftover .old from an earlier update is removed first, because File.Move fails
            // when the target exists.
            TentarApagar(CaminhoAntigo);
            // Renaming the running file frees its name without stopping the process.
            File.Move(atual, CaminhoAntigo);
            try { File.Move(CaminhoTemporario, atual); }
            catch { File.Move(CaminhoAntigo, atual); throw; }
            // The current process is not ended here and keeps the .old file locked until it exits.
            Process.Start(new ProcessStartInfo(atual, "--atualizado") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(atual)! });
            return true;
        }

        /// O .old fica preso até o processo velho encerrar; ao abrir, apaga o download
        /// que sobrou e tenta algumas vezes apagar o .old.
        public static void LimparSobras()
        {
            // Without a process path there is no executable to derive the leftover names from.
            if (Environment.ProcessPath == null) return;
            TentarApagar(CaminhoTemporario);
            // Up to 10 tries 300 ms apart, about 3 seconds, give the old process time to exit and
            // release the .old file.
            for (int i = 0; i < 10 && File.Exists(CaminhoAntigo); i++)
            {
                if (TentarApagar(CaminhoAntigo)) break;
                Thread.Sleep(300);
            }
        }

        private static bool TentarApagar(string caminho)
        {
            // Also returns true when the file is absent, so false means only a lock or permission
            // failure.
            try { if (File.Exists(caminho)) File.Delete(caminho); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Names match the manifest's JSON keys; missing strings stay empty and a missing size
        /// stays 0, both of which ValidarManifesto rejects.
        /// </summary>
        public class InfoAtualizacao
        {
            [JsonPropertyName("versao")] public string Versao { get; set; } = "";
            [JsonPropertyName("url")] public string Url { get; set; } = "";
            [JsonPropertyName("tamanho_bytes")] public long TamanhoBytes { get; set; }
            [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
            /// Lista de mudanças.
            [JsonPropertyName("notas")] public string Notas { get; set; } = "";
            /// ECDSA-P256 base64(raw R||S) sobre: nome|versao|sha256
            [JsonPropertyName("assinatura")] public string Assinatura { get; set; } = "";
        }
    }
}
