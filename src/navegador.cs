using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Photino.NET;
using Microsoft.Web.WebView2.Core;

namespace AlneRo;

/// <summary>
/// Navegador embutido. O WebView2 vive num host STATIC que é JANELA-FILHA da janela do Photino,
/// na origem da área cliente. Teclado, mouse, wheel e IME chegam pelo caminho nativo da filha.
/// O desenho do Zalsara aparece por cima porque as formas pedidas pelo mundo são recortadas
/// da região da filha.
/// </summary>
internal static class Navegador
{
    // ---------------------------------------------------------------------
    // Win32 da janela-filha.
    const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPSIBLINGS = 0x04000000,
               WS_CLIPCHILDREN = 0x02000000, SS_WHITERECT = 0x00000006;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
    const int RGN_DIFF = 4, RGN_OR = 2;
    static readonly nint HWND_TOP = nint.Zero;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateWindowExW(int exStyle, string cls, string title, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern int SetWindowRgn(nint h, nint rgn, bool redraw);
    [DllImport("gdi32.dll")] static extern nint CreateRectRgn(int l, int t, int r, int b);
    [DllImport("gdi32.dll")] static extern nint CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")] static extern int CombineRgn(nint dest, nint a, nint b, int modo);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] static extern bool IsChild(nint parent, nint h);

    const string PaginaInicial = "https://www.google.com/";

    static nint _host = nint.Zero;
    static nint _hostP = nint.Zero;             // PiP: host da instância flutuante
    static Rectangle _ultBP = Rectangle.Empty;
    static volatile string _pipEvento = "";     // "expand"/"close" aguardando o poll do JS
    /// <summary>
    /// This reads the event and clears it in one atomic exchange, so each "expand" or "close"
    /// reaches exactly one poll, even when the UI thread sets it while a poll is running.
    /// </summary>
    static string PegarPipEvento() { return Interlocked.Exchange(ref _pipEvento, ""); }
    static readonly string PastaPerfil = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlneRo", "navegador");
    // Pasta de extensões descompactadas (uma pasta com manifest.json por extensão).
    static readonly string PastaExtensoes = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlneRo", "extensoes");

    static CoreWebView2Environment _env;
    static CoreWebView2Controller _ctl;
    static CoreWebView2 _web;
    static Timer _timer;
    static CoreWebView2Controller _ctlP;
    static CoreWebView2 _webP;
    static string _scriptIdP;
    static volatile bool _existe;
    static volatile bool _criando;
    static volatile bool _rodaAberta;
    static volatile bool _cliqueFora;
    static volatile bool _podeVoltar;
    static volatile bool _podeAvancar;
    static volatile bool _temVideo;
    static bool _sincPendente;
    static bool _botaoAntes;
    static bool _fsPeloVideo;
    static int _tick;
    static string _scriptId;
    static int _pipY;
    static int _pipW;
    static int _pipH;
    static volatile Modo _modo = Modo.Oculto;
    static volatile bool _adblock = true;
    static bool _sujo = true;
    static int _ultW = -1;
    static int _ultH = -1;
    static Rectangle _ultB = Rectangle.Empty;
    static HashSet<string> _dominios = new(StringComparer.OrdinalIgnoreCase);
    static string _script = "";
    static string _urlNav = "";
    static volatile string _urlAtual = "";
    static volatile string _tituloAtual = "";
    static volatile bool _voltarInteligente = false;
    static List<double[]> _formas = new();
    static double _dpr = 1.0;
    static int _pipX = int.MinValue;
    static HashSet<string> _blacklist = new(StringComparer.OrdinalIgnoreCase);

    // Marshalling: continuações dos awaits do WebView2 voltam ao thread de UI do Photino.
    sealed class SincJanela : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            var j = Program.Janela;
            // Before the Photino window exists, or after it is gone, continuations run on the
            // thread pool rather than being dropped.
            if (j == null) { ThreadPool.QueueUserWorkItem(_ => d(state)); return; }
            j.Invoke(() => d(state));
        }
    }

    static void GarantirSync()
    {
        // This is installed only when the current context is not already a SincJanela, so repeated
        // calls never stack contexts. The awaits that follow resume on the UI thread through
        // Invoke.
        if (SynchronizationContext.Current is not SincJanela)
            SynchronizationContext.SetSynchronizationContext(new SincJanela());
    }

    static void Ui(Action a)
    {
        var j = Program.Janela;
        if (j == null) return;
        // Exceptions from the action, or from Invoke after the window closes, are swallowed.
        // Callers cannot tell whether the action ran.
        try { j.Invoke(a); } catch { }
    }

    // ---------------------------------------------------------------------
    // Comandos do mundo.
    public static object Tratar(JsonNode d)
    {
        // A missing or non-string "action" becomes "", which falls through to the unknown-action
        // response.
        string acao = d?["action"]?.GetValue<string>() ?? "";
        try
        {
            switch (acao)
            {
                case "open":
                    return Abrir(d);
                case "show":
                    LerConfig(d);          // o mundo manda config junto do show
                    return Mostrar();
                case "hide":
                    return Ocultar();
                case "navigate":
                    return IrPara(d?["url"]?.GetValue<string>());
                case "focus-web":
                    Ui(() => { try { _ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { } });
                    return new { ok = true };
                case "config":
                    try { _voltarInteligente = d?["smartBack"]?.GetValue<bool>() ?? false; } catch { }
                    return new { ok = true };
                case "back":
                    Navegar(-1);
                    return new { ok = true };
                case "forward":
                    Navegar(1);
                    return new { ok = true };
                case "hole":
                {
                    // The current _dpr is saved so a DPI change alone also forces a resync, even
                    // when the shapes themselves did not change.
                    double dprAnt = _dpr;
                    bool geometriaMudou = LerFormas(d);
                    _rodaAberta = d?["open"]?.GetValue<bool>() ?? false;
                    LerDpr(d);
                    // The region is rebuilt only when the geometry or the dpr changed. Identical
                    // "hole" messages leave the window alone.
                    if (geometriaMudou || dprAnt != _dpr) { _sujo = true; Ui(Sincronizar); }
                    return ResponderDesenho(d);
                }
                case "poll":
                {
                    // The flag is read and cleared in one atomic exchange, so each click is
                    // reported exactly once, even when the timer records it during the poll.
                    bool fora = Interlocked.Exchange(ref _cliqueFora, false);
                    return new
                    {
                        ok = true,
                        existe = _existe,
                        cliqueFora = fora,
                        voltar = _podeVoltar,
                        avancar = _podeAvancar,
                        video = _temVideo,
                        url = _urlAtual,
                        titulo = _tituloAtual,
                        pip = PegarPipEvento(),
                        naTela = (_modo == Modo.NaTela),
                        flutuando = (_webP != null)
                    };
                }
                case "adblock":
                    _adblock = d?["enabled"]?.GetValue<bool>() ?? _adblock;
                    LerDominios(d);
                    LerBlacklist(d);
                    Ui(ReaplicarScript);
                    return new { ok = true };
                case "pip":
                    return Flutuar(d);
                case "pipexpand":
                    Ui(PipExpandir);
                    return new { ok = true };
                case "pipclose":
                    Ui(PipFechar);
                    return new { ok = true };
                case "fullscreen":
                    bool full = Program.AlternarTelaCheia();
                    _sujo = true;
                    Ui(Sincronizar);
                    return new { ok = true, fullscreen = full };
                case "close":
                    Fechar();
                    return new { ok = true };
                default:
                    return new { ok = false, erro = "ação desconhecida" };
            }
        }
        catch (Exception ex) { return new { ok = false, erro = ex.Message }; }
    }

    // Abre o navegador na página pedida (ou na inicial); se já existe, só o mostra.
    static object Abrir(JsonNode d)
    {
        var principal = Program.Janela;
        if (principal == null) return new { ok = false, erro = "janela indisponível" };
        LerConfig(d);
        // When the browser already exists, the config from this request is still applied before it
        // is shown again.
        if (_existe) return Mostrar();
        // Only one creation can run at a time. _criando is cleared in the finally block of the UI
        // callback.
        if (_criando) return new { ok = false, erro = "o navegador já está abrindo" };
        string destino = PaginaInicial;
        string url = null; try { url = d?["url"]?.GetValue<string>(); } catch { }
        // Only absolute http and https addresses are accepted. Anything else opens PaginaInicial
        // instead.
        if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uriOk)
            && (uriOk.Scheme == Uri.UriSchemeHttps || uriOk.Scheme == Uri.UriSchemeHttp))
            destino = uriOk.ToString();
        _modo = Modo.NaTela;
        _criando = true;
        string erro = null;
        var pronto = new ManualResetEventSlim(false);
        // This thread blocks until the UI thread finishes the creation. It must not be the UI
        // thread itself, or the wait would only end at the 30-second timeout.
        principal.Invoke(async () =>
        {
            try { GarantirSync(); await CriarAsync(principal, destino); }
            catch (Exception ex) { erro = ex.Message; Limpar(); }
            finally { _criando = false; pronto.Set(); }
        });
        // If the timeout hits, the creation keeps running on the UI thread and may still finish
        // later. Only this response reports failure.
        if (!pronto.Wait(30000)) return new { ok = false, erro = "tempo esgotado ao abrir o navegador" };
        if (erro != null) return new { ok = false, erro = erro };
        return new { ok = true };
    }

    /// <summary>
    /// Cria UMA instância WebView2 pronta: host STATIC-filho do pai, controller e WebView2. Serve
    /// para o navegador normal E para a nova aba aberta quando a atual vira pop-up flutuante.
    /// O chamador atribui o resultado ao que precisar.
    /// </summary>
    static async Task<(nint host, CoreWebView2Controller ctl, CoreWebView2 web, string scriptId)>
        NovaInstanciaAsync(nint pai, int w, int h)
    {
        nint host = CreateWindowExW(0, "Static", "",
            WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN | SS_WHITERECT,
            0, 0, w, h, pai, nint.Zero, nint.Zero, nint.Zero);
        if (host == nint.Zero) throw new InvalidOperationException("não foi possível criar a janela do navegador");
        CoreWebView2Controller ctl = null;
        try
        {
            // The environment and its profile folder are created once and shared by every
            // instance, including the PiP. Extensions must be enabled in the options before the
            // first creation.
            if (_env == null)
            {
                Directory.CreateDirectory(PastaPerfil);
                var opcoes = new CoreWebView2EnvironmentOptions(null, null, null, false, null)
                {
                    AreBrowserExtensionsEnabled = true
                };
                _env = await CoreWebView2Environment.CreateAsync(null, PastaPerfil, opcoes);
            }
            ctl = await _env.CreateCoreWebView2ControllerAsync(host);
            var web = ctl.CoreWebView2;
            ctl.Bounds = new Rectangle(0, 0, w, h);
            ctl.IsVisible = true;

            ConfigurarWeb(web, ctl);
            string sid = await web.AddScriptToExecuteOnDocumentCreatedAsync(ScriptCompleto());
            return (host, ctl, web, sid);
        }
        catch
        {
            // If creating the controller or the script fails, a controller already created is
            // closed and the host window is destroyed, so no empty STATIC child is left on the parent.
            try { ctl?.Close(); } catch { }
            try { DestroyWindow(host); } catch { }
            throw;
        }
    }

    // Criação assíncrona, na thread de UI do Photino.
    static async Task CriarAsync(PhotinoWindow principal, string url)
    {
        nint hp = principal.WindowHandle;
        // When the parent is minimised or has no client area, the instance starts at 800x600.
        // Aplicar fixes the size later.
        if (!AreaUtil(hp, out int w, out int h)) { w = 800; h = 600; }

        var (host, ctl, web, sid) = await NovaInstanciaAsync(hp, w, h);
        _host = host; _ctl = ctl; _web = web; _scriptId = sid;

        // Extensions are loaded into the profile before the first navigation, so they already
        // apply to the first page.
        await CarregarExtensoes();
        _existe = true;
        // _ultB is cleared so Aplicar always sets Bounds on the new controller.
        _ultB = Rectangle.Empty;
        _sujo = true;
        Aplicar();
        _web.Navigate(url);
        try { _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { }
        IniciarTimer();
    }

    /// <summary>
    /// Liga os eventos de UMA instância do WebView2 (normal ou pop-up flutuante). Os eventos de
    /// estado só contam quando vêm da instância atual (_web).
    /// </summary>
    static void ConfigurarWeb(CoreWebView2 web, CoreWebView2Controller ctl)
    {
        var cfg = web.Settings;
        cfg.IsStatusBarEnabled = false;
        cfg.AreDevToolsEnabled = false;

        // Pop-up da página (window.open, etc): navega na própria janela.
        web.NewWindowRequested += (_, e) => { e.Handled = true; try { web.Navigate(e.Uri); } catch { } };

        // Events from an instance that is no longer _web, such as the PiP, are ignored. The web ==
        // _web comparison is evaluated at event time, so the same handler stops counting once the
        // instance becomes the PiP.
        web.NavigationStarting += (_, e) => { if (web == _web) { _urlNav = e.Uri; _temVideo = false; } };
        web.SourceChanged += (_, _) => { if (web == _web) { try { _urlAtual = web.Source ?? ""; } catch { } } };
        web.DocumentTitleChanged += (_, _) => { if (web == _web) { try { _tituloAtual = web.DocumentTitle ?? ""; } catch { } } };
        web.HistoryChanged += (_, _) => { if (web == _web) { _podeVoltar = web.CanGoBack; _podeAvancar = web.CanGoForward; } };
        web.WebMessageReceived += AoReceberMensagem;
        // Adblock e blacklist: todos os pedidos da rede passam por AoRequisitar.
        web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += AoRequisitar;
        // Tela cheia do vídeo (botão ⛶ da página) vira tela cheia do desktop.
        web.ContainsFullScreenElementChanged += (_, _) =>
        {
            if (web.ContainsFullScreenElement)
            {
                // This leaves full screen on exit only if the video was what entered it. A full
                // screen the user turned on beforehand is kept.
                if (!Program.EmTelaCheia) { Program.AlternarTelaCheia(); _fsPeloVideo = true; }
            }
            else if (_fsPeloVideo)
            {
                _fsPeloVideo = false;
                if (Program.EmTelaCheia) Program.AlternarTelaCheia();
            }
            _sujo = true;
            Ui(Sincronizar);
        };

        ctl.AcceleratorKeyPressed += (_, e) =>
        {
            // Virtual key 0x7A is F11 and 0x73 is F4. F4 is caught as SystemKeyDown, which is how
            // the combination with Alt arrives.
            if (e.KeyEventKind == CoreWebView2KeyEventKind.KeyDown && e.VirtualKey == 0x7A)
            {
                // F11 é SEMPRE atalho de tela cheia do desktop, em qualquer modo.
                e.Handled = true; Program.AlternarTelaCheia(); _sujo = true; Ui(Sincronizar);
            }
            else if (e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyDown && e.VirtualKey == 0x73)
            {
                e.Handled = true; Program.Janela?.Close();   // Alt+F4 fecha a janela
            }
        };
    }

    /// <summary>
    /// Carrega no perfil, uma a uma, as extensões descompactadas de PastaExtensoes (pastas com
    /// manifest.json) via Profile.AddBrowserExtensionAsync.
    /// </summary>
    static async Task CarregarExtensoes()
    {
        try
        {
            // A missing folder is created, and the method returns because there is nothing to load
            // yet.
            if (!Directory.Exists(PastaExtensoes)) { Directory.CreateDirectory(PastaExtensoes); return; }
            foreach (string dir in Directory.GetDirectories(PastaExtensoes))
            {
                if (!File.Exists(Path.Combine(dir, "manifest.json"))) continue;
                // A single extension that fails to load does not stop the others from loading.
                try { await _web.Profile.AddBrowserExtensionAsync(dir); } catch { }
            }
        }
        catch { }
    }

    static object Mostrar()
    {
        if (!_existe) return new { ok = false, erro = "navegador fechado" };
        _modo = Modo.NaTela;
        // _sujo is set on the UI thread just before Aplicar, so the region is always rebuilt for
        // the new mode.
        Ui(() => { _sujo = true; Aplicar(); try { _ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { } });
        return new { ok = true };
    }
    static object Ocultar()
    {
        if (!_existe) return new { ok = false, erro = "navegador fechado" };
        _modo = Modo.Oculto;
        Ui(() => { _sujo = true; Aplicar(); });
        return new { ok = true };
    }
    static object IrPara(string url)
    {
        if (!_existe) return new { ok = false, erro = "navegador fechado" };
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return new { ok = false, erro = "endereço inválido" };
        string destino = uri.ToString();
        Ui(() => { try { _web?.Navigate(destino); _ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { } });
        return new { ok = true };
    }
    // Voltar tenta primeiro a pilha interna da página (quando ligada) e, se ela não voltar,
    // usa o histórico nativo do WebView2.
    static void Navegar(int direcao)
    {
        Ui(async () =>
        {
            try
            {
                GarantirSync();
                if (_web == null) return;
                if (direcao < 0)
                {
                    if (_voltarInteligente)
                    {
                        var saida = await _web.ExecuteScriptAsync(
                            "(function(){try{return !!(window.__fuBr&&window.__fuBr.voltarEstado&&window.__fuBr.voltarEstado())}catch(e){return false}})()");
                        // ExecuteScriptAsync returns the result as JSON, so a true value arrives
                        // as the text "true". Any other result falls back to the native history.
                        if (saida == "true") return;    // voltou dentro da página
                    }
                    if (_web.CanGoBack) _web.GoBack();
                }
                else
                {
                    if (_web.CanGoForward) _web.GoForward();
                }
            }
            catch { }
        });
    }

    // Página servida no lugar de um site da lista de bloqueio.
    const string HtmlSiteBloqueado =
        "<!doctype html><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        "<title>Site bloqueado</title>" +
        "<body style=\"margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
        "background:#111;color:#eee;font-family:system-ui,sans-serif;text-align:center;padding:24px;box-sizing:border-box\">" +
        "<div><div style=\"font-size:54px\">&#128683;</div><h2 style=\"margin:12px 0 8px\">Site bloqueado</h2>" +
        "<p style=\"opacity:.75;max-width:340px;margin:0 auto;line-height:1.5\">Este site foi bloqueado pelo administrador " +
        "e n&atilde;o pode ser aberto no navegador do app.</p></div></body>";

    // Desenha a sobreposição pedida pelo mundo (campo "draw") no thread de UI e devolve o resultado.
    static object ResponderDesenho(JsonNode d)
    {
        var faltam = new List<string>();
        // Without "draw" the overlay is left as it is and the response carries no overlay field.
        if (d?["draw"] == null) return new { ok = true };
        bool ov = false;
        if (_modo == Modo.NaTela && _existe)
        {
            var j = Program.Janela;
            var pedido = d["draw"];
            double dpr = _dpr;
            if (j != null)
            {
                var pronto = new ManualResetEventSlim(false);
                // The request is copied because the callback runs on another thread while the
                // caller still owns d.
                var copia = pedido?.DeepClone();
                Ui(() =>
                {
                    try
                    {
                        // The mode is checked again on the UI thread because it may have changed
                        // since the first check.
                        if (_modo == Modo.NaTela && _existe)
                            ov = Sobreposicao.Atualizar(j.WindowHandle, copia, dpr, faltam);
                        else Sobreposicao.Ocultar();
                    }
                    catch { ov = false; }
                    finally { pronto.Set(); }
                });
                // This waits at most 2 seconds. On timeout, ov and faltam may not be filled in yet
                // and are returned as they are.
                pronto.Wait(2000);
            }
        }
        else Ui(Sobreposicao.Ocultar);
        return new { ok = true, overlay = ov, faltam = faltam.ToArray() };
    }

    static void LerDpr(JsonNode d)
    {
        try
        {
            double v = d?["dpr"]?.GetValue<double>() ?? _dpr;
            // Values outside 0.5 to 8.0 reset to 1.0. They do not keep the previous value.
            _dpr = (v >= 0.5 && v <= 8.0) ? v : 1.0;
        }
        catch { }
    }

    static bool LerFormas(JsonNode d)
    {
        // When "shapes" is absent, the current shapes are kept and the result counts as unchanged.
        if (d?["shapes"] is not JsonArray arr) return false;
        var novo = new List<double[]>();
        try
        {
            foreach (var it in arr)
            {
                // Entries with fewer than 5 numbers are skipped. At most 60 shapes are kept, and
                // extra ones are ignored.
                if (it is not JsonArray q || q.Count < 5) continue;
                novo.Add(new[] { q[0].GetValue<double>(), q[1].GetValue<double>(), q[2].GetValue<double>(),
                                 q[3].GetValue<double>(), q[4].GetValue<double>() });
                if (novo.Count >= 60) break;
            }
        }
        catch { novo.Clear(); }
        // Comparison is element by element, in order. The same shapes in a different order count
        // as a change.
        bool igual = novo.Count == _formas.Count;
        for (int i = 0; igual && i < novo.Count; i++)
            for (int k = 0; k < 5; k++) if (novo[i][k] != _formas[i][k]) { igual = false; break; }
        _formas = novo;
        return !igual;
    }

    static void LerDominios(JsonNode d)
    {
        try
        {
            if (d?["domains"] is not JsonArray arr) return;
            var novo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in arr)
            {
                var s = it?.GetValue<string>();
                // The cap of 20000 stops additions but the loop keeps reading to the end.
                // Duplicates do not count toward the cap.
                if (string.IsNullOrWhiteSpace(s) || novo.Count >= 20000) continue;
                novo.Add(s.Trim().ToLowerInvariant());
            }
            _dominios = novo;
        }
        catch { }
    }

    // Blacklist de hosts, para bloqueio de páginas inteiras.
    static void LerBlacklist(JsonNode d)
    {
        try
        {
            if (d?["blacklist"] is not JsonArray arr) return;
            var novo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in arr)
            {
                var s = it?.GetValue<string>()?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(s) || novo.Count >= 5000) continue;
                novo.Add(s.StartsWith("www.") ? s[4..] : s);
            }
            _blacklist = novo;
        }
        catch { }
    }

    static bool HostNaBlacklist(string host)
    {
        var bl = _blacklist;
        if (bl.Count == 0 || string.IsNullOrEmpty(host)) return false;
        host = host.ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        // This checks the host and then each suffix after a dot. For example, a.b.ex.com tests
        // a.b.ex.com, b.ex.com, ex.com and com. A single label listed on its own blocks a whole
        // top-level domain.
        while (true)
        {
            if (bl.Contains(host)) return true;
            int p = host.IndexOf('.');
            if (p < 0) return false;
            host = host[(p + 1)..];
        }
    }

    // Config do adblock, blacklist, script, dpr e formas, vinda com o open/show.
    static void LerConfig(JsonNode d)
    {
        try { _adblock = d?["adblock"]?.GetValue<bool>() ?? _adblock; } catch { }
        try { _voltarInteligente = d?["smartBack"]?.GetValue<bool>() ?? _voltarInteligente; } catch { }
        LerDominios(d);
        LerBlacklist(d);
        // An empty script, or one of 300000 characters or more, is ignored and the previous script
        // is kept.
        try { string s = d?["script"]?.GetValue<string>(); if (!string.IsNullOrEmpty(s) && s.Length < 300000) _script = s; } catch { }
        LerDpr(d);
        // The result is discarded, and the region is only rebuilt when Mostrar or Aplicar runs.
        LerFormas(d);
        try { _rodaAberta = d?["open"]?.GetValue<bool>() ?? _rodaAberta; } catch { }
    }

    // Pop-up flutuante: a instância atual (com o vídeo) vira o PiP e uma nova instância
    // abre na página pedida no lugar dela.
    static object Flutuar(JsonNode d)
    {
        if (!_existe || _web == null) return new { ok = false, erro = "navegador fechado" };
        if (_webP != null) return new { ok = false, erro = "já existe um pop-up ativo" };
        var j = Program.Janela;
        if (j == null) return new { ok = false, erro = "janela indisponível" };
        LerFormas(d); LerDpr(d);
        string novaUrl = PaginaInicial;
        try
        {
            string u = d?["newUrl"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(u) && Uri.TryCreate(u, UriKind.Absolute, out var pu)
                && (pu.Scheme == Uri.UriSchemeHttps || pu.Scheme == Uri.UriSchemeHttp))
                novaUrl = pu.ToString();
        }
        catch { }
        string erro = null;
        var pronto = new ManualResetEventSlim(false);
        Ui(async () =>
        {
            try
            {
                GarantirSync();
                // If the page reports no playable video, nothing is swapped and the current
                // instance stays as it is.
                var r = await _web.ExecuteScriptAsync("(function(){try{return !!(window.__fuBr&&window.__fuBr.pipOn())}catch(e){return false}})()");
                if (r != "true")
                {
                    erro = "nenhum vídeo encontrado";
                    return;
                }
                // The current instance, along with its host, becomes the PiP. _pipW = 0 and _pipX
                // = MinValue make CalcularPip recompute the default size and corner.
                _hostP = _host; _ctlP = _ctl; _webP = _web; _scriptIdP = _scriptId; _ultBP = _ultB;
                _host = nint.Zero; _ctl = null; _web = null; _scriptId = null;
                _pipW = 0; _pipX = int.MinValue;
                try
                {
                    if (!AreaUtil(j.WindowHandle, out int w, out int h)) { w = 800; h = 600; }
                    var (host, ctl, web, sid) = await NovaInstanciaAsync(j.WindowHandle, w, h);
                    _host = host; _ctl = ctl; _web = web; _scriptId = sid;
                    _ultB = Rectangle.Empty;
                    _urlAtual = novaUrl; _tituloAtual = ""; _urlNav = novaUrl;
                    _podeVoltar = false; _podeAvancar = false; _temVideo = false;
                    _modo = Modo.NaTela; _sujo = true;
                    Aplicar();
                    _web.Navigate(novaUrl);
                    try { _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { }
                }
                catch
                {
                    try { _ctl?.Close(); } catch { }
                    if (_host != nint.Zero) { try { DestroyWindow(_host); } catch { } }
                    // If the new instance fails, the swap is undone and the video leaves PiP mode
                    // on the page. The exception is rethrown so erro is filled in.
                    _host = _hostP; _ctl = _ctlP; _web = _webP; _scriptId = _scriptIdP; _ultB = _ultBP;
                    _hostP = nint.Zero; _ctlP = null; _webP = null; _scriptIdP = null;
                    try { _web?.ExecuteScriptAsync("window.__fuBr&&window.__fuBr.pipOff(false)"); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                // erro is only overwritten if not already set, so "nenhum vídeo encontrado" is
                // kept.
                if (erro == null) erro = ex.Message;
            }
            finally { pronto.Set(); }
        });
        if (!pronto.Wait(30000)) return new { ok = false, erro = "tempo esgotado" };
        if (erro != null) return new { ok = false, erro = erro };
        return new { ok = true };
    }

    static void PipExpandir()
    {
        if (_webP == null || _ctlP == null || _hostP == nint.Zero) return;
        try { _webP.ExecuteScriptAsync("window.__fuBr&&window.__fuBr.pipOff(false)"); } catch { }
        // The current main instance is closed and its host destroyed. The PiP instance takes its
        // place, and _ultB is cleared so Bounds is set again at full size.
        try { _ctl?.Close(); } catch { }
        if (_host != nint.Zero) { try { DestroyWindow(_host); } catch { } }
        _host = _hostP; _ctl = _ctlP; _web = _webP; _scriptId = _scriptIdP; _ultB = Rectangle.Empty;
        _hostP = nint.Zero; _ctlP = null; _webP = null; _scriptIdP = null; _ultBP = Rectangle.Empty;
        try { _urlAtual = _web.Source ?? ""; _urlNav = _urlAtual; _tituloAtual = _web.DocumentTitle ?? ""; } catch { }
        try { _podeVoltar = _web.CanGoBack; _podeAvancar = _web.CanGoForward; } catch { }
        _temVideo = false; _pipW = 0; _pipX = int.MinValue;
        // "expand" is left for the world to pick up in the next poll.
        _modo = Modo.NaTela; _pipEvento = "expand"; _sujo = true;
        Aplicar();
        try { _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { }
    }
    static void PipFechar()
    {
        if (_webP == null) return;
        try { _webP.ExecuteScriptAsync("window.__fuBr&&window.__fuBr.pipOff(true)"); } catch { }
        try { _ctlP?.Close(); } catch { }
        if (_hostP != nint.Zero) { try { DestroyWindow(_hostP); } catch { } }
        _hostP = nint.Zero; _ctlP = null; _webP = null; _scriptIdP = null; _ultBP = Rectangle.Empty;
        _pipW = 0; _pipX = int.MinValue; _pipEvento = "close";
    }
    public static void Fechar()
    {
        var j = Program.Janela;
        if (j == null) { Limpar(); return; }
        j.Invoke(Limpar);
    }
    public static void FecharAgora() { try { Limpar(); } catch { } }

    static void Limpar()
    {
        try { _timer?.Dispose(); } catch { }
        _timer = null;
        _existe = false;
        _modo = Modo.Oculto;
        _cliqueFora = false;
        _rodaAberta = false;
        _temVideo = false;
        _podeVoltar = false;
        _podeAvancar = false;
        _urlAtual = "";
        _formas = new List<double[]>();
        _pipX = int.MinValue; _pipW = 0; _pipH = 0;
        _ultB = Rectangle.Empty;
        _ultW = -1; _ultH = -1;
        _scriptId = null;
        _sondando = false;
        _sincPendente = false;
        try { _ctl?.Close(); } catch { }
        _ctl = null; _web = null;
        try { _ctlP?.Close(); } catch { }
        _ctlP = null; _webP = null; _scriptIdP = null; _ultBP = Rectangle.Empty;
        _pipEvento = "";
        // The overlay is destroyed before the main host. If video full screen is still active, it
        // is turned off.
        if (_hostP != nint.Zero) { try { DestroyWindow(_hostP); } catch { } _hostP = nint.Zero; }
        try { Sobreposicao.Destruir(); } catch { }
        if (_host != nint.Zero) { try { DestroyWindow(_host); } catch { } _host = nint.Zero; }
        if (_fsPeloVideo)
        {
            _fsPeloVideo = false;
            try { if (Program.EmTelaCheia) Program.AlternarTelaCheia(); } catch { }
        }
    }

    // Mensagens do pop-up flutuante (PiP): badges de expandir/fechar e arraste pelo topo.
    static void AoReceberMensagem(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        try { msg = e.TryGetWebMessageAsString(); } catch { return; }
        if (msg == null || !msg.StartsWith("fu:", StringComparison.Ordinal)) return;
        // Only messages from the PiP instance are handled. Messages from the main page with the
        // "fu:" prefix are ignored.
        if (_webP == null || sender != (object)_webP) return;    // só as do pop-up flutuante
        if (msg == "fu:pipexpand") { PipExpandir(); return; }    // badge A -> volta para a aba
        if (msg == "fu:pipclose") { PipFechar(); return; }       // badge X
        if (msg.StartsWith("fu:pipmove:", StringComparison.Ordinal))   // arrastar pelo topo
        {
            var p = msg.Split(':');
            // This expects exactly "fu:pipmove:dx:dy". Each step is limited to ±4000, and
            // CalcularPip later keeps the window inside the client area.
            if (p.Length == 4 && int.TryParse(p[2], out int a) && int.TryParse(p[3], out int b))
            {
                _pipX += Math.Clamp(a, -4000, 4000);
                _pipY += Math.Clamp(b, -4000, 4000);
                _sujo = true; Aplicar();
            }
        }
    }

    /// <summary>Script completo do adblock (flag + código). Usado no AddScriptToExecuteOnDocumentCreated.</summary>
    static string ScriptCompleto() => "window.__fuAdblock=" + (_adblock ? "true" : "false") + ";" + _script;

    // Reinstala o script de documento e aplica a flag do adblock na página aberta agora.
    static async void ReaplicarScript()
    {
        try
        {
            GarantirSync();
            if (_web == null) return;
            // The old script is removed before the new one is added, so pages never get two
            // copies.
            if (_scriptId != null) _web.RemoveScriptToExecuteOnDocumentCreated(_scriptId);
            _scriptId = await _web.AddScriptToExecuteOnDocumentCreatedAsync(ScriptCompleto());
            // New documents pick up the flag from the script. This call updates the page that is
            // already open.
            await _web.ExecuteScriptAsync("window.__fuAdblock=" + (_adblock ? "true" : "false"));
        }
        catch { }
    }

    // HOST DO ADBLOCK: o host do pedido ou qualquer sufixo dele (a.b.dfp.net casa dfp.net).
    static bool HostBloqueado(string host)
    {
        var bl = _dominios;
        while (true)
        {
            if (bl.Contains(host)) return true;
            int p = host.IndexOf('.');
            if (p < 0) return false;
            host = host[(p + 1)..];
        }
    }

    // Blacklist: navegação de documento para um host bloqueado recebe a página "Site bloqueado".
    // Adblock: qualquer pedido para um host da lista recebe 204 vazio (menos o próprio documento
    // que está sendo navegado).
    static void AoRequisitar(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (_blacklist.Count > 0 && e.ResourceContext == CoreWebView2WebResourceContext.Document)
        {
            try
            {
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    && HostNaBlacklist(uri.Host))
                {
                    // The block page is sent with status 403 and no-store, so it never stays in
                    // the cache for that address.
                    e.Response = _env.CreateWebResourceResponse(
                        new MemoryStream(Encoding.UTF8.GetBytes(HtmlSiteBloqueado)), 403, "Forbidden",
                        "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                    return;
                }
            }
            catch { }
        }
        if (!_adblock || _dominios.Count == 0) return;
        try
        {
            string u = e.Request.Uri;
            // The document currently being navigated is never blocked, even if its host is on the
            // list. The comparison is exact and ordinal, against the address recorded in
            // NavigationStarting.
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document
                && string.Equals(u, _urlNav, StringComparison.Ordinal))
                return;
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)) return;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
            if (!HostBloqueado(uri.Host)) return;
            // An empty 204 makes the blocked resource fail quietly without loading anything.
            e.Response = _env.CreateWebResourceResponse(null, 204, "No Content", "");
        }
        catch { }
    }

    static bool _sondando;
    /// <summary>
    /// Sonda Voltar/Avançar do WebView2 e, fora do modo oculto, a presença de vídeo na página
    /// (window.__fuBr.temVideo).
    /// </summary>
    static async void Sondar()
    {
        var web = _web;
        // _sondando stops a new probe from starting while the previous one is still awaiting the
        // script.
        if (web == null || _sondando) return;
        _sondando = true;
        try
        {
            GarantirSync();
            _podeVoltar = web.CanGoBack;
            _podeAvancar = web.CanGoForward;
            // In Oculto mode the page is not queried and _temVideo keeps its last value.
            if (_modo != Modo.Oculto)
            {
                var r = await web.ExecuteScriptAsync("(function(){try{return !!(window.__fuBr&&window.__fuBr.temVideo())}catch(e){return false}})()");
                _temVideo = (r == "true");
            }
        }
        catch { }
        finally { _sondando = false; }
    }

    static bool AreaUtil(nint hp, out int w, out int h)
    {
        w = h = 0;
        // A minimised window or a zero-size area returns false. Callers then skip positioning or
        // use a fallback size.
        if (hp == nint.Zero || IsIconic(hp) || !GetClientRect(hp, out RECT r)) return false;
        w = r.Right - r.Left; h = r.Bottom - r.Top;
        return w > 0 && h > 0;
    }

    /// <summary>PiP: tamanho padrão = 30% da largura (16:9), posição padrão no canto superior direito.</summary>
    static void CalcularPip(int w, int h)
    {
        if (_pipW <= 0)
        {
            // The default is 30% of the width, limited to between 280 and 640, at 16:9. For w=1600
            // this gives 480x270.
            _pipW = Math.Clamp((int)(w * 0.30), 280, 640);
            _pipH = _pipW * 9 / 16;
        }
        _pipW = Math.Min(_pipW, Math.Max(120, w));
        _pipH = Math.Min(_pipH, Math.Max(68, h));
        if (_pipX == int.MinValue)
        {
            int m = (int)(16 * _dpr);
            _pipX = w - _pipW - m;
            _pipY = m;
        }
        // The position is clamped so the PiP stays fully inside the area. A window smaller than
        // the PiP puts it at 0.
        _pipX = Math.Clamp(_pipX, 0, Math.Max(0, w - _pipW));
        _pipY = Math.Clamp(_pipY, 0, Math.Max(0, h - _pipH));
    }

    // ---------------------------------------------------------------------
    // Posicionamento. A filha fica na ORIGEM da área cliente do pai e o desenho do Zalsara
    // é recortado pela região para aparecer por cima dela.
    static void Aplicar()
    {
        var j = Program.Janela;
        if (j == null || _host == nint.Zero || _ctl == null) return;
        if (!AreaUtil(j.WindowHandle, out int w, out int h)) return;
        _ultW = w; _ultH = h;
        // _sujo is cleared before the work is done. A request made during Aplicar sets it again
        // and is handled on the next Sincronizar.
        _sujo = false;

        // Se o modo mudou para Oculto, o desenho sumiria tarde demais — some já.
        if (_modo != Modo.NaTela) Sobreposicao.Ocultar();

        // Filha para o topo da ordem Z do pai.
        SetWindowPos(_host, HWND_TOP, 0, 0, w, h, SWP_SHOWWINDOW | SWP_NOACTIVATE);

        var novo = new Rectangle(0, 0, w, h);
        // Bounds is only set when it changed, to avoid extra resizing of the controller.
        if (novo != _ultB) { _ctl.Bounds = novo; _ultB = novo; }
        AplicarRegiao(_host, 0, 0, w, h, arredondar: false, visivel: _modo != Modo.Oculto);

        // PiP: host separado no canto, com tamanho e posição próprios e cantos arredondados.
        if (_hostP != nint.Zero && _ctlP != null)
        {
            CalcularPip(w, h);
            SetWindowPos(_hostP, HWND_TOP, _pipX, _pipY, _pipW, _pipH, SWP_SHOWWINDOW | SWP_NOACTIVATE);
            var novoP = new Rectangle(0, 0, _pipW, _pipH);
            if (novoP != _ultBP) { _ctlP.Bounds = novoP; _ultBP = novoP; }
            AplicarRegiao(_hostP, _pipX, _pipY, _pipW, _pipH, arredondar: true, visivel: true);
        }
    }

    /// <summary>Região do host: retângulo (arredondado no PiP) menos as formas do mundo; vazia se invisível.</summary>
    static void AplicarRegiao(nint host, int x, int y, int bw, int bh, bool arredondar, bool visivel)
    {
        nint a = CreateRectRgn(0, 0, 0, 0);
        if (visivel)
        {
            nint b = arredondar
                ? CreateRoundRectRgn(0, 0, bw + 1, bh + 1, 20, 20)
                : CreateRectRgn(0, 0, bw, bh);
            nint t = CreateRectRgn(0, 0, 0, 0);
            foreach (var f in _formas)
            {
                // Shapes arrive in CSS pixels and are scaled by _dpr. The left and top edges are
                // floored and the right and bottom edges ceiled, so the hole never comes out
                // smaller than the drawing. Subtracting x and y makes the coordinates relative to
                // the host, because the PiP host sits at (_pipX, _pipY). For example, x=10.4, w=20
                // at dpr 1.25 gives l=13 and r=38.
                int l = (int)Math.Floor(f[0] * _dpr) - x, tp = (int)Math.Floor(f[1] * _dpr) - y;
                int r = (int)Math.Ceiling((f[0] + f[2]) * _dpr) - x, b2 = (int)Math.Ceiling((f[1] + f[3]) * _dpr) - y;
                int raio = (int)Math.Round(f[4] * _dpr);
                // With a nonzero radius the region uses r + 1 and b2 + 1 because
                // CreateRoundRectRgn excludes the right and bottom edges. The ellipse size is
                // twice the radius. For example, a shape of radius 6 at dpr 1.5 gets raio 9 and an
                // ellipse of 18 by 18.
                nint g = raio <= 0 ? CreateRectRgn(l, tp, r, b2) : CreateRoundRectRgn(l, tp, r + 1, b2 + 1, raio * 2, raio * 2);
                CombineRgn(t, t, g, RGN_OR);
                DeleteObject(g);
            }
            // The region is the base rectangle minus the union of all the world's shapes. The
            // Zalsara drawing shows through these holes.
            CombineRgn(a, b, t, RGN_DIFF);
            DeleteObject(b);
            DeleteObject(t);
        }
        // SetWindowRgn takes ownership of region a, so a is not deleted here. The temporary
        // regions b, t and g are deleted because they were only used for the combine. When the
        // host is invisible, a is left empty (0,0,0,0), which hides the whole host.
        SetWindowRgn(host, a, true);
    }

    /// <summary>Segue o pai: move a sobreposição, reaplica quando o tamanho muda ou há
    /// pendência e, de tempos em tempos, reafirma a ordem Z das filhas.</summary>
    static void Sincronizar()
    {
        var j = Program.Janela;
        if (j == null || _host == nint.Zero || _ctl == null) return;
        if (!AreaUtil(j.WindowHandle, out int w, out int h)) return;
        Sobreposicao.Seguir(j.WindowHandle);

        // A size change or a pending change leads to a full Aplicar. Otherwise only the Z order is
        // reaffirmed.
        if (w != _ultW || h != _ultH || _sujo) { Aplicar(); return; }

        // Reafirma as filhas no topo da ordem Z.
        if ((_modo != Modo.Oculto) || _hostP != nint.Zero)
            if ((_tick & 0x0F) == 0)
            {
                SetWindowPos(_host, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
                if (_hostP != nint.Zero)
                    SetWindowPos(_hostP, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            }
    }

    static void IniciarTimer()
    {
        try { _timer?.Dispose(); } catch { }
        _tick = 0;
        // O callback roda num thread do pool: tudo o que mexe no WebView2 ou na janela
        // passa por Ui (Program.Janela.Invoke).
        _timer = new Timer(_ =>
        {
            try
            {
                // Aperto novo do botão esquerdo com o cursor sobre o navegador e a roda aberta:
                // avisa o mundo (_cliqueFora), entregue no próximo poll.
                bool agora = (GetAsyncKeyState(0x01) & 0x8000) != 0;
                nint hostAgora = _host;
                if (agora && !_botaoAntes && _rodaAberta && _modo != Modo.Oculto && hostAgora != nint.Zero)
                {
                    if (GetCursorPos(out POINT cur))
                    {
                        nint h = WindowFromPoint(cur);
                        if (h != nint.Zero && (h == hostAgora || IsChild(hostAgora, h))) _cliqueFora = true;
                    }
                }
                _botaoAntes = agora;
            }
            catch { }
            int tc = Interlocked.Increment(ref _tick);
            // Resync runs every 4 ticks (about 120 ms), and the probe every 20 ticks (about 600
            // ms).
            if ((tc & 0x03) == 0 && !_sincPendente)
            {
                _sincPendente = true;   // não empilha se o thread de UI está ocupado
                Ui(() => { try { Sincronizar(); } finally { _sincPendente = false; } });
            }
            if (tc % 20 == 0) Ui(Sondar);
        }, null, 200, 30);
    }

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }

    enum Modo { Oculto, NaTela, Flutuante }
}
