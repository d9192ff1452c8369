using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlneRo;

/// <summary>
/// Servidor local do mundo: serve o conteúdo ativo com o window.FShell injetado em cada HTML e
/// responde às rotas POST /__shell/&lt;rota&gt; que o script chama.
/// </summary>
internal static class Shell
{
    private static readonly string PastaApp = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlneRo");

    /// <summary>Versões de conteúdo instaladas, uma pasta por versão.</summary>
    public static readonly string DataDir = Path.Combine(PastaApp, "conteudo");

    /// <summary>Pacote baixado da casca.</summary>
    public static readonly string PastaAtualizacaoCasca = Path.Combine(PastaApp, "casca");

    /// <summary>
    /// A versão vira nome de pasta em DataDir: só dígitos e pontos, nunca "." nem "..". \z e não $,
    /// que aceitaria uma quebra de linha no fim.
    /// </summary>
    public static readonly Regex RegexVersao = new(@"^[0-9]+(\.[0-9]+)*\z");

    /// <summary>Servidor de atualização; ALNERO_SERVIDOR aponta para outro (o substituto de stubs/).</summary>
    public static string Servidor =>
        (Environment.GetEnvironmentVariable("ALNERO_SERVIDOR") ?? "https://updates.example").TrimEnd('/');

    /// <summary>Versão da casca, comparada com o shell_min do manifesto.</summary>
    private const int VersaoCasca = 4;

    private static HttpListener? _ouvinte;
    private static string _token = "";

