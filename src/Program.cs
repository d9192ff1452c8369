using Photino.NET;

namespace AlneRo;

internal static class Program
{
    /// <summary>Janela principal (null antes de abrir e depois de fechada).</summary>
    public static PhotinoWindow? Janela;

    public static bool EmTelaCheia => Janela?.FullScreen ?? false;

    /// <summary>Alterna a tela cheia no thread de UI e devolve o novo estado.</summary>
    public static bool AlternarTelaCheia()
    {
        var j = Janela;
        if (j == null) return false;
        bool nova = false;
        j.Invoke(() => { nova = !j.FullScreen; j.FullScreen = nova; });
        return nova;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        string endereco = Shell.Iniciar();
        var janela = new PhotinoWindow().SetTitle("AlneRo");
        // O navegador embutido sai antes da janela que o hospeda.
        janela.WindowClosing += (_, _) => { Navegador.FecharAgora(); return false; };
        Janela = janela;
        janela.Load(endereco);
        janela.WaitForClose();
        Janela = null;
        Shell.Parar();
    }
}
