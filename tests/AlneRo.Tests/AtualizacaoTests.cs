/*
 * Tests for the update flow. Most of them drive the running program through its POST routes, with
 * the program injected as the xUnit collection fixture. Each of those starts the local update
 * server built by ServidorAtualizacao.Criar from a content folder and command-line options. The
 * rest call ContentStore and Crypto directly, on versions that Instalar signs with the same key.
 * Sharing the "programa" collection keeps these tests from running in parallel with one another.
 */
using System.IO.Compression;
using AlneRo.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace AlneRo.Tests;

[Collection("programa")]
public class AtualizacaoTests
{
    private readonly Programa programa;

    public AtualizacaoTests(Programa programa)
    {
        this.programa = programa;
        // xUnit builds a new instance for each test, so this call runs before every test.
        Ambiente.LimparDados();
    }

    [Fact]
    public async Task VerificarEAplicarInstalamAVersaoNovaPendente()
    {
        await using var servidor = await Ambiente.Servidor("--pasta", Ambiente.Conteudo("marca-nova"),
            "--version", "1.0.1", "--build", "2", "--notes", "novidades");
        var r = await programa.Chamar("check");
        Assert.True((bool?)r["available"]);
        Assert.Equal("1.0.1", (string?)r["version"]);
        Assert.Equal(2, (int?)r["build"]);
        Assert.Equal("novidades", (string?)r["notes"]);

        // Apply succeeds only after every downloaded file matches the sha256 that the server's
        // signed manifest lists.
        Assert.True((bool?)(await programa.Chamar("apply"))["ok"]);
        string pasta = Path.Combine(Shell.DataDir, "1.0.1");
        Assert.True(File.Exists(Path.Combine(pasta, "files", "js", "app.js")));
        Assert.True(File.Exists(Path.Combine(pasta, "manifest.json")) && File.Exists(Path.Combine(pasta, "manifest.sig")));
        var progresso = await programa.Chamar("progress");
        Assert.Equal("instalando", (string?)progresso["phase"]);
        Assert.Equal(100, (int?)progresso["percent"]);
        // O reload da página pega o conteúdo novo, ainda pendente de ready().
        string pagina = await programa.Http.GetStringAsync(programa.Endereco);
        Assert.Contains("<title>marca-nova</title>", pagina);
        // Servir builds the injected script with atual.Pendente, which is true until ready(), and
        // this assertion looks for that flag in the page.
        Assert.Contains("if (true) {", pagina);
        Assert.True((bool?)(await programa.Chamar("info"))["pending"]);
        // Nothing is offered once the installed version equals the one the server publishes.
        Assert.False((bool?)(await programa.Chamar("check"))["available"]);
    }

    [Fact]
    public async Task ArquivoCorrompidoNoServidorFalhaSemTocarNoAtivo()
    {
        string conteudo = Ambiente.Conteudo("marca-corrompida");
        await using var servidor = await Ambiente.Servidor("--pasta", conteudo, "--version", "1.0.1", "--build", "2");
        // The server hashed the files when it started but serves each file as it is on disk now.
        // Appending here makes the download disagree with the manifest.
        File.AppendAllText(Path.Combine(conteudo, "js", "app.js"), "//");

        var r = await programa.Chamar("apply");
        Assert.False((bool?)r["ok"]);
        Assert.Equal("arquivo corrompido: js/app.js", (string?)r["error"]);
        Assert.Null(ContentStore.Resolver());
        // The failed apply leaves no version folder behind. Serving then falls back to the web/
        // content that ships with the executable.
        Assert.Empty(Directory.GetDirectories(Shell.DataDir));
        Assert.Contains("<h1>AlneRo</h1>", await programa.Http.GetStringAsync(programa.Endereco));
    }

