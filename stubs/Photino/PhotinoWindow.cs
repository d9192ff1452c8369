// Substituto do Photino.NET (stand-in), não o Photino: a biblioteca nativa do Photino precisa da
// glibc 2.38 e não carrega nas máquinas Linux do projeto. Entra no lugar do pacote com
// -p:PhotinoStandIn=true e tem só os membros que src/ chama. Não há janela nativa: Load imprime o
// endereço (para apontar um navegador para ele), WaitForClose roda no thread que o chama as ações
// de Invoke até Close() ou Ctrl+C, WindowHandle é zero e tela cheia e tamanho são só estado.
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.ExceptionServices;

namespace Photino.NET;

public class PhotinoWindow
{
    /// <summary>true mantém a janela aberta.</summary>
    public delegate bool NetClosingDelegate(object sender, EventArgs e);

    public event NetClosingDelegate? WindowClosing;

    private readonly BlockingCollection<Action> _fila = new();
    private volatile int _threadUi = -1;

    public IntPtr WindowHandle => IntPtr.Zero;
    public bool FullScreen { get; set; }
    public Size Size { get; set; } = new(1280, 800);

    public PhotinoWindow SetTitle(string titulo) => this;

    public PhotinoWindow Load(string url)
    {
        Console.WriteLine(url);
        return this;
    }

    /// <summary>No thread da janela roda na hora; de outro, entra na fila e espera terminar.</summary>
    public PhotinoWindow Invoke(Action acao)
    {
        if (Environment.CurrentManagedThreadId == _threadUi) { acao(); return this; }
        ExceptionDispatchInfo? erro = null;
        using var feito = new ManualResetEventSlim();
        try
        {
            _fila.Add(() =>
            {
                try { acao(); }
                catch (Exception e) { erro = ExceptionDispatchInfo.Capture(e); }
                finally { feito.Set(); }
            });
        }
        catch (InvalidOperationException) { throw new InvalidOperationException("a janela foi fechada"); }
        feito.Wait();
        erro?.Throw();
        return this;
    }

    public void WaitForClose()
    {
        _threadUi = Environment.CurrentManagedThreadId;
        ConsoleCancelEventHandler ctrlC = (_, e) => { e.Cancel = true; Close(); };
        Console.CancelKeyPress += ctrlC;
        try
        {
            foreach (var acao in _fila.GetConsumingEnumerable())
            {
                try { acao(); } catch { }
            }
        }
        finally { Console.CancelKeyPress -= ctrlC; }
    }

    public void Close()
    {
        Action fechar = () =>
        {
            if (WindowClosing?.Invoke(this, EventArgs.Empty) == true) return;
            _fila.CompleteAdding();
        };
        if (Environment.CurrentManagedThreadId == _threadUi) fechar();
        else try { _fila.Add(fechar); } catch (InvalidOperationException) { }
    }
}
