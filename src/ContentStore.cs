using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlneRo;

/// <summary>
/// Versões de conteúdo instaladas em Shell.DataDir (uma pasta por versão, com files/, manifest.json
/// e manifest.sig) e o estado: ativa, anterior, pendente de ready() e builds ruins.
/// </summary>
internal static class ContentStore
{
    internal sealed class Estado
    {
        public string? Ativa { get; set; }
        public string? Anterior { get; set; }
        /// <summary>Instalada e ainda não confirmada por ready().</summary>
        public bool Pendente { get; set; }
        public List<int> BadBuilds { get; set; } = new();
    }

    /// <summary>Conteúdo ativo: Pasta é o files/ que o servidor local serve.</summary>
    internal sealed record Conteudo(string Version, int Build, string Pasta, bool Pendente);

    private static readonly object Trava = new();
    private static string ArquivoEstado => Path.Combine(Shell.DataDir, "estado.json");

    public static Estado Carregar()
    {
        lock (Trava)
        {
            try { return JsonSerializer.Deserialize<Estado>(File.ReadAllText(ArquivoEstado)) ?? new(); }
            catch { return new(); }
        }
    }

    private static void Salvar(Estado e)
    {
        Directory.CreateDirectory(Shell.DataDir);
        File.WriteAllText(ArquivoEstado, JsonSerializer.Serialize(e));
    }

    /// <summary>
    /// A versão ativa, ou null para o conteúdo que vem em web/. Só vale a versão cujo manifesto
    /// guardado passa na assinatura e cujos arquivos têm index.html.
    /// </summary>
    public static Conteudo? Resolver()
    {
        var e = Carregar();
        if (e.Ativa == null) return null;
        try
        {
            string pasta = Path.Combine(Shell.DataDir, e.Ativa);
            string texto = File.ReadAllText(Path.Combine(pasta, "manifest.json"));
            string files = Path.Combine(pasta, "files");
            if (!Crypto.Verificar(texto, File.ReadAllText(Path.Combine(pasta, "manifest.sig"))) ||
                !File.Exists(Path.Combine(files, "index.html")))
                return null;
            var m = JsonNode.Parse(texto)!;
            return new Conteudo(m["version"]!.GetValue<string>(), m["build"]!.GetValue<int>(), files, e.Pendente);
        }
        catch { return null; }
    }

    /// <summary>A ativa vira a anterior (salvo se for a mesma) e a versão nova fica ativa e pendente.</summary>
    public static void Ativar(string versao)
    {
        lock (Trava)
        {
            var e = Carregar();
            if (e.Ativa != versao) e.Anterior = e.Ativa;
            e.Ativa = versao;
            e.Pendente = true;
            Salvar(e);
        }
    }

    /// <summary>Rota "ready": a página nova confirmou que carregou.</summary>
    public static object Confirmar()
    {
        lock (Trava)
        {
            var e = Carregar();
            e.Pendente = false;
            Salvar(e);
        }
        return new { ok = true };
    }

    /// <summary>
    /// Rota "rollback": só com versão pendente. A build dela vira ruim e a anterior (ou o conteúdo
    /// de web/) volta a ser a ativa.
    /// </summary>
    public static object Reverter()
    {
        lock (Trava)
        {
            var e = Carregar();
            if (!e.Pendente) return new { ok = false, error = "nenhuma versão pendente" };
            var atual = Resolver();
            if (atual != null && !e.BadBuilds.Contains(atual.Build)) e.BadBuilds.Add(atual.Build);
            e.Ativa = e.Anterior;
            e.Anterior = null;
            e.Pendente = false;
            Salvar(e);
        }
        return new { ok = true };
    }
}
