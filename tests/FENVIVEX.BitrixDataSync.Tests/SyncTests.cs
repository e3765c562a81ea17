// Тесты синхронизации облако → коробка через SyncEngine.RunAsync против заглушки Битрикс24.
using System.Text.Json.Nodes;
using BitrixStub;

namespace FENVIVEX.BitrixDataSync.Tests;

public class SyncTests : IDisposable
{
    private readonly StubServer _stub = new();
    /// <summary>
    /// Every line SyncEngine reports lands here through _log.Add; tests assert on exact lines, and
    /// Dispose reads the "  Сохранено: " ones to delete files written outside the stub.
    /// </summary>
    private readonly List<string> _log = [];

    public void Dispose()
    {
        // Файлы истории, которые синхронизация сохранила в «Документах».
        foreach (var line in _log.Where(l => l.StartsWith("  Сохранено: ")))
            File.Delete(line.Substring("  Сохранено: ".Length));
        _stub.Dispose();
    }

    /// <summary>
    /// Builds a new settings object on each access, pointing the cloud and boxed webhooks at the
    /// two portals of the same stub.
    /// </summary>
    private CloudBoxSettings Settings => new() { CloudWebhook = _stub.Cloud.Webhook, BoxedWebhook = _stub.Boxed.Webhook };

    private Task<List<BitrixUser>> CloudUsers(params int[] ids) => Portals.CloudUsers(_stub, ids);

    /// <summary>
    /// Positional wrapper over SyncEngine.RunAsync: confirm is asked about users, gate can pause
    /// the run, and avatar turns on the photo copy checked in the first test.
    /// </summary>
    private Task Run(SyncOptions options, List<BitrixUser> users, Func<BitrixUser, bool>? confirm = null, WorkGate? gate = null,
        bool avatar = false, CancellationToken ct = default)
        => SyncEngine.RunAsync(Settings, users, options, _log.Add, ct, confirm, gate, avatar);

    private static List<JsonObject> All(Portal portal, string name) => Portals.All(portal, name);

    /// <summary>
    /// Single also asserts that exactly one task on the portal carries the title, so a missing or
    /// doubled title fails the test here.
    /// </summary>
    private static JsonObject Task(Portal portal, string title) => All(portal, "tasks").Single(t => (string?)t["title"] == title);

    /// <summary>
    /// A comment belongs to a task when its TASK_ID equals the task's id; texts come out in stored
    /// order, which the assertions compare.
    /// </summary>
    private static IEnumerable<string> Comments(Portal portal, JsonObject task)
        => All(portal, "comments").Where(c => (int)c["TASK_ID"]! == (int)task["id"]!).Select(c => (string)c["POST_MESSAGE"]!);

    private static List<string> Titles(Portal portal, string name, string key)
        => All(portal, name).Select(x => (string)x[key]!).ToList();

