namespace AlneRo;

/// <summary>
/// Progresso da atualização em curso (conteúdo ou casca). O Updater escreve e a rota "progress"
/// lê de outra thread.
/// </summary>
internal static class Progresso
{
    public static volatile string Fase = "";

    /// <summary>0 a 100; -1 quando indeterminado.</summary>
    public static volatile int Percent;

    public static void Zerar()
    {
        Fase = "";
        Percent = 0;
    }
}
