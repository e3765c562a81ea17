namespace FENVIVEX.BitrixDataSync.Tests;

public class StartTests
{
    [Fact]
    public void ProgramMainOpensHomePageWithSyncDisabledAndLogsTheStart()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "app.log");
        File.Delete(logPath);
        Directory.CreateDirectory(Ui.SettingsFolder);
        File.Delete(Path.Combine(Ui.SettingsFolder, "settings.json"));
        MainForm? form = null;
        var ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        var end = DateTime.UtcNow.AddSeconds(30);
        while ((form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) == null || !form.IsHandleCreated)
        {
            Assert.True(DateTime.UtcNow < end, "Главное окно не открылось.");
            Thread.Sleep(50);
        }

        var (buttons, syncEnabled) = ((string[], bool))form.Invoke(new Func<(string[], bool)>(() =>
            (Ui.All(form).OfType<Button>().Where(b => b.Visible).Select(b => b.Text).ToArray(),
             Ui.Find<Button>(form, "Синхронизировать").Enabled)));
        form.Invoke(new Action(form.Close));
        Assert.True(ui.Join(10000));

        Assert.Equal(["Облачный Битрикс24", "Выгрузить в папку", "Загрузить из папки", "Коробочный Битрикс24", "Выгрузить в папку",
            "Загрузить из папки", "Синхронизировать", "Демо-режим", "Опции", "About", "Помощь", "Благодарность"], buttons);
        Assert.False(syncEnabled);
        Assert.Contains("Открытие главного окна.", File.ReadAllText(logPath));
    }
}
