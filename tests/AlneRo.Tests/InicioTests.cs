using Xunit;

namespace AlneRo.Tests;

public class InicioTests
{
    [Fact]
    public async Task MainServeOMundoComOFShellEFechaLimpo()
    {
        var programa = new Programa();
        string pagina = await programa.Http.GetStringAsync(programa.Endereco);
        // O script vem logo após <head>, antes dos scripts da página, com o token desta execução.
        Assert.Matches(@"<head><script>\(function \(\) \{\s+var T = '[0-9A-F]{64}';", pagina);
        Assert.Contains("window.FShell = {", pagina);
        Assert.Contains("<h1>AlneRo</h1>", pagina);

        programa.Dispose();
        Assert.Null(Program.Janela);
        await Assert.ThrowsAsync<HttpRequestException>(() => programa.Http.GetStringAsync(programa.Endereco));
    }
}
