using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace AlneRo;

/// <summary>
/// Sobreposição pedida pelo mundo (campo "draw" do "hole"), desenhada POR CIMA da janela-filha do
/// navegador: uma popup em camadas de propriedade da janela do Photino (fica acima dela e das
/// filhas), transparente ao mouse e sem foco, sobre a área cliente do pai, pintada com alfa por
/// pixel via UpdateLayeredWindow. Tudo roda no thread de UI.
/// </summary>
internal static class Sobreposicao
{
    const uint WS_POPUP = 0x80000000;
    const int WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOOLWINDOW = 0x00000080,
              WS_EX_NOACTIVATE = 0x08000000;
    const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    const uint ULW_ALPHA = 2;
    const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateWindowExW(int exStyle, string cls, string title, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern bool ClientToScreen(nint h, ref POINT p);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern nint GetDC(nint h);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint h, nint dc);
    [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(nint h, nint dcDst, ref POINT dst, ref SIZE tam,
        nint dcSrc, ref POINT src, int chave, ref BLENDFUNCTION blend, uint flags);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);

    static nint _janela = nint.Zero;
    static bool _visivel;
    static readonly Dictionary<string, Bitmap> _imagens = new();
    // Último desenho pedido, em pixels da área cliente: refeito quando o pai muda de tamanho.
    static List<(string id, RectangleF r)> _itens = new();
    static Rectangle _area = Rectangle.Empty;

    /// <summary>
    /// desenho = { imgs: { id: PNG em base64 }, items: [ { id, x, y, w, h } ] } em pixels CSS,
    /// escalados por dpr como as formas do AplicarRegiao. Ids sem imagem guardada vão para faltam
    /// (o mundo as manda no próximo imgs). true quando ao menos um item foi desenhado.
    /// </summary>
    public static bool Atualizar(nint pai, JsonNode? desenho, double dpr, List<string> faltam)
    {
        if (desenho?["imgs"] is JsonObject imgs)
        {
            foreach (var (id, b64) in imgs)
            {
                try
                {
                    using var ms = new MemoryStream(Convert.FromBase64String(b64!.GetValue<string>()));
                    using var lida = Image.FromStream(ms);
                    var nova = new Bitmap(lida);
                    if (_imagens.Remove(id, out var velha)) velha.Dispose();
                    _imagens[id] = nova;
                }
                catch { }
            }
        }
        var itens = new List<(string, RectangleF)>();
        if (desenho?["items"] is JsonArray arr)
        {
            foreach (var it in arr)
            {
                try
                {
                    string id = it!["id"]!.GetValue<string>();
                    if (!_imagens.ContainsKey(id)) { if (!faltam.Contains(id)) faltam.Add(id); continue; }
                    itens.Add((id, new RectangleF((float)(it["x"]!.GetValue<double>() * dpr), (float)(it["y"]!.GetValue<double>() * dpr),
                        (float)(it["w"]!.GetValue<double>() * dpr), (float)(it["h"]!.GetValue<double>() * dpr))));
                }
                catch { }
            }
        }
        _itens = itens;
        if (itens.Count == 0 || !AreaCliente(pai, out var area)) { Ocultar(); return false; }
        if (_janela == nint.Zero)
        {
            _janela = CreateWindowExW(WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                "Static", "", WS_POPUP, area.X, area.Y, area.Width, area.Height, pai, nint.Zero, nint.Zero, nint.Zero);
            if (_janela == nint.Zero) return false;
        }
        Pintar(area);
        ShowWindow(_janela, SW_SHOWNOACTIVATE);
        _visivel = true;
        return true;
    }

    public static void Ocultar()
    {
        if (_janela != nint.Zero && _visivel) ShowWindow(_janela, SW_HIDE);
        _visivel = false;
    }

    /// <summary>Mantém a sobreposição sobre a área cliente do pai; nada se oculta ou não criada.</summary>
    public static void Seguir(nint pai)
    {
        if (_janela == nint.Zero || !_visivel || !AreaCliente(pai, out var area) || area == _area) return;
        if (area.Size != _area.Size) { Pintar(area); return; }
        SetWindowPos(_janela, nint.Zero, area.X, area.Y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        _area = area;
    }

    public static void Destruir()
    {
        if (_janela != nint.Zero) DestroyWindow(_janela);
        _janela = nint.Zero;
        _visivel = false;
        _area = Rectangle.Empty;
        _itens = new();
        foreach (var b in _imagens.Values) b.Dispose();
        _imagens.Clear();
    }

    // Área cliente do pai em coordenadas de tela.
    static bool AreaCliente(nint pai, out Rectangle area)
    {
        area = Rectangle.Empty;
        if (pai == nint.Zero || !GetClientRect(pai, out RECT r)) return false;
        var p = new POINT();
        if (!ClientToScreen(pai, ref p)) return false;
        area = new Rectangle(p.X, p.Y, r.Right - r.Left, r.Bottom - r.Top);
        return area.Width > 0 && area.Height > 0;
    }

    // Desenha os itens num bitmap com alfa do tamanho da área e o entrega à janela em camadas,
    // que assim também muda de posição e tamanho.
    static void Pintar(Rectangle area)
    {
        using var bmp = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            foreach (var (id, r) in _itens)
                if (_imagens.TryGetValue(id, out var img)) g.DrawImage(img, r);
        }
        nint tela = GetDC(nint.Zero);
        nint dc = CreateCompatibleDC(tela);
        // Fundo de alfa zero: GetHbitmap mantém o canal alfa (pré-multiplicado) que ULW_ALPHA espera.
        nint hbmp = bmp.GetHbitmap(Color.FromArgb(0));
        nint antigo = SelectObject(dc, hbmp);
        try
        {
            var dst = new POINT { X = area.X, Y = area.Y };
            var tam = new SIZE { CX = area.Width, CY = area.Height };
            var src = new POINT();
            var blend = new BLENDFUNCTION { BlendOp = AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA };
            UpdateLayeredWindow(_janela, tela, ref dst, ref tam, dc, ref src, 0, ref blend, ULW_ALPHA);
            _area = area;
        }
        finally
        {
            SelectObject(dc, antigo);
            DeleteObject(hbmp);
            DeleteDC(dc);
            ReleaseDC(nint.Zero, tela);
        }
    }

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct SIZE { public int CX, CY; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
}