    [Fact]
    public async Task SyncCarriesTasksChatsHistoryPlanAndAvatarToTheBoxedPortal()
    {
        // Файл в личном диалоге и групповой чат с тем же id, что у собеседника диалога (2).
        _stub.Cloud.State["messages"]![3]!["files"] = new JsonArray(503);
        // The expected boxed members of this chat are 1, 2 and 4, not the cloud ids 1 and 3, so
        // member ids are not copied as they are.
        _stub.Cloud.State["chats"]!.AsArray().Add(new JsonObject { ["id"] = 2, ["title"] = "Чат номер два", ["type"] = "chat", ["users"] = new JsonArray(1, 3) });
        var options = new SyncOptions { SyncChat = true, SyncChatHistory = true, SyncMyPlan = true, Mode = SyncMode.Merge };
        await Run(options, await CloudUsers(1, 2), avatar: true);

        var boxed = _stub.Boxed;
        var report = Task(boxed, "Подготовить отчёт за квартал");
        Assert.Equal(2, (int)report["responsibleId"]!);
        Assert.Equal(2, (int)report["priority"]!);
        Assert.Equal("2026-12-25T18:00:00+03:00", (string?)report["deadline"]);
        // The description gains a note naming the author and the responsible user with their
        // emails.
        Assert.Contains("[Перенесено из облачного Битрикс24. Автор: Борис Иванов <boris@example.com>. Ответственный: Анна Смирнова <anna@example.com>.]",
            (string)report["description"]!);
        // Each comment is reposted with a bold header of author, email and original time, then a
        // newline and the text; both comments keep their cloud order.
        Assert.Equal(["**Борис Иванов <boris@example.com> (2026-11-02T10:00:00+03:00)**\nНачните с выручки по регионам.",
            "**Анна Смирнова <anna@example.com> (2026-11-03T11:30:00+03:00)**\nЧерновик готов, см. вложение."], Comments(boxed, report));
        Assert.Equal(3, (int)Task(boxed, "Проверить договор")["responsibleId"]!);

        // Групповой чат с тем же названием дополнен участниками, личный диалог стал групповым чатом.
        var common = All(boxed, "chats").Single(c => (string?)c["title"] == "Общий проект");
        Assert.Equal([1, 2, 3, 4], common["users"]!.AsArray().Select(u => (int)u!).OrderBy(u => u));
        var dialog = All(boxed, "chats").Single(c => (string?)c["title"] == "Борис Иванов");
        Assert.Equal("chat", (string?)dialog["type"]);
        Assert.Equal([1, 2, 3], dialog["users"]!.AsArray().Select(u => (int)u!).OrderBy(u => u));
        // This chat, whose id equals the dialog partner's id 2, still ends up as a chat of its own
        // next to the dialog.
        Assert.Equal([1, 2, 4], All(boxed, "chats").Single(c => (string?)c["title"] == "Чат номер два")["users"]!.AsArray().Select(u => (int)u!).OrderBy(u => u));

        var historyFolder = All(boxed, "disk").Single(o => (string?)o["NAME"] == "История чатов");
        // Single on PARENT_ID also checks that the history folder holds exactly one file.
        var history = All(boxed, "disk").Single(o => (int)o["PARENT_ID"]! == (int)historyFolder["ID"]!);
        Assert.StartsWith("chat_2_", (string)history["NAME"]!);
        var html = System.Text.Encoding.UTF8.GetString(_stub.Boxed.Download((int)history["ID"]!)!);
        // The text is decoded first because the HTML may hold it entity-encoded; the attachment
        // counter below is searched in the raw HTML.
        Assert.Contains("Анна, созвонимся?", System.Net.WebUtility.HtmlDecode(html));
        Assert.Contains("[вложенных файлов: 1]", html);
        var saved = _log.Single(l => l.StartsWith("  Сохранено: ")).Substring("  Сохранено: ".Length);
        Assert.Equal(html, File.ReadAllText(saved));

        // The boxed portal already has "В работе", as the test that skips the plan shows; merge
        // keeps that stage first and appends the other two.
        Assert.Equal([("В работе", 100), ("Новые", 100), ("Готово", 300)], All(boxed, "stages").Select(s => ((string)s["TITLE"]!, (int)s["SORT"]!)));
        var anna = All(boxed, "users").Single(u => (int)u["ID"]! == 2);
        // Compares the bytes of cloud file 900 with the file that boxed user 2's PHOTO field
        // points to.
        Assert.Equal(_stub.Cloud.Download(900), _stub.Boxed.Download((int)anna["PHOTO"]!));
        Assert.Contains("Готово. Задач перенесено: 3, ошибок: 0.", _log);
    }

