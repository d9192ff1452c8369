/*
 * Drives the browser route of the shell endpoint with JSON actions and checks the replies, plus
 * one private static flag read by reflection. All tests share one running program through the
 * programa collection, so state such as that flag carries from test to test. The config test ends
 * with the flag switched off.
 */
using System.Reflection;
using Xunit;

namespace AlneRo.Tests;

[Collection("programa")]
public class NavegadorTests(Programa programa)
{
    /// <summary>
    /// Reads the private static field of AlneRo.Navegador directly. If the type or field is
    /// renamed, the null-forgiving chain throws instead of failing an assertion.
    /// </summary>
    private static bool VoltarInteligente() =>
        (bool)typeof(Program).Assembly.GetType("AlneRo.Navegador")!
            .GetField("_voltarInteligente", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public async Task ConfigLigaEDesligaOVoltarDaPaginaEPollResponde()
    {
        Assert.True((bool?)(await programa.Chamar("browser", new { action = "config", smartBack = true }))["ok"]);
        Assert.True(VoltarInteligente());
        // No show (via LerConfig), sem smartBack fica como está.
        await programa.Chamar("browser", new { action = "show", adblock = false });
        Assert.True(VoltarInteligente());
        // A config action without smartBack turns the flag off, unlike show.
        await programa.Chamar("browser", new { action = "config" });
        Assert.False(VoltarInteligente());

        var poll = await programa.Chamar("browser", new { action = "poll" });
        Assert.True((bool?)poll["ok"]);
        Assert.False((bool?)poll["existe"]);
    }

    [Fact]
    public async Task HoleSoRespondeOverlayQuandoHaDrawENavegadorFechadoNaoDesenha()
    {
        // Shapes alone, with no draw object, give ok with no overlay key in the reply at all.
        var sem = await programa.Chamar("browser", new { action = "hole", shapes = new[] { new[] { 1, 2, 3, 4, 0 } } });
        Assert.True((bool?)sem["ok"]);
        Assert.Null(sem["overlay"]);

        var com = await programa.Chamar("browser", new
        {
            action = "hole",
            draw = new { items = new[] { new { id = "a", x = 1, y = 2, w = 3, h = 4 } } }
        });
        Assert.False((bool?)com["overlay"]);
        Assert.Empty(com["faltam"]!.AsArray());
    }

    [Fact]
    public async Task AbrirSemWebView2RespondeOErro()
    {
        var r = await programa.Chamar("browser", new { action = "open", url = "https://example.com/" });
        Assert.False((bool?)r["ok"]);
        Assert.Contains("user32", (string?)r["erro"]);
        Assert.False((bool?)(await programa.Chamar("browser", new { action = "poll" }))["existe"]);
    }
}
