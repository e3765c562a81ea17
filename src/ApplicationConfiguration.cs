namespace FENVIVEX.BitrixDataSync;

/// <summary>
/// На .NET 6+ этот класс генерирует сборка Windows Forms; под net48 его нет, поэтому он здесь:
/// то, что делает сгенерированный и что есть в net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