    [Fact]
    public async Task MergeUpdatesTheSameTitleAndReplaceRecreatesIt()
    {
        var options = new SyncOptions { SyncChat = true, SyncMyPlan = true, Mode = SyncMode.Merge };
        var anna = await CloudUsers(1);
        await Run(options, anna);
        // Id 1 shows that the existing boxed task with this title was updated rather than a new
        // one created.
        Assert.Equal(1, (int)Task(_stub.Boxed, "Общая задача")["id"]!);
        Assert.Equal(["Общий проект", "Борис Иванов"], Titles(_stub.Boxed, "chats", "title"));
        Assert.Equal(["В работе", "Новые", "Готово"], Titles(_stub.Boxed, "stages", "TITLE"));

        // Вторая задача и второй чат с теми же названиями не удаляют созданные в этом же запуске.
        using var other = new StubServer();
        // A second stub gives fresh portals; cloud task 8 repeats the title of a task that this
        // run also creates.
        other.Cloud.State["tasks"]!.AsArray().Add(new JsonObject { ["id"] = 8, ["title"] = "Общая задача", ["responsibleId"] = 1 });
        other.Cloud.State["chats"]!.AsArray().Add(new JsonObject { ["id"] = 13, ["title"] = "Общий проект", ["type"] = "chat", ["users"] = new JsonArray(1, 2) });
        await SyncEngine.RunAsync(new CloudBoxSettings { CloudWebhook = other.Cloud.Webhook, BoxedWebhook = other.Boxed.Webhook },
            anna, new SyncOptions { SyncChat = true, SyncMyPlan = true, Mode = SyncMode.Replace }, _log.Add, default);
        // Both same-titled cloud tasks are created with ids other than 1.
        Assert.Equal(2, All(other.Boxed, "tasks").Count(t => (string?)t["title"] == "Общая задача" && (int)t["id"]! != 1));
        // Only chat 20 gets entries in its hidden list, while the next check still counts three
        // chats with the title.
        Assert.Equal([20], All(other.Boxed, "chats").Where(c => c["hidden"]!.AsArray().Count > 0).Select(c => (int)c["id"]!));
        Assert.Equal(3, All(other.Boxed, "chats").Count(c => (string?)c["title"] == "Общий проект"));
        // Under Replace the stages come in cloud order by SORT, and the boxed stage 31 no longer
        // exists.
        Assert.Equal(["Новые", "В работе", "Готово"], All(other.Boxed, "stages").OrderBy(s => (int)s["SORT"]!).Select(s => (string)s["TITLE"]!));
        Assert.DoesNotContain(31, All(other.Boxed, "stages").Select(s => (int)s["ID"]!));
    }

    [Fact]
    public async Task FilesGoToTheExistingFolderAndAreLinkedInTheTask()
    {
        // Папка «Перенесённые файлы» уже есть в корне диска коробки, на второй странице его содержимого.
        var disk = _stub.Boxed.State["disk"]!.AsArray();
        disk.Add(new JsonObject { ["ID"] = 5000, ["NAME"] = "Мой диск", ["TYPE"] = "root", ["OWNER"] = 1, ["PARENT_ID"] = 0 });
        for (var i = 1; i <= 60; i++) disk.Add(new JsonObject { ["ID"] = 5000 + i, ["NAME"] = $"Файл {i}.txt", ["TYPE"] = "file", ["PARENT_ID"] = 5000, ["CONTENT"] = "" });
        disk.Add(new JsonObject { ["ID"] = 5100, ["NAME"] = "Перенесённые файлы", ["TYPE"] = "folder", ["PARENT_ID"] = 5000 });
        var anna = await CloudUsers(1);
        await Run(new SyncOptions { SyncFiles = true }, anna);
        Assert.Contains("**Файлы из облака:**\nПлан.txt (0 КБ) — ", (string)Task(_stub.Boxed, "Подготовить отчёт за квартал")["description"]!);
        // Повторное слияние узнаёт прикреплённый к задаче файл и не загружает его второй раз.
        await Run(new SyncOptions { SyncFiles = true }, anna);

        Assert.Single(All(_stub.Boxed, "disk"), o => (string?)o["NAME"] == "Перенесённые файлы");
        var plan = All(_stub.Boxed, "disk").Single(o => (string?)o["NAME"] == "План.txt");
        // The file sits in the existing folder 5100, and the Single checks above show that neither
        // the folder nor the file was made twice.
        Assert.Equal(5100, (int)plan["PARENT_ID"]!);
    }

