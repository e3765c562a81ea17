using System.Runtime.CompilerServices;

namespace FENVIVEX.BitrixDataSync.Tests;

/// <summary>
/// Помощники тестов: отдельная папка настроек и кэшей вместо пользовательской, поиск элементов
/// окна по тексту и прокачка очереди сообщений, пока асинхронный обработчик не закончит.
/// </summary>
internal static class Ui
{
    [ModuleInitializer]
    internal static void UseTempSettingsFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "fenvivex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    public static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENVIVEX Bitrix Data Sync");

    public static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control
        => All(root).OfType<T>().First(c => c.Text == text);

    public static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();

    /// <summary>Крутит очередь сообщений, пока условие не выполнится (не дольше timeoutMs).</summary>
    public static void Pump(Func<bool> until, int timeoutMs = 60000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Не дождались окончания операции.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
