/*
 * Entry point that prepares logging, registers global exception handlers and runs the main window.
 * The saved log flag is read first so that the startup message follows it. Each step before the
 * window opens is guarded, so a settings or log failure does not stop the launch.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FENVIVEX.BitrixDataSync;

internal static class Program
{
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "app.log");

    [STAThread]
    private static void Main()
    {
        try
        {
            // Settings are read here on their own; MainForm loads them again.
            Log.Enabled = new SettingsStorage().Load().LogEnabled;
        }
        catch
        {
            // если настройки не читаются — оставляем журналирование как есть
        }
        try
        {
            Log.Write("===== Запуск программы: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====");
        }
        catch
        {
            // если записать не удалось — не срываем запуск
        }
        Application.ThreadException += (_, e) => { Log.Write("Перехвачено исключение потока приложения."); Log.Error(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { Log.Write("Перехвачено необработанное исключение (" + e.IsTerminating + ")."); Log.Error(e.ExceptionObject as Exception); };
        // SetObserved marks the task exception as handled once it is logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("Перехвачено непрослеженное исключение задачи."); Log.Error(e.Exception); e.SetObserved(); };
        try
        {
            // Must run before any window is created; CatchException sends UI-thread exceptions to
            // ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
        Log.Write("Инициализация интерфейса…");
        ApplicationConfiguration.Initialize();
        try
        {
            Log.Write("Открытие главного окна.");
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            Log.Write("Исключение при запуске главного окна.");
            Log.Error(ex);
            // Rethrown after logging so the failure still ends the program.
            throw;
        }
    }
}