    [Fact]
    public async Task AUserWhoseEmailTheBoxedPortalLacksIsAskedAbout()
    {
        var gleb = await CloudUsers(4);
        var asked = new List<string>();
        // Returning false skips the user; asked records each email the engine asks about.
        await Run(new SyncOptions(), gleb, u => { asked.Add(u.Email); return false; });
        Assert.Equal(["gleb@cloud-only.example"], asked);
        Assert.DoesNotContain("Задача Глеба", Titles(_stub.Boxed, "tasks", "title"));

        await Run(new SyncOptions(), gleb, _ => true);
        // Once confirmed, the task goes to boxed user 1, the id that the log in another test names
        // as the webhook owner.
        Assert.Equal(1, (int)Task(_stub.Boxed, "Задача Глеба")["responsibleId"]!);
    }

    [Fact]
    public async Task ASecondRunAddsNoCommentTwice()
    {
        var anna = await CloudUsers(1);
        await Run(new SyncOptions(), anna);
        await Run(new SyncOptions(), anna);

        Assert.Single(Comments(_stub.Boxed, Task(_stub.Boxed, "Общая задача")));
        // After two runs the counts match a single run, so the second run reposts nothing.
        Assert.Equal(2, Comments(_stub.Boxed, Task(_stub.Boxed, "Подготовить отчёт за квартал")).Count());
    }

    [Fact]
    public async Task ChatsAndPlanAreCarriedOnlyForTheWebhookUser()
    {
        // Cloud user 2 is not the webhook owner, so chats and plan are skipped for that user.
        await Run(new SyncOptions { SyncChat = true, SyncMyPlan = true }, await CloudUsers(2));

        Assert.Equal(["Общий проект"], Titles(_stub.Boxed, "chats", "title"));
        Assert.Equal(["В работе"], Titles(_stub.Boxed, "stages", "TITLE"));
        Assert.Contains("  Чаты: пропущены — вебхук показывает чаты только владельца (ID 1).", _log);
    }

    [Fact]
    public async Task ARunLeftByBackDoesNotTakeAwayTheStopOfTheNextRun()
    {
        var anna = await CloudUsers(1);
        Ui.Run(() =>
        {
            using var host = new Form();
            var page = new SyncControl(Settings);
            host.Controls.Add(page);
            host.Show();
            var log = page.Controls.OfType<TextBox>().Single();
            page.SetContext(anna, false);
            Ui.Find<CheckBox>(page, "Перенести колонки «Мой план» (стадии текущего пользователя)").Checked = false;
            Ui.Click(page, "Запустить синхронизацию");
            // «← Назад» и снова на страницу синхронизации, пока первый запуск ещё идёт.
            page.SetContext(anna, false);
            Ui.Find<RadioButton>(page, "Задачи + Чат").Checked = true;
            Ui.Click(page, "Запустить синхронизацию");

            // Waits for a run's finish line; Stop must then still cancel the other run, and Pump
            // throws after 60 s if the cancel message never comes.
            Ui.Pump(() => log.Text.Contains("Готово. Задач перенесено: 2"));
            Ui.Click(page, "Остановить");
            Ui.Pump(() => log.Text.Contains("Синхронизация отменена пользователем."));
        });
    }

    [Fact]
    public async Task StopWhilePausedEndsTheRunBeforeAnyTaskIsWritten()
    {
        var gate = new WorkGate();
        // Paused before the start; the loop below waits until the run has logged the boxed task
        // count, then cancels.
        gate.Pause();
        using var cts = new CancellationTokenSource();
        var run = Run(new SyncOptions(), await CloudUsers(1), gate: gate, ct: cts.Token);
        while (!_log.Contains("Задач в коробке: 1.")) await System.Threading.Tasks.Task.Delay(50);
        cts.Cancel();

        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(["Общая задача"], Titles(_stub.Boxed, "tasks", "title"));
    }
}