    private static readonly Dictionary<string, string> Tipos = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8", [".mjs"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8", [".json"] = "application/json", [".txt"] = "text/plain; charset=utf-8",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon",
        [".wasm"] = "application/wasm", [".mp3"] = "audio/mpeg", [".ogg"] = "audio/ogg", [".wav"] = "audio/wav",
        [".mp4"] = "video/mp4", [".webm"] = "video/webm", [".woff"] = "font/woff", [".woff2"] = "font/woff2"
    };

    /// <summary>
    /// Caminho relativo do manifesto ou do pedido: separador "/", sem raiz, sem drive nem ":", sem
    /// barra invertida e sem segmento vazio, "." ou "..".
    /// </summary>
    public static bool CaminhoSeguro(string rel) =>
        rel.IndexOfAny(['\\', ':']) < 0 && rel.Split('/').All(s => s is not ("" or "." or ".."));

    /// <summary>Liga o servidor em localhost numa porta livre, com token novo, e devolve o endereço.</summary>
    public static string Iniciar()
    {
        // Hex: o Bridge põe o token dentro de uma string JS entre aspas simples.
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        string endereco = $"http://localhost:{porta}/";
        var ouvinte = new HttpListener();
        ouvinte.Prefixes.Add(endereco);
        ouvinte.Start();
        _ouvinte = ouvinte;
        _ = Task.Run(() => Ouvir(ouvinte));
        return endereco;
    }

    public static void Parar()
    {
        try { _ouvinte?.Close(); } catch { }
        _ouvinte = null;
    }

    // Cada pedido é atendido no pool, fora do thread de UI: Navegador.Abrir espera por ele.
    private static async Task Ouvir(HttpListener ouvinte)
    {
        while (ouvinte.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await ouvinte.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Atender(ctx));
        }
    }

    private static async Task Atender(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        try
        {
            string caminho = ctx.Request.Url!.AbsolutePath;
            if (ctx.Request.HttpMethod == "POST" && caminho.StartsWith("/__shell/", StringComparison.Ordinal))
                await Rota(ctx, caminho["/__shell/".Length..]);
            else if (ctx.Request.HttpMethod == "GET")
                Servir(resp, Uri.UnescapeDataString(caminho));
            else resp.StatusCode = 405;
        }
        catch { try { resp.StatusCode = 500; } catch { } }
        finally { try { resp.Close(); } catch { } }
    }

    // Conteúdo ativo, ou o web/ que vem junto do executável; sem cache, para o reload após a
    // atualização pegar os arquivos novos.
    private static void Servir(HttpListenerResponse resp, string caminho)
    {
        var atual = ContentStore.Resolver();
        string raiz = atual?.Pasta ?? Path.Combine(AppContext.BaseDirectory, "web");
        string rel = caminho == "/" ? "index.html" : caminho[1..];
        string arquivo = Path.Combine(raiz, rel);
        if (!CaminhoSeguro(rel) || !File.Exists(arquivo)) { resp.StatusCode = 404; return; }
        byte[] dados = File.ReadAllBytes(arquivo);
        string ext = Path.GetExtension(rel);
        if (ext.Equals(".html", StringComparison.OrdinalIgnoreCase) || ext.Equals(".htm", StringComparison.OrdinalIgnoreCase))
        {
            // O script entra logo após <head>, antes dos scripts da própria página.
            string html = Encoding.UTF8.GetString(dados);
            var head = Regex.Match(html, @"<head\b[^>]*>", RegexOptions.IgnoreCase);
            string script = "<script>" + Bridge.Script(_token, atual?.Pendente ?? false) + "</script>";
            dados = Encoding.UTF8.GetBytes(html.Insert(head.Success ? head.Index + head.Length : 0, script));
        }
        resp.ContentType = Tipos.GetValueOrDefault(ext, "application/octet-stream");
        resp.Headers["Cache-Control"] = "no-store";
        resp.ContentLength64 = dados.Length;
        resp.OutputStream.Write(dados);
    }

    private static async Task Rota(HttpListenerContext ctx, string rota)
    {
        var resp = ctx.Response;
        if (ctx.Request.Headers["X-Shell-Token"] != _token) { resp.StatusCode = 403; return; }
        object? r;
        try
        {
            string texto = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            JsonNode corpo = (texto.Length == 0 ? null : JsonNode.Parse(texto)) ?? new JsonObject();
            r = rota switch
            {
                "info" => Info(),
                "check" => await Updater.Verificar(),
                "apply" => await Updater.Aplicar(),
                "shellupdate" => await Updater.AtualizarCasca(),
                "progress" => new { ok = true, phase = Progresso.Fase, percent = Progresso.Percent },
                "ready" => ContentStore.Confirmar(),
                "rollback" => ContentStore.Reverter(),
                "open" => AbrirFora(corpo["url"]?.GetValue<string>()),
                "fullscreen" => new { ok = true, fullscreen = Program.AlternarTelaCheia() },
                "orientation" => Orientacao(corpo["mode"]?.GetValue<string>()),
                "browser" => Navegador.Tratar(corpo),
                "capture" => Captura.Quadro(corpo),
                _ => null
            };
        }
        catch (Exception e) { r = new { ok = false, error = e.Message }; }
        if (r == null) { resp.StatusCode = 404; return; }
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(r);
        resp.ContentType = "application/json; charset=utf-8";
        resp.ContentLength64 = json.Length;
        resp.OutputStream.Write(json);
    }

    private static object Info()
    {
        var atual = ContentStore.Resolver();
        return new
        {
            ok = true,
            version = atual?.Version ?? "",
            build = atual?.Build ?? 0,
            platform = "windows",
            shell = VersaoCasca,
            hash = Updater.HashProprio(),
            pending = atual?.Pendente ?? false
        };
    }

    // Só endereços absolutos http/https, pelo programa padrão do sistema.
    private static object AbrirFora(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new { ok = false, error = "endereço inválido" };
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        return new { ok = true };
    }

    // A janela do desktop não tem sensor: retrato deixa mais alta que larga, paisagem o contrário,
    // trocando largura e altura quando estão ao contrário.
    private static object Orientacao(string? modo)
    {
        if (modo is not ("portrait" or "landscape")) return new { ok = false, error = "modo inválido" };
        var j = Program.Janela;
        if (j == null) return new { ok = false, error = "sem janela" };
        j.Invoke(() =>
        {
            var t = j.Size;
            if ((modo == "portrait") == (t.Width > t.Height)) j.Size = new System.Drawing.Size(t.Height, t.Width);
        });
        return new { ok = true, mode = modo };
    }
}
