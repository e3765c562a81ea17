// Тесты страницы подключения, теста соединения и выбора пользователей против заглушки Битрикс24.
using BitrixStub;

namespace FENVIVEX.BitrixDataSync.Tests;

/// <summary>
/// xUnit makes a new instance per test, so each test gets its own stub on a free port with state
/// reloaded from the seed data; Dispose closes it.
/// </summary>
public class ConnectionTests : IDisposable
{
    private readonly StubServer _stub = new();

    public void Dispose() => _stub.Dispose();

    private static MainForm OpenMainForm()
    {
        var form = new MainForm();
        form.Show();
        return form;
    }

    [Fact]
    public void WebhooksAreSavedAcrossStartsAndSyncNeedsBoth()
        => Ui.Run(() =>
    {
        // With no saved settings the form starts without webhooks; the second form below shows
        // that the saved ones survive a restart.
        File.Delete(Path.Combine(Ui.SettingsFolder, "settings.json"));
        using (var form = OpenMainForm())
        {
            Ui.Click(form, "Облачный Битрикс24");
            Ui.Click(form, "Сохранить");
            Assert.Equal("Введите URL вебхука.", Ui.Find<Label>(form, "Введите URL вебхука.").Text);

            // The added trailing slash still counts as a duplicate and is gone when the form is
            // reopened, so the slash is dropped before the URL is compared and stored.
            Ui.All(form).OfType<TextBox>().First(t => t.Visible).Text = _stub.Cloud.Webhook + "/";
            Ui.Click(form, "Сохранить");
            Ui.Click(form, "Добавить как новый");
            Assert.True(Ui.Find<Label>(form, "Такой вебхук уже есть в списке.").Visible);
            Ui.Click(form, "← Назад");
            // Sync needs both webhooks: it is off with only the cloud one and on once the boxed
            // one is saved.
            Assert.False(Ui.Find<Button>(form, "Синхронизировать").Enabled);

            Ui.Click(form, "Коробочный Битрикс24");
            Ui.All(form).OfType<TextBox>().First(t => t.Visible).Text = _stub.Boxed.Webhook;
            Ui.Click(form, "Сохранить");
            Ui.Click(form, "← Назад");
            Assert.True(Ui.Find<Button>(form, "Синхронизировать").Enabled);
        }

        using (var form = OpenMainForm())
        {
            Assert.True(Ui.Find<Button>(form, "Синхронизировать").Enabled);
            Ui.Click(form, "Облачный Битрикс24");
            Assert.Equal(_stub.Cloud.Webhook, Ui.All(form).OfType<TextBox>().First(t => t.Visible).Text);
        }
    });

    private static string TestConnection(string webhook)
    {
        using var page = new SettingsControl(new CloudBoxSettings());
        page.Configure(PortalKind.Cloud);
        Ui.All(page).OfType<TextBox>().Single().Text = webhook;
        var button = Ui.Find<Button>(page, "Тест соединения");
        button.PerformClick();
        // Pump returns once the button is enabled again, so the label is read only after the click
        // has disabled the button and the check has finished.
        Ui.Pump(() => button.Enabled);
        return Ui.All(page).OfType<Label>().Last().Text;
    }

    [Fact]
    public void ConnectionTestReportsTheWebhookUserOrThePlainWordsError()
        => Ui.Run(() =>
    {
        Assert.Equal("Соединение успешно. Пользователь: Анна Смирнова <anna@example.com> (ID 1, anna@example.com).\nДоступ к задачам есть (пример ID 1).",
            TestConnection(_stub.Cloud.Webhook));
        // A wrong token makes Portal.Call answer 401 NO_AUTH_FOUND, which the page shows as this
        // message.
        Assert.Equal("Ошибка: Неверный вебхук или срок действия токена истёк. Проверьте URL вебхука.",
            TestConnection(_stub.Cloud.Webhook.Replace("cloud0token", "wrong")));
    });

    private static UserSelectControl LoadUsers(CloudBoxSettings settings, string webhook)
    {
        var picker = new UserSelectControl(settings);
        picker.Configure(webhook, "Выбор пользователей", "");
        var load = picker.LoadAsync(false);
        Ui.Pump(() => load.IsCompleted);
        return picker;
    }

    [Fact]
    public void UserPickerLoadsEveryPageChecksTheWebhookUserAndPassesTheChoiceOn()
        => Ui.Run(() =>
    {
        using var picker = LoadUsers(new CloudBoxSettings(), _stub.Cloud.Webhook);
        var list = Ui.All(picker).OfType<CheckedListBox>().Single();
        // The 55 users exceed the 50-item page: start 0 gives 50 users and next 50, and start 50
        // gives the last 5 and no next, since 100 is not below 55.
        Assert.Equal(55, list.Items.Count);
        Assert.Equal(["Анна Смирнова <anna@example.com>"], list.CheckedItems.Cast<object>().Select(u => u.ToString()));

        List<BitrixUser>? chosen = null;
        picker.UsersSelected += users => chosen = users;
        Ui.All(picker).OfType<TextBox>().Single().Text = "петров";
        Assert.Equal(["Вера Петрова <vera@example.com>"], list.Items.Cast<object>().Select(u => u.ToString()));
        Ui.Find<CheckBox>(picker, "Выбрать всех").Checked = true;
        Ui.Click(picker, "Далее →");
        // The filter hid checked user 1, yet that user stays chosen beside user 3, the only
        // visible match that select-all checked.
        Assert.Equal([1, 3], chosen!.Select(u => u.Id).OrderBy(id => id));
    });

    [Fact]
    public void UserCacheIsReusedOnlyWhenTheOptionIsOn()
        => Ui.Run(() =>
    {
        LoadUsers(new CloudBoxSettings(), _stub.Cloud.Webhook).Dispose();
        // ACTIVE true reads as 1 through Portal.I, so an active-only filter still keeps user 99.
        _stub.Cloud.State["users"]!.AsArray().Add(new System.Text.Json.Nodes.JsonObject { ["ID"] = 99, ["NAME"] = "Новый", ["ACTIVE"] = true });

        using var cached = LoadUsers(new CloudBoxSettings { CacheUsers = true }, _stub.Cloud.Webhook);
        // A count of 55 shows that the cached load skipped the stub and missed user 99; the plain
        // load sees 56.
        Assert.Equal(55, Ui.All(cached).OfType<CheckedListBox>().Single().Items.Count);
        using var fresh = LoadUsers(new CloudBoxSettings(), _stub.Cloud.Webhook);
        Assert.Equal(56, Ui.All(fresh).OfType<CheckedListBox>().Single().Items.Count);
    });
}