    [Fact]
    public async Task ManifestoComAssinaturaQueNaoConfereERecusado()
    {
        // Port 0 gets a free port; Urls.First() is read after StartAsync, once the real address is
        // known.
        await using var falso = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        string texto = """{"version":"9.9.9","build":99,"files":[]}""";
        // The signature covers different text (one extra space), so it is valid ECDSA but does not
        // match this manifest.
        falso.MapGet("/app/latest", () => Results.Json(new { manifest = texto, sig = ServidorAtualizacao.Assinar(texto + " ") }));
        await falso.StartAsync();
        // Shell.Servidor reads this variable on every call, so the change takes effect at once.
        Environment.SetEnvironmentVariable("ALNERO_SERVIDOR", falso.Urls.First());

        var r = await programa.Chamar("check");
        Assert.False((bool?)r["ok"]);
        Assert.Equal("assinatura inválida", (string?)r["error"]);
    }

    [Fact]
    public async Task SemReadyORollbackVoltaAoAnteriorEABuildDeixaDeSerOferecida()
    {
        await using (var v1 = await Ambiente.Servidor("--pasta", Ambiente.Conteudo("v1"), "--version", "1.0.1", "--build", "2"))
        {
            await programa.Chamar("apply");
            await programa.Chamar("ready");
            Assert.False((bool?)(await programa.Chamar("info"))["pending"]);
        }
        await using var v2 = await Ambiente.Servidor("--pasta", Ambiente.Conteudo("v2"), "--version", "1.0.2", "--build", "3");
        await programa.Chamar("apply");
        // v2 is still pending here, so Reverter restores 1.0.1 and marks build 3 as bad.
        Assert.True((bool?)(await programa.Chamar("rollback"))["ok"]);

        Assert.Contains("<title>v1</title>", await programa.Http.GetStringAsync(programa.Endereco));
        Assert.Equal([3], ContentStore.Carregar().BadBuilds);
        // Build 3 is the newest on the server but is on BadBuilds, so check offers nothing.
        Assert.False((bool?)(await programa.Chamar("check"))["available"]);
    }

    [Fact]
    public async Task AtualizarCascaBaixaVerificaERegistraATentativa()
    {
        // 64 hex characters, which cannot match the running shell's hash, so check reports
        // needShell.
        string asm = new('a', 64);
        await using var servidor = await Ambiente.Servidor("--pasta", Ambiente.Conteudo("casca"), "--version", "1.0.1",
            "--build", "2", "--pacote", Pacote(), "--shell_asm_sha256", asm);
        Assert.True((bool?)(await programa.Chamar("check"))["needShell"]);

        // A troca por .zip é do Windows: aqui para no cmd.exe, antes da saída do processo.
        var r = await programa.Chamar("shellupdate");
        Assert.False((bool?)r["ok"]);
        Assert.Contains("cmd.exe", (string?)r["error"]);
        Assert.True(File.Exists(Path.Combine(Shell.PastaAtualizacaoCasca, "pacote.zip")));
        // The recorded attempt is what makes the next check stop asking for the same shell update.
        Assert.Equal(asm, File.ReadAllText(Path.Combine(Ambiente.Dados, "AlneRo", "shell-attempt.txt")));
        Assert.False((bool?)(await programa.Chamar("check"))["needShell"]);
    }

    [Fact]
    public async Task PacoteDaCascaAdulteradoERecusadoEApagado()
    {
        string pacote = Pacote();
        await using var servidor = await Ambiente.Servidor("--pasta", Ambiente.Conteudo("casca"), "--version", "1.0.1",
            "--build", "2", "--pacote", pacote, "--shell_asm_sha256", new string('a', 64));
        // The package changes after the server hashed it, so its sha256 no longer matches the
        // signed manifest.
        File.AppendAllText(pacote, "x");

        var r = await programa.Chamar("shellupdate");
        Assert.Equal("pacote corrompido ou adulterado", (string?)r["error"]);
        Assert.False(File.Exists(Path.Combine(Shell.PastaAtualizacaoCasca, "pacote.zip")));
        Assert.False(File.Exists(Path.Combine(Ambiente.Dados, "AlneRo", "shell-attempt.txt")));
    }

    [Fact]
    public void RegrasDaAssinatura()
    {
        string texto = """{"version":"1.0.1"}""";
        string sig = ServidorAtualizacao.Assinar(texto);
        Assert.True(Crypto.Verificar(texto, sig));
        Assert.False(Crypto.Verificar(texto.Replace('1', '2'), sig));
        Assert.False(Crypto.Verificar(texto, ServidorAtualizacao.Assinar(texto + " ")));
        // FromBase64String throws, and Verificar turns the exception into false. The same applies
        // to null text, where GetBytes throws.
        Assert.False(Crypto.Verificar(texto, "não é base64"));
        Assert.False(Crypto.Verificar(texto, ""));
        Assert.False(Crypto.Verificar(null!, sig));
    }

