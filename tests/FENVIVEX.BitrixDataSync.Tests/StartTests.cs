// Тест запуска: Program.Main открывает главное окно и пишет app.log.
namespace FENVIVEX.BitrixDataSync.Tests;

public class StartTests
{
    [Fact]
    public void ProgramMainOpensHomePageWithSyncDisabledAndLogsTheStart()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "app.log");
        // Deleting the log first means the final Contains check can only pass on a line that this
        // run wrote.
        File.Delete(logPath);
        Directory.CreateDirectory(Ui.SettingsFolder);
        // With settings.json removed, the program starts with no saved settings, the state in
        // which the test expects the sync button to be disabled.
        File.Delete(Path.Combine(Ui.SettingsFolder, "settings.json"));
        string[] buttons = [];
        // Starts as true, so Assert.False passes only if Inspect really ran and read the button.
        var syncEnabled = true;
        Ui.Run(() =>
        {
            // Главное окно осматривается и закрывается, как только цикл сообщений Program.Main простаивает.
            void Inspect(object? sender, EventArgs e)
            {
                if (Application.OpenForms.OfType<MainForm>().FirstOrDefault() is not { Visible: true } form) return;
                // Unsubscribed before Close, so later idle events of the same loop do not inspect
                // the form again.
                Application.Idle -= Inspect;
                buttons = Ui.All(form).OfType<Button>().Where(b => b.Visible).Select(b => b.Text).ToArray();
                syncEnabled = Ui.Find<Button>(form, "Синхронизировать").Enabled;
                form.Close();
            }
            Application.Idle += Inspect;
            typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null);
        });

        // The order follows Ui.All, which walks the control tree depth first and keeps only
        // visible buttons; the two folder buttons appear twice, once after each portal button.
        Assert.Equal(["Облачный Битрикс24", "Выгрузить в папку", "Загрузить из папки", "Коробочный Битрикс24", "Выгрузить в папку",
            "Загрузить из папки", "Синхронизировать", "Демо-режим", "Опции", "About", "Помощь", "Благодарность"], buttons);
        Assert.False(syncEnabled);
        Assert.Contains("Открытие главного окна.", File.ReadAllText(logPath));
    }
}
