/*
 * Checks for and installs updates of the web content and of the executable shell, both driven by a
 * signed manifest. BuscarManifesto fetches the manifest, verifies its signature and parses it, and
 * Verificar, Aplicar and AtualizarCasca each start from that result. Aplicar downloads every
 * listed file into a .staging folder and checks each one's size and SHA-256. It then moves the
 * folder into place under the version name and activates it. AtualizarCasca downloads the shell
 * package, checks its digest, records the attempt on disk, starts the installer or a zip-swap
 * script, and then exits the process. Progress is reported through Progresso's phase and percent.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlneRo;

/// <summary>Atualização do conteúdo (web/) e da própria casca.</summary>
internal static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Holds the expected shell hash of the last attempted shell update. CascaDesatualizada reads
    /// it so that a non-mandatory shell update is tried only once per build.
    /// </summary>
    private static readonly string ArquivoTentativa = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlneRo", "shell-attempt.txt");
    /// <summary>
    /// Cached SHA-256 of the running assembly. It is set only on success, so a failed hash is
    /// retried on the next call.
    /// </summary>
    private static string? _hashProprio;

    private static async Task<(string texto, string sig, JsonNode node)> BuscarManifesto()
    {
        // Relata a versão e o hash da própria casca ao servidor.
        var atual = ContentStore.Resolver();
        // An absent content version is sent as an empty string, and so is a null own hash, because
        // concatenating null yields "".
        string q = "?v=" + Uri.EscapeDataString(atual?.Version ?? "") + "&sh=" + HashDoProprioCodigo() + "&p=windows";
        string json = await Http.GetStringAsync($"{Shell.Servidor}/app/latest{q}");
        var manifestNode = JsonNode.Parse(json)!;
        // The manifest arrives as a string inside the JSON envelope. It is verified against sig
        // exactly as received and only then parsed, so every field the callers read comes from the
        // signed text.
        string texto = manifestNode["manifest"]!.GetValue<string>();
        string sig = manifestNode["sig"]!.GetValue<string>();
        if (!Crypto.Verificar(texto, sig))
            throw new InvalidOperationException("assinatura inválida");
        return (texto, sig, JsonNode.Parse(texto)!);
    }

    private static string? HashDoProprioCodigo()
    {
        try
        {
            if (_hashProprio != null) return _hashProprio;
            string caminho = typeof(Program).Assembly.Location;
            // Returns null when the assembly has no file location, for example in a single-file
            // bundle. Callers then treat the shell as current.
            if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return null;
            using var stream = File.OpenRead(caminho);
            _hashProprio = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            return _hashProprio;
        }
        catch { return null; }
    }

    /// <summary>Hash do binário em execução.</summary>
    public static string HashProprio() => HashDoProprioCodigo() ?? "";

    /// <summary>Casca desatualizada: o executável em execução não tem o hash que o manifesto
    /// assinado espera. Com a flag <c>mandatory</c> vale sempre; sem ela, só é permitida UMA
    /// tentativa por build.</summary>
    private static bool CascaDesatualizada(JsonNode m)
    {
        string hashEsperado = m["shell_asm_sha256"]?["windows"]?.GetValue<string>() ?? "";
        string download = m["shell_download"]?["windows"]?.GetValue<string>() ?? "";
        // Without a 64-character expected hash and a download URL, the shell is never reported as
        // outdated.
        if (hashEsperado.Length != 64 || download == "") return false;
        string? hashAtual = HashDoProprioCodigo();
        if (hashAtual == null || string.Equals(hashAtual, hashEsperado, StringComparison.OrdinalIgnoreCase))
            return false;
        // Flag obrigatória do manifesto assinado: basta.
        if (m["mandatory"]?.GetValue<bool>() ?? false) return true;
        // Só a primeira tentativa; o 2º boot não tenta de novo.
        try
        {
            // A matching attempt file means this build was already tried. If the file cannot be
            // read, the code falls through and allows the attempt.
            if (File.Exists(ArquivoTentativa) &&
                string.Equals(File.ReadAllText(ArquivoTentativa).Trim(), hashEsperado, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        catch { }
        return true;
    }

    public static async Task<object> Verificar()
    {
        try
        {
            var atual = ContentStore.Resolver();
            var (_, _, m) = await BuscarManifesto();
            int build = m["build"]!.GetValue<int>();
            int shellMin = m["shell_min"]?.GetValue<int>() ?? 1;
            bool mandatory = m["mandatory"]?.GetValue<bool>() ?? false;
            // Any build number that differs counts as available, not only a higher one. An
            // installed build 12 against a manifest build 11 still returns available.
            bool disponivel = atual == null || build != atual.Build;
            // Build marcada como ruim localmente não é oferecida, salvo se obrigatória.
            if (disponivel && !mandatory &&
                ContentStore.Carregar().BadBuilds.Contains(build)) disponivel = false;
            bool casca = false;
            // An error in the shell check is swallowed, and the shell is then treated as current.
            try { casca = CascaDesatualizada(m); } catch { }
            if (casca) disponivel = true;
            return new
            {
                available = disponivel,
                version = m["version"]!.GetValue<string>(),
                build,
                notes = m["notes"]?.GetValue<string>() ?? "",
                needShell = shellMin > 4 || casca,
                mandatory = mandatory && disponivel
            };
        }
        catch (Exception e)
        {
            return new { ok = false, error = e.Message };
        }
    }

    public static async Task<object> Aplicar()
    {
        string staging = Path.Combine(Shell.DataDir, ".staging");
        try
        {
            var (texto, sig, m) = await BuscarManifesto();
            if ((m["shell_min"]?.GetValue<int>() ?? 1) > 4)
                return new { ok = false, error = "esta versão exige um cliente mais novo" };

            string versao = m["version"]!.GetValue<string>();
            // The version must pass validation before it is used as a directory name and as a URL
            // segment.
            if (!Shell.RegexVersao.IsMatch(versao)) throw new InvalidOperationException("versão inválida");

            // Leftovers from an earlier failed run are removed so the staging folder starts empty.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Progresso.Zerar();

            string files = Path.Combine(staging, "files");
            Directory.CreateDirectory(files);
            // The trailing separator makes the prefix check reject sibling paths such as "files2".
            string filesCompleto = Path.GetFullPath(files) + Path.DirectorySeparatorChar;

            var lista = m["files"]!.AsArray();
            if (lista.Count == 0 || lista.Count > 5000)
                throw new InvalidOperationException("lista de arquivos inválida");

            bool temIndex = false;
            long totalPacote = 0, baixadoPacote = 0;
            // The total comes from the declared sizes, with negative sizes counted as 0. A total
            // of 0 sets percent to -1, meaning indeterminate.
            foreach (var f0 in lista) totalPacote += Math.Max(0, f0!["size"]!.GetValue<long>());
            Progresso.Fase = "download";
            Progresso.Percent = totalPacote > 0 ? 0 : -1;
            foreach (var f in lista)
            {
                string rel = f!["path"]!.GetValue<string>();
                string sha = f["sha256"]!.GetValue<string>();
                long tamanho = f["size"]!.GetValue<long>();
                // Two checks apply: CaminhoSeguro on the relative path, then the resolved absolute
                // path must lie under filesCompleto.
                if (!Shell.CaminhoSeguro(rel)) throw new InvalidOperationException("caminho inválido no pacote");

                string destino = Path.GetFullPath(Path.Combine(files, rel));
                if (!destino.StartsWith(filesCompleto, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("caminho fora da pasta");
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

                // Each path segment is escaped on its own so the slashes stay separators; "img/a
                // b.png" becomes "img/a%20b.png".
                string url = $"{Shell.Servidor}/app/v/{versao}/{string.Join("/", rel.Split('/').Select(Uri.EscapeDataString))}";
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                long lidos = 0;
                await using (var origem = await resp.Content.ReadAsStreamAsync())
                await using (var saida = File.Create(destino))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await origem.ReadAsync(buf)) > 0)
                    {
                        lidos += n;
                        // Reading stops as soon as the count passes the declared size, and the
                        // excess chunk is not written. lidos then differs from tamanho and the
                        // file is rejected below.
                        if (lidos > tamanho) break;
                        saida.Write(buf, 0, n);
                        hash.AppendData(buf, 0, n);
                        baixadoPacote += n;
                        // Capped at 99 so that 100 is reached only in the install phase.
                        if (totalPacote > 0) Progresso.Percent = (int)Math.Min(99, baixadoPacote * 100 / totalPacote);
                    }
                }
                string calculado = Convert.ToHexString(hash.GetHashAndReset());
                // Size and digest must both match. Any mismatch aborts the whole update, and the
                // catch deletes staging.
                if (lidos != tamanho || !string.Equals(calculado, sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("arquivo corrompido: " + rel);
                // Only a root-level index.html counts, because the comparison is against the exact
                // relative path.
                if (rel == "index.html") temIndex = true;
            }
            if (!temIndex) throw new InvalidOperationException("pacote sem index.html");

            // Guarda o manifesto assinado junto.
            File.WriteAllText(Path.Combine(staging, "manifest.json"), texto, new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(staging, "manifest.sig"), sig, new UTF8Encoding(false));

            Progresso.Fase = "instalando";
            Progresso.Percent = 100;
            // Ativa: move staging para a pasta da versão.
            string destinoFinal = Path.Combine(Shell.DataDir, versao);
            // Directory.Move needs the destination to be absent, so an existing folder for this
            // version is replaced.
            if (Directory.Exists(destinoFinal)) Directory.Delete(destinoFinal, true);
            Directory.Move(staging, destinoFinal);
            // Activation happens only after the move has succeeded.
            ContentStore.Ativar(versao);
            return new { ok = true };
        }
        catch (Exception e)
        {
            // A failure during cleanup is ignored so the original error is the one returned.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            return new { ok = false, error = e.Message };
        }
    }

    /// <summary>Baixa e instala a casca (a exe em execução não troca sozinha).</summary>
    public static async Task<object> AtualizarCasca()
    {
        try
        {
            var (_, _, m) = await BuscarManifesto();
            string? url = m["shell_download"]?["windows"]?.GetValue<string>();
            string? sha = m["shell_sha256"]?["windows"]?.GetValue<string>();
            if (url != null && url.StartsWith('/')) url = Shell.Servidor + url;
            if (url == null || !url.StartsWith("https://") || sha?.Length != 64)
                return new { ok = false, error = "sem pacote do cliente no manifesto" };
            // The extension is taken from the URL path, so a query string does not affect it.
            string ext = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
            if (ext != ".zip" && ext != ".exe" && ext != ".msi")
                return new { ok = false, error = "formato de pacote não suportado" };

            string dirApp = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            // Só o .zip precisa gravar na pasta do app.
            if (ext == ".zip" && !PastaGravavel(dirApp))
                return new { ok = false, error = "sem permissão para gravar na pasta do app; instale em uma pasta do seu usuário" };

            string pasta = Shell.PastaAtualizacaoCasca;
            // The folder is recreated empty so that zip extraction into "novo" does not hit
            // existing files.
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            string pacote = Path.Combine(pasta, "pacote" + ext);
            Progresso.Zerar();
            await BaixarVerificado(url, pacote, sha);
            // Marca a tentativa pelo digest esperado da casca: o próximo arranque não tenta de novo.
            string hashAtual = m["shell_asm_sha256"]?["windows"]?.GetValue<string>() ?? "";
            // The value is stored in lower case, and CascaDesatualizada compares it
            // case-insensitively.
            if (hashAtual.Length == 64)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ArquivoTentativa)!);
                    File.WriteAllText(ArquivoTentativa, hashAtual.ToLowerInvariant());
                }
                catch { }
            }
            Progresso.Fase = "instalando";
            Progresso.Percent = 100;
            // A zip is applied by the swap script, while an exe or msi is opened through the
            // shell.
            if (ext == ".zip") IniciarTrocaPorZip(pacote, pasta, dirApp);
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pacote) { UseShellExecute = true });
            // The process exits after a short delay so this call can still return its result. The
            // zip script waits for this PID to end before it copies.
            _ = Task.Run(async () =>
            {
                await Task.Delay(800);
                Environment.Exit(0);
            });
            return new { ok = true };
        }
        catch (Exception e)
        {
            return new { ok = false, error = e.Message };
        }
    }

    /// <summary>
    /// Tests write access by creating and deleting a randomly named file.
    /// </summary>
    private static bool PastaGravavel(string dir)
    {
        try
        {
            string t = Path.Combine(dir, ".w" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(t, "x");
            File.Delete(t);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Baixa com progresso e barreira: só devolve se o digest bate.</summary>
    private static async Task BaixarVerificado(string url, string destino, string shaEsperado)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Without a Content-Length the total is -1 and the percent is reported as indeterminate.
        long total = resp.Content.Headers.ContentLength ?? -1, baixados = 0;
        Progresso.Fase = "download";
        Progresso.Percent = total > 0 ? 0 : -1;
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        await using (var origem = await resp.Content.ReadAsStreamAsync())
        await using (var saida = File.Create(destino))
        {
            var buf = new byte[81920];
            int n;
            while ((n = await origem.ReadAsync(buf)) > 0)
            {
                saida.Write(buf, 0, n);
                hash.AppendData(buf, 0, n);
                baixados += n;
                if (total > 0) Progresso.Percent = (int)Math.Min(99, baixados * 100 / total);
            }
        }
        Progresso.Fase = "verificando";
        string calculado = Convert.ToHexString(hash.GetHashAndReset());
        if (!string.Equals(calculado, shaEsperado, StringComparison.OrdinalIgnoreCase))
        {
            // A file that fails the check is deleted before the exception, so a bad package never
            // stays at the destination.
            File.Delete(destino);
            throw new InvalidOperationException("pacote corrompido ou adulterado");
        }
    }

    /// <summary>
    /// Desktop: zip já verificado por SHA — extrai no staging e troca a pasta do app por
    /// um script (espera o processo sair, xcopy, start). A exe em execução não é sobrescrita.
    /// </summary>
    private static void IniciarTrocaPorZip(string zip, string pasta, string dirApp)
    {
        string novo = Path.Combine(pasta, "novo");
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, novo);
        // Se o zip veio com uma pasta de topo só (empacotador), usa o conteúdo direto.
        string nomeExe = Path.GetFileName(Environment.ProcessPath ?? "AlneRo.exe");
        string origem = novo;
        string[] subs = Directory.GetDirectories(novo);
        // A zip whose only entry is one top-level folder, such as "AlneRo/AlneRo.exe", is copied
        // from inside that folder.
        if (Directory.GetFiles(novo).Length == 0 && subs.Length == 1) origem = subs[0];
        // The package must contain an executable with the same file name as the running process.
        if (!File.Exists(Path.Combine(origem, nomeExe)))
            throw new InvalidOperationException("o pacote não contém " + nomeExe);

        int meuPid = Environment.ProcessId;
        string roteiro = Path.Combine(pasta, "aplicar.cmd");
        // The script polls tasklist every second until this PID is gone, then copies the new files
        // over the app folder. If xcopy fails it retries, for at most 10 runs in total, and then
        // starts the new executable whether or not the copy succeeded. Delayed expansion is needed
        // for !N! inside the parenthesized block, and chcp 65001 matches the UTF-8 encoding the
        // file is written in.
        File.WriteAllLines(roteiro, new[]
        {
            "@echo off",
            "chcp 65001 >nul",
            "setlocal enabledelayedexpansion",
            "set N=0",
            ":espera",
            $"tasklist /FI \"PID eq {meuPid}\" 2>nul | find \"{meuPid}\" >nul",
            "if not errorlevel 1 (",
            "  timeout /t 1 /nobreak >nul",
            "  goto espera",
            ")",
            ":copiar",
            $"xcopy \"{origem}\\*\" \"{dirApp}\" /E /Y /I /Q >nul",
            "if errorlevel 1 (",
            "  set /a N+=1",
            "  if !N! lss 10 (",
            "    timeout /t 1 /nobreak >nul",
            "    goto copiar",
            "  )",
            ")",
            $"start \"\" \"{Path.Combine(dirApp, nomeExe)}\""
        }, new UTF8Encoding(false));

        // The script runs hidden, without a console window, and independently of this process,
        // which exits shortly afterwards.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe")
        {
            // cmd /c remove as aspas externas; o caminho do roteiro, com espaços, fica entre as internas.
            Arguments = "/c \"\"" + roteiro + "\"\"",
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }
}