    [Fact]
    public void RegrasDoReadyEDoRollback()
    {
        // Worked trace: Ativar("1") leaves Anterior null. A second Ativar("2") keeps Anterior "1".
        // The first rollback adds 20. The repeat rollback of "2" finds 20 already listed. Rolling
        // back "1", which has no Anterior, adds 10 and leaves Ativa null.
        Instalar("1", 10);
        Instalar("2", 20);
        // Sem versão pendente o rollback não muda nada.
        ContentStore.Ativar("1");
        ContentStore.Confirmar();
        Assert.False(Ler(ContentStore.Reverter(), "ok"));
        Assert.Equal("1", ContentStore.Resolver()!.Version);
        // Reinstalar a mesma versão mantém a anterior.
        ContentStore.Ativar("2");
        ContentStore.Ativar("2");
        var e = ContentStore.Carregar();
        Assert.Equal(("2", "1", true), (e.Ativa, e.Anterior, e.Pendente));

        Assert.True(Ler(ContentStore.Reverter(), "ok"));
        e = ContentStore.Carregar();
        Assert.Equal(("1", false), (e.Ativa, e.Pendente));
        Assert.Equal([20], e.BadBuilds);
        // Sem anterior, o rollback volta ao conteúdo de web/.
        ContentStore.Ativar("2");
        ContentStore.Reverter();
        ContentStore.Ativar("1");
        Assert.True(Ler(ContentStore.Reverter(), "ok"));
        Assert.Null(ContentStore.Resolver());
        Assert.Equal([20, 10], ContentStore.Carregar().BadBuilds);
    }

    [Fact]
    public void VersaoQueNaoVerificaOuSemIndexNaoEServida()
    {
        Instalar("1", 10);
        // The stored signature still covers the original text (build 10), so the edited manifest
        // fails verification.
        File.WriteAllText(Path.Combine(Shell.DataDir, "1", "manifest.json"), """{"version":"1","build":11}""");
        ContentStore.Ativar("1");
        Assert.Null(ContentStore.Resolver());

        Instalar("2", 20);
        File.Delete(Path.Combine(Shell.DataDir, "2", "files", "index.html"));
        ContentStore.Ativar("2");
        Assert.Null(ContentStore.Resolver());
    }

    /// <summary>
    /// The ContentStore routes return anonymous objects, so the field is read by reflection.
    /// </summary>
    private static bool Ler(object resposta, string campo) => (bool)resposta.GetType().GetProperty(campo)!.GetValue(resposta)!;

    // Uma versão instalada como Aplicar a deixa: files/, manifesto e assinatura.
    private static void Instalar(string versao, int build)
    {
        string pasta = Path.Combine(Shell.DataDir, versao);
        Directory.CreateDirectory(Path.Combine(pasta, "files"));
        File.WriteAllText(Path.Combine(pasta, "files", "index.html"), versao);
        // $$ raw string: {{versao}} and {{build}} are the interpolation holes, and the single
        // braces are literal JSON.
        string texto = $$"""{"version":"{{versao}}","build":{{build}}}""";
        File.WriteAllText(Path.Combine(pasta, "manifest.json"), texto);
        File.WriteAllText(Path.Combine(pasta, "manifest.sig"), ServidorAtualizacao.Assinar(texto));
    }

    // Zip com um executável com o nome do processo atual, como IniciarTrocaPorZip exige.
    private static string Pacote()
    {
        string zip = Path.Combine(Directory.CreateTempSubdirectory("alnero-casca").FullName, "casca.zip");
        using var arquivo = ZipFile.Open(zip, ZipArchiveMode.Create);
        // The entry bytes are arbitrary; only the entry name has to match the current process's
        // file name.
        using var w = new StreamWriter(arquivo.CreateEntry(Path.GetFileName(Environment.ProcessPath!)).Open());
        w.Write("exe");
        return zip;
    }
}
