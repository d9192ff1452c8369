/*
 * Captures the app window's client area as a base64 JPEG. Quadro reads the window and client
 * rectangles and renders the whole window with PrintWindow into a cached 32-bit bitmap. It then
 * crops the client region out of that bitmap, scales it down to at most w pixels wide and encodes
 * it at quality q. The cached bitmap and JPEG encoder are shared between calls, and the
 * render-and-encode steps run under one lock so two calls never draw into the same bitmap at once.
 * Failures come back as an object with ok = false and a message rather than as an exception.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Photino.NET;

namespace AlneRo;

/// <summary>
/// Quadro da área cliente da janela como JPEG em base64: PrintWindow renderiza o HWND do
/// Photino para um bitmap, que é recortado, reduzido e codificado.
/// </summary>
internal static class Captura
{
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RC rect);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out RC rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref PN point);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);

    /// <summary>
    /// PrintWindow flag that asks Windows to include content composed outside plain GDI drawing,
    /// such as the web view, in the rendered image.
    /// </summary>
    private const uint PW_RENDERFULLCONTENT = 2;

    /// <summary>
    /// Guards _cheio, which every call renders into and reads from.
    /// </summary>
    private static readonly object Trava = new();
    /// <summary>
    /// Full-window bitmap reused across calls and reallocated only when the window size changes.
    /// </summary>
    private static Bitmap? _cheio;
    private static ImageCodecInfo? _jpeg;

    private struct RC
    {
        public int L, T, R, B;
    }

    private struct PN
    {
        public int X, Y;
    }

    /// <summary>
    /// Reads key k as a double and rounds it, so 1279.6 gives 1280. A missing key returns def, and
    /// so does a value that is not a number, because GetValue throws and the catch returns def.
    /// </summary>
    private static int Num(JsonNode? d, string k, int def)
    {
        try
        {
            var v = d?[k];
            return v == null ? def : (int)Math.Round(v.GetValue<double>());
        }
        catch { return def; }
    }

    /// <summary>Args opcionais: w (largura máx), q (qualidade 20-90).</summary>
    public static object Quadro(JsonNode? d)
    {
        var janela = Program.Janela;
        if (janela == null) return new { ok = false, error = "sem janela" };
        // Out-of-range requests are clamped rather than rejected, so w = 5000 becomes 1920 and q =
        // 5 becomes 20.
        int w = Math.Clamp(Num(d, "w", 1280), 320, 1920);
        int q = Math.Clamp(Num(d, "q", 60), 20, 90);
        try
        {
            nint h = janela.WindowHandle;
            if (h == nint.Zero) return new { ok = false, error = "sem janela" };
            // A minimized window returns ok with icon = true and no image, so callers must check
            // icon before reading b64.
            if (IsIconic(h)) return new { ok = true, icon = true };
            if (!GetWindowRect(h, out var full) || !GetClientRect(h, out var cli))
                return new { ok = false, error = "janela" };
            // 0,0 da área cliente em coordenadas do quadro.
            var p0 = new PN(); ClientToScreen(h, ref p0);

            int fw = full.R - full.L, fh = full.B - full.T;
            int cw = cli.R - cli.L, ch = cli.B - cli.T;
            if (fw < 2 || fh < 2 || cw < 2 || ch < 2)
                return new { ok = true, icon = true }; // minimizada/oculta
            // Offset of the client origin inside the full-window bitmap, clamped so the crop
            // rectangle stays inside it. For example, full.L = 100 and p0.X = 108 give ox = 8.
            int ox = Math.Clamp(p0.X - full.L, 0, Math.Max(0, fw - cw));
            int oy = Math.Clamp(p0.Y - full.T, 0, Math.Max(0, fh - ch));

            lock (Trava)
            {
                if (_cheio == null || _cheio.Width != fw || _cheio.Height != fh)
                {
                    _cheio?.Dispose();
                    _cheio = new Bitmap(fw, fh, PixelFormat.Format32bppArgb);
                }
                using (var g = Graphics.FromImage(_cheio))
                {
                    // Black fill keeps areas that PrintWindow does not paint from showing the
                    // previous frame.
                    g.Clear(Color.Black);
                    nint hdc = g.GetHdc();
                    bool ok;
                    // The device context must be released before the Graphics object is used again
                    // or disposed, so the release sits in finally.
                    try { ok = PrintWindow(h, hdc, PW_RENDERFULLCONTENT); }
                    finally { g.ReleaseHdc(hdc); }
                    if (!ok) return new { ok = false, error = "PrintWindow falhou" };
                }

                // Só reduz.
                double escala = Math.Min(1.0, w / (double)cw);
                int sw = Math.Max(2, (int)(cw * escala)) & ~1;
                int sh = Math.Max(2, (int)(ch * escala)) & ~1;
                using var saida = new Bitmap(sw, sh, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(saida))
                {
                    // At scale 1 the copy is pixel for pixel, so nearest-neighbour keeps it exact.
                    // Bilinear filtering is used only when shrinking.
                    g.InterpolationMode = escala < 1.0
                        ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear
                        : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(_cheio, new Rectangle(0, 0, sw, sh),
                        new Rectangle(ox, oy, cw, ch), GraphicsUnit.Pixel);
                }
                // The encoder is looked up once and cached; if none is found, each call reports
                // the error instead.
                _jpeg ??= ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.MimeType == "image/jpeg");
                if (_jpeg == null) return new { ok = false, error = "sem codificador JPEG" };
                using var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)q);
                using var ms = new MemoryStream();
                saida.Save(ms, _jpeg, ep);
                // w and h here are the output size, which can be smaller than the size requested.
                return new { ok = true, b64 = Convert.ToBase64String(ms.ToArray()), w = sw, h = sh };
            }
        }
        catch (Exception e)
        {
            return new { ok = false, error = e.Message };
        }
    }
}
