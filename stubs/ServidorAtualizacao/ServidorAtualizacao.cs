// Substituto do servidor de atualização (stand-in), não o servidor real, que não pode ser tido aqui.
// Publica uma pasta de conteúdo por HTTPS em localhost (certificado autoassinado localhost.crt, de
// stubs/) num manifesto assinado com a chave privada de stubs/ (chave-assinatura.pem; a pública
// está em src/Crypto.cs). Opções na linha de comando:
//   --pasta DIR --version 1.0.1 --build 2 [--shell_min N] [--mandatory true] [--notes TEXTO]
//   [--pacote ARQUIVO --shell_asm_sha256 HEX] [--urls https://localhost:5443]
// Serve GET /app/latest, GET /app/v/{version}/{caminho} (o arquivo como está no disco agora) e o
// pacote da casca em /app/shell/{nome}.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace AlneRo.Stubs;

public static class ServidorAtualizacao
{
    public static void Main(string[] args) => Criar(args).Run();

    public static WebApplication Criar(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        string aqui = AppContext.BaseDirectory;
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate =
            X509Certificate2.CreateFromPemFile(Path.Combine(aqui, "localhost.crt"), Path.Combine(aqui, "localhost.key"))));
        var cfg = builder.Configuration;
        string pasta = Path.GetFullPath(cfg["pasta"] ?? throw new ArgumentException("falta --pasta"));
        string versao = cfg["version"] ?? throw new ArgumentException("falta --version");

        var arquivos = new JsonArray();
        var caminhos = new HashSet<string>();
        foreach (string f in Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories).Order())
        {
            string rel = Path.GetRelativePath(pasta, f).Replace('\\', '/');
            caminhos.Add(rel);
            arquivos.Add(new JsonObject { ["path"] = rel, ["sha256"] = Sha256(f), ["size"] = new FileInfo(f).Length });
            Console.WriteLine($"arquivo: {rel}");
        }
        var m = new JsonObject
        {
            ["version"] = versao,
            ["build"] = int.Parse(cfg["build"] ?? throw new ArgumentException("falta --build")),
            ["shell_min"] = int.Parse(cfg["shell_min"] ?? "1"),
            ["mandatory"] = bool.Parse(cfg["mandatory"] ?? "false"),
            ["notes"] = cfg["notes"] ?? "",
            ["files"] = arquivos
        };
        string? pacote = cfg["pacote"] is string p ? Path.GetFullPath(p) : null;
        if (pacote != null)
        {
            m["shell_download"] = new JsonObject { ["windows"] = "/app/shell/" + Path.GetFileName(pacote) };
            m["shell_sha256"] = new JsonObject { ["windows"] = Sha256(pacote) };
        }
        if (cfg["shell_asm_sha256"] is string asm) m["shell_asm_sha256"] = new JsonObject { ["windows"] = asm };
        string texto = m.ToJsonString();
        string sig = Assinar(texto);

        var app = builder.Build();
        app.MapGet("/app/latest", (HttpRequest req) =>
        {
            Console.WriteLine($"GET /app/latest{req.QueryString}");
            return Results.Json(new { manifest = texto, sig });
        });
        app.MapGet("/app/v/{v}/{**caminho}", (string v, string caminho) =>
            v == versao && caminhos.Contains(caminho) ? Results.File(Path.Combine(pasta, caminho)) : Results.NotFound());
        app.MapGet("/app/shell/{nome}", (string nome) =>
            pacote != null && nome == Path.GetFileName(pacote) ? Results.File(pacote) : Results.NotFound());
        Console.WriteLine($"manifesto: versão {versao}, build {m["build"]}, {arquivos.Count} arquivo(s)");
        return app;
    }

    /// <summary>ECDSA P-256/SHA-256 sobre o texto em UTF-8, em base64.</summary>
    public static string Assinar(string texto)
    {
        using var ec = ECDsa.Create();
        ec.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chave-assinatura.pem")));
        return Convert.ToBase64String(ec.SignData(Encoding.UTF8.GetBytes(texto), HashAlgorithmName.SHA256));
    }

    static string Sha256(string arquivo)
    {
        using var s = File.OpenRead(arquivo);
        return Convert.ToHexString(SHA256.HashData(s));
    }
}
