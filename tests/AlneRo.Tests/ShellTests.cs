/*
 * Checks the shell's HTTP surface on the shared running program. Static files must stay inside the
 * content folder, shell routes need the X-Shell-Token header, and the info, fullscreen,
 * orientation, open and capture routes give the expected replies. The last two theories call the
 * path and version rules directly, without HTTP.
 */
using System.Security.Cryptography;
using Xunit;

namespace AlneRo.Tests;

[Collection("programa")]
public class ShellTests(Programa programa)
{
    /// <summary>
    /// Both encoded forms decode to ../AlneRo.dll. A 404 here, the same as for a missing file,
    /// shows the escape is refused.
    /// </summary>
    [Theory]
    // AlneRo.dll fica na pasta acima de web/: um escape o serviria.
    [InlineData("..%2fAlneRo.dll")]
    [InlineData("%2e%2e%2fAlneRo.dll")]
    [InlineData("nao-existe.html")]
    public async Task CaminhoForaDoConteudoOuInexistenteE404(string caminho)
    {
        var resp = await programa.Http.GetAsync(programa.Endereco + caminho);
        Assert.Equal(404, (int)resp.StatusCode);
    }

    [Theory]
    [InlineData(null, "info", 403)]
    [InlineData("errado", "info", 403)]
    [InlineData("certo", "nada", 404)]
    public async Task RotaSemTokenOuDesconhecidaERecusada(string? token, string rota, int status)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, programa.Endereco + "__shell/" + rota);
        // The word certo stands for the real token the fixture read from the served page; null
        // sends no header at all.
        if (token != null) pedido.Headers.Add("X-Shell-Token", token == "certo" ? programa.Token : token);
        Assert.Equal(status, (int)(await programa.Http.SendAsync(pedido)).StatusCode);
    }

    [Fact]
    public async Task InfoDoConteudoQueVemComACasca()
    {
        // Removing the AlneRo data folder under the test data directory leaves only the content
        // shipped with the shell. Info then reports the assembly's own SHA-256 in uppercase hex,
        // an empty version, build 0 and nothing pending.
        Ambiente.LimparDados();
        var info = await programa.Chamar("info");
        using var dll = File.OpenRead(typeof(Program).Assembly.Location);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(dll)), (string?)info["hash"]);
        Assert.Equal("", (string?)info["version"]);
        Assert.Equal(0, (int?)info["build"]);
        Assert.Equal(4, (int?)info["shell"]);
        Assert.False((bool?)info["pending"]);
    }

    [Fact]
    public async Task TelaCheiaEOrientacaoMudamAJanela()
    {
        // Each call toggles fullscreen, so two calls leave the shared window as it was.
        Assert.True((bool?)(await programa.Chamar("fullscreen"))["fullscreen"]);
        Assert.False((bool?)(await programa.Chamar("fullscreen"))["fullscreen"]);

        Program.Janela!.Size = new System.Drawing.Size(1280, 800);
        Assert.Equal("portrait", (string?)(await programa.Chamar("orientation", new { mode = "portrait" }))["mode"]);
        Assert.Equal(new System.Drawing.Size(800, 1280), Program.Janela.Size);
        // Asking for the orientation the window already has keeps the size; only a change swaps
        // width and height.
        await programa.Chamar("orientation", new { mode = "portrait" });
        Assert.Equal(new System.Drawing.Size(800, 1280), Program.Janela.Size);
        await programa.Chamar("orientation", new { mode = "landscape" });
        Assert.Equal(new System.Drawing.Size(1280, 800), Program.Janela.Size);
        Assert.False((bool?)(await programa.Chamar("orientation", new { mode = "diagonal" }))["ok"]);
    }

    [Theory]
    [InlineData("javascript:alert(1)")]
    [InlineData("file:///etc/passwd")]
    [InlineData("/relativo")]
    public async Task OpenSoAceitaHttpAbsoluto(string url)
    {
        var r = await programa.Chamar("open", new { url });
        Assert.False((bool?)r["ok"]);
        Assert.Equal("endereço inválido", (string?)r["error"]);
    }

    [Fact]
    public async Task CapturaSemJanelaNativaRespondeOErro()
    {
        var r = await programa.Chamar("capture", new { w = 640 });
        Assert.Equal("sem janela", (string?)r["error"]);
    }

    /// <summary>
    /// Accepted paths are relative and forward-slash separated, with no empty, dot or dot-dot
    /// segment, no backslash and no drive colon.
    /// </summary>
    [Theory]
    [InlineData("index.html", true)]
    [InlineData("js/app.js", true)]
    [InlineData("", false)]
    [InlineData("/index.html", false)]
    [InlineData("a//b", false)]
    [InlineData("./a", false)]
    [InlineData("a/../../b", false)]
    [InlineData("..", false)]
    [InlineData("a\\b", false)]
    [InlineData("C:a", false)]
    public void RegraDoCaminhoSeguro(string rel, bool seguro) => Assert.Equal(seguro, Shell.CaminhoSeguro(rel));

    /// <summary>
    /// The 1.2-plus-newline row must fail, so the pattern has to reject a trailing line break
    /// rather than let its end anchor match before it.
    /// </summary>
    [Theory]
    [InlineData("1", true)]
    [InlineData("1.4.2", true)]
    [InlineData(".", false)]
    [InlineData("..", false)]
    [InlineData("1..2", false)]
    [InlineData("1.", false)]
    [InlineData("1/2", false)]
    [InlineData("1.2\n", false)]
    [InlineData("v1", false)]
    public void RegraDaVersao(string versao, bool valida) => Assert.Equal(valida, Shell.RegexVersao.IsMatch(versao));
}
