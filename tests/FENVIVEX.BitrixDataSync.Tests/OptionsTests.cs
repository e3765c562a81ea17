// Тесты демо-режима, окна «Опции», About и «Помощь» из главного окна.
using System.Reflection;

namespace FENVIVEX.BitrixDataSync.Tests;

public class OptionsTests
{
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "app.log");

    /// <summary>
    /// Saves both webhooks before building the form, because the form reads settings when it is
    /// created and sync needs both.
    /// </summary>
    private static MainForm OpenWithWebhooks()
    {
        new SettingsStorage().Save(new CloudBoxSettings { CloudWebhook = "http://127.0.0.1:1/cloud/rest/1/t", BoxedWebhook = "http://127.0.0.1:1/boxed/rest/1/t" });
        var form = new MainForm();
        form.Show();
        return form;
    }

    /// <summary>
    /// Reads the text box of the only control of type T; Single throws if the form holds more than
    /// one such control, or that control more than one text box.
    /// </summary>
    private static string PageLog<T>(Form form) where T : Control => Ui.All(form).OfType<T>().Single().Controls.OfType<TextBox>().Single().Text;

    [Fact]
    public void DemoModeTriesEveryPageWithoutAPortalAndRestoresTheWebhooks() => Ui.Run(() =>
    {
        using var form = OpenWithWebhooks();
        Ui.Click(form, "Демо-режим");

        Ui.Click(form, "Синхронизировать");
        // Waits for Next to be enabled before reading the list, which then holds only the checked
        // demo user.
        Ui.Pump(() => Ui.Find<Button>(form, "Далее →").Enabled);
        Assert.Equal(["demo <demo@example.com>"], Ui.All(form).OfType<CheckedListBox>().Single().CheckedItems.Cast<object>().Select(u => u.ToString()));
        Ui.Click(form, "Далее →");
        Ui.Click(form, "Запустить синхронизацию");
        Ui.Pump(() => PageLog<SyncControl>(form).Contains("Демо-синхронизация завершена. Реальные данные не изменялись."));
        Ui.Click(form, "← Назад");
        Ui.Click(form, "← Назад");

        foreach (var (open, run, done) in new[] { ("Выгрузить в папку", "Выгрузить в папку…", "Выгрузка завершена."), ("Загрузить из папки", "Загрузить из папки…", "Загрузка завершена.") })
        {
            Ui.Click(form, open);
            // Only export has a step with Next before its run button.
            if (open == "Выгрузить в папку")
            {
                Ui.Pump(() => Ui.Find<Button>(form, "Далее →").Enabled);
                Ui.Click(form, "Далее →");
            }
            Ui.Click(form, run);
            Ui.Pump(() => Ui.All(form).OfType<Label>().Any(l => l.Visible && l.Text == done));
            Assert.Contains("Режим: ДЕМО. Реальные данные не читаются и не изменяются.", PageLog<TransferControl>(form));
            Ui.Click(form, "← Назад");
        }

        Ui.Click(form, "Облачный Битрикс24");
        Ui.Click(form, "Сохранить");
        Assert.True(Ui.Find<Label>(form, "Отключите демо-режим, чтобы сохранить настройки.").Visible);
        Ui.Click(form, "← Назад");
        // «Опции» → OK в демо-режиме сохраняют настоящие вебхуки.
        Ui.Answer(("OK", null));
        Ui.Click(form, "Опции");
        Ui.Click(form, "Демо-режим");
        Ui.Click(form, "Облачный Битрикс24");
        Assert.Equal("http://127.0.0.1:1/cloud/rest/1/t", Ui.All(form).OfType<TextBox>().First(t => t.Visible).Text);
        Assert.Equal("http://127.0.0.1:1/cloud/rest/1/t", new SettingsStorage().Load().CloudWebhook);
    });

    [Fact]
    public void OptionsAreSavedAndClearingDataStartsAfresh() => Ui.Run(() =>
    {
        using var form = OpenWithWebhooks();
        Ui.Answer(("OK", options =>
        {
            Ui.Find<CheckBox>(options, "Вести лог (app.log)").Checked = false;
            Ui.Find<CheckBox>(options, "Перенос аватарки").Checked = true;
            Ui.Find<CheckBox>(options, "Кэш пользователей").Checked = true;
        }));
        Ui.Click(form, "Опции");

        var saved = new SettingsStorage().Load();
        // The tuple reads: log off, avatar on, task cache left at its default off, user cache on.
        Assert.Equal((false, true, false, true), (saved.LogEnabled, saved.TransferAvatar, saved.CacheTasks, saved.CacheUsers));
        File.Delete(LogPath);
        // With logging off, Log.Write must not create the file.
        Log.Write("не пишется");
        Assert.False(File.Exists(LogPath));
        Log.Enabled = true;
        // A new form resets Log.Enabled from the saved settings, so the forced true turns back to
        // false.
        using (new MainForm()) Assert.False(Log.Enabled);

        // A user cache and a log are planted so that clearing has files to remove; the four
        // answers then press the clear button, Yes, and OK twice, in that order.
        CacheStorage.SaveUsers("http://127.0.0.1:1/cloud/rest/1/t", []);
        File.WriteAllText(LogPath, "журнал");
        Ui.Answer(("Очистить данные работы", null), ("Yes", null), ("OK", null), ("OK", null));
        Ui.Click(form, "Опции");

        Assert.False(Directory.Exists(Ui.SettingsFolder));
        Assert.False(File.Exists(LogPath));
        // After clearing, logging is back on and sync is off because the saved webhooks are gone.
        Assert.True(Log.Enabled);
        Assert.False(Ui.Find<Button>(form, "Синхронизировать").Enabled);
    });

    [Fact]
    public void AboutShowsTheVersionAndHelpListsTheScopes() => Ui.Run(() =>
    {
        using var form = OpenWithWebhooks();
        var texts = new List<string>();
        // Collects every string field of the dialog by reflection plus each control's text, so
        // text kept in a field counts as well as text on screen.
        void Read(Form window) => texts.AddRange(window.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(f => f.FieldType == typeof(string)).Select(f => (string?)f.GetValue(window) ?? "").Concat(Ui.All(window).Select(c => c.Text)));
        Ui.Answer(("OK", Read));
        Ui.Click(form, "About");
        Assert.Contains(texts, t => t.Contains("Версия: 1.0.0"));
        Ui.Answer(("OK", Read));
        Ui.Click(form, "Помощь");
        // This overload needs an element equal to the whole string, unlike the About check, which
        // looks for a substring.
        Assert.Contains("ПРАВА ВЕБХУКА", texts);
    });
}
