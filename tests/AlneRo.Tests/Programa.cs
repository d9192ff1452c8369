using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlneRo.Stubs;
using Microsoft.AspNetCore.Builder;
using Xunit;

// O programa guarda estado estático (janela, servidor, navegador): um teste de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneRo.Tests;

internal static class Ambiente
{
    /// <summary>No Linux, LocalApplicationData vem de XDG_DATA_HOME: os testes usam uma pasta própria.</summary>
    public static readonly string Dados = Path.Combine(Path.GetTempPath(), "alnero-testes-" + Guid.NewGuid().ToString("N"));

    /// <summary>A pasta precisa existir: GetFolderPath devolve "" para uma que não existe.</summary>
    [ModuleInitializer]
    internal static void Iniciar()
    {
        Directory.CreateDirectory(Dados);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dados);
    }

    public static void LimparDados()
    {
        if (Directory.Exists(Path.Combine(Dados, "AlneRo"))) Directory.Delete(Path.Combine(Dados, "AlneRo"), true);
    }

    /// <summary>Uma pasta de conteúdo com index.html (que traz a marca) e um script.</summary>
    public static string Conteudo(string marca)
    {
        string pasta = Directory.CreateTempSubdirectory("alnero-conteudo").FullName;
        Directory.CreateDirectory(Path.Combine(pasta, "js"));
        File.WriteAllText(Path.Combine(pasta, "index.html"), $"<!doctype html><html><head><title>{marca}</title></head><body><script src=\"js/app.js\"></script></body></html>");
        File.WriteAllText(Path.Combine(pasta, "js", "app.js"), "FShell.ready();");
        return pasta;
    }

    /// <summary>Sobe o substituto do servidor de atualização e aponta ALNERO_SERVIDOR para ele.</summary>
    public static async Task<WebApplication> Servidor(params string[] args)
    {
        var app = ServidorAtualizacao.Criar([.. args, "--urls", "https://127.0.0.1:0"]);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("ALNERO_SERVIDOR", $"https://localhost:{new Uri(app.Urls.First()).Port}");
        return app;
    }
}

/// <summary>
/// O programa como Main o junta, numa thread; o endereço é o que o substituto do Photino imprime
/// no Load, e o token, o que a página servida traz.
/// </summary>
public sealed class Programa : IDisposable
{
    public readonly HttpClient Http = new();
    public readonly string Endereco;
    public readonly string Token;
    private readonly Thread _main;

    public Programa()
    {
        var saida = new StringWriter();
        var sincronizada = TextWriter.Synchronized(saida);
        var antes = Console.Out;
        Console.SetOut(sincronizada);
        string texto = "";
        try
        {
            _main = new Thread(() => Program.Main([])) { IsBackground = true };
            _main.Start();
            for (int i = 0; i < 500 && !texto.Contains('\n'); i++)
            {
                Thread.Sleep(20);
                lock (sincronizada) texto = saida.ToString();
            }
        }
        finally { Console.SetOut(antes); }
        Endereco = texto.Trim();
        Token = Regex.Match(Http.GetStringAsync(Endereco).Result, "var T = '([0-9A-F]+)'").Groups[1].Value;
    }

    public async Task<JsonNode> Chamar(string rota, object? corpo = null)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, Endereco + "__shell/" + rota)
        {
            Content = new StringContent(JsonSerializer.Serialize(corpo ?? new { }), Encoding.UTF8, "application/json")
        };
        pedido.Headers.Add("X-Shell-Token", Token);
        var resp = await Http.SendAsync(pedido);
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
    }

    /// <summary>Fecha a janela como o usuário faria; Main termina.</summary>
    public void Dispose()
    {
        Program.Janela?.Close();
        _main.Join(15000);
    }
}

[CollectionDefinition("programa")]
public class ColecaoPrograma : ICollectionFixture<Programa> { }
