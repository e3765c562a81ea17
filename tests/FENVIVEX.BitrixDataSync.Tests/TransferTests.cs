// Тесты выгрузки в папку и загрузки из папки через ExportImportEngine против заглушки Битрикс24.
using System.Text.Json;
using System.Text.Json.Nodes;
using BitrixStub;

namespace FENVIVEX.BitrixDataSync.Tests;

public class TransferTests : IDisposable
{
    private readonly StubServer _stub = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder, which
    /// Dispose removes with all its contents.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenvivex-transfer-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = [];

    public TransferTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        _stub.Dispose();
        Directory.Delete(_folder, true);
    }

    private Task<List<BitrixUser>> CloudUsers(params int[] ids) => Portals.CloudUsers(_stub, ids);

    /// <summary>Выгрузка облака, как её запускает TransferControl; возвращает папку export_….</summary>
    private async Task<string> Export(List<BitrixUser> users, int? limit = null, bool avatars = false)
    {
        // Progress is ignored and the gate is never paused, so the export runs straight through.
        await ExportImportEngine.ExportAsync(new BitrixApiClient(_stub.Cloud.Webhook), _folder, _log.Add, _ => { }, default,
            users, limit, new WorkGate(), avatars, false);
        // Single fails unless exactly one export_ folder was made under the test folder.
        return Directory.GetDirectories(_folder, "export_*").Single();
    }

    /// <summary>
    /// userIds picks which users from data.json are imported.
    /// </summary>
    private Task Import(string folder, List<int> userIds, bool avatars = false)
        => ExportImportEngine.ImportAsync(new BitrixApiClient(_stub.Boxed.Webhook), folder, _log.Add, _ => { }, default,
            userIds, null, new WorkGate(), avatars);

    /// <summary>
    /// Reads a user folder's data.json back into ExportData for the assertions.
    /// </summary>
    private static ExportData Data(string userDir) => JsonSerializer.Deserialize<ExportData>(File.ReadAllText(Path.Combine(userDir, "data.json")))!;

    private static List<JsonObject> All(Portal portal, string name) => Portals.All(portal, name);

    [Fact]
    public async Task ExportWritesTasksFilesChatsPlanAndAvatarPerUser()
    {
        var root = await Export(await CloudUsers(1, 2), avatars: true);

        var anna = Path.Combine(root, "anna_example_com");
        var data = Data(anna);
        Assert.Equal(["Подготовить отчёт за квартал", "Общая задача"], data.Tasks.Select(t => t.Title));
        Assert.Equal(2, data.Tasks[0].Status);
        Assert.Equal(2, data.Tasks[0].Comments.Count);
        Assert.Equal(["План.txt", "Смета.txt"], data.Tasks[0].Files.Select(f => f.Name));
        // RelativePath is relative to the user folder, so joining the two reads the saved file.
        Assert.Equal("План работ на квартал.", File.ReadAllText(Path.Combine(anna, data.Tasks[0].Files[0].RelativePath)));
        Assert.Equal(["Общий проект", "Борис Иванов"], data.Chats.Select(c => c.Title));
        var chat = data.Chats[0];
        Assert.Equal(("Общий проект", 3), (chat.Title, chat.Messages.Count));
        Assert.Equal([1, 2, 3, 4], chat.ParticipantIds);
        // Not sorted, unlike the check above: the dialog lists partner 2 before user 1.
        Assert.Equal([2, 1], data.Chats[1].ParticipantIds);
        Assert.True(File.Exists(Path.Combine(anna, chat.HistoryFile)));
        // A participants text file is written for each chat, named from the chat id and the title
        // with underscores for spaces, with one "  id: name" line per member.
        Assert.Contains("  2: Борис Иванов", File.ReadAllText(Path.Combine(anna, "chats", "chat_10_Общий_проект_participants.txt")));
        Assert.Equal(["Новые", "В работе", "Готово"], data.Stages.Select(s => s.Title));
        // The avatar is stored as <folder name>.jpg and must equal cloud file 900 byte for byte.
        Assert.Equal(_stub.Cloud.Download(900), File.ReadAllBytes(Path.Combine(anna, "anna_example_com.jpg")));

        var boris = Data(Path.Combine(root, "boris_example_com"));
        Assert.Equal(["Проверить договор"], boris.Tasks.Select(t => t.Title));
        // Chats and plan go only with the webhook owner, so Boris's folder holds tasks alone.
        Assert.Empty(boris.Chats);
        Assert.Empty(boris.Stages);
    }

    [Fact]
    public async Task ImportOfAnExportCreatesTasksChatsPlanAndAvatarInThePortal()
    {
        var anna = Path.Combine(await Export(await CloudUsers(1), avatars: true), "anna_example_com");
        // Only cloud user 1 is imported, avatar included.
        await Import(anna, [1], avatars: true);

        var boxed = _stub.Boxed;
        var report = All(boxed, "tasks").Single(t => (string?)t["title"] == "Подготовить отчёт за квартал");
        Assert.Equal(2, (int)report["responsibleId"]!);
        Assert.Contains("**Файлы из выгрузки:**\nПлан.txt (0 КБ) — ", (string)report["description"]!);
        Assert.Contains("Смета.txt (0 КБ) — ", (string)report["description"]!);
        // Both exported comments are posted to the new task.
        Assert.Equal(2, All(boxed, "comments").Count(c => (int)c["TASK_ID"]! == (int)report["id"]!));

        // Last is used because the boxed portal already holds a chat with this title, and the
        // import adds another one.
        var chat = All(boxed, "chats").Last(c => (string?)c["title"] == "Общий проект");
        // В data.json только выгруженный пользователь: остальные участники достаются владельцу вебхука.
        Assert.Equal("Общий проект", (string)chat["title"]!);
        Assert.Equal([1, 2], chat["users"]!.AsArray().Select(u => (int)u!).OrderBy(u => u));
        // All three exported messages are posted into the new chat.
        Assert.Equal(3, All(boxed, "messages").Count(m => (int)m["chat_id"]! == (int)chat["id"]!));
        Assert.Contains("chat_10_Общий_проект.html", All(boxed, "disk").Select(o => (string)o["NAME"]!));
        // The existing "В работе" stays first, and all three exported stages follow it, the same
        // title included.
        Assert.Equal(["В работе", "Новые", "В работе", "Готово"], All(boxed, "stages").Select(s => (string)s["TITLE"]!));
        Assert.Equal(_stub.Cloud.Download(900), boxed.Download((int)All(boxed, "users").Single(u => (int)u["ID"]! == 2)["PHOTO"]!));
    }

    [Fact]
    public async Task TestExportTakesOneTaskWithFilesAndOneChat()
    {
        // A task without files inserted first and a second chat added last check that a limit of 1
        // takes the first task with files and the first chat.
        _stub.Cloud.State["tasks"]!.AsArray().Insert(0, new JsonObject { ["id"] = 9, ["title"] = "Без файлов", ["responsibleId"] = 1 });
        _stub.Cloud.State["chats"]!.AsArray().Add(new JsonObject { ["id"] = 13, ["title"] = "Второй чат", ["type"] = "chat", ["users"] = new JsonArray(1, 2) });
        var data = Data(Path.Combine(await Export(await CloudUsers(1), limit: 1), "anna_example_com"));

        Assert.Equal(["Подготовить отчёт за квартал"], data.Tasks.Select(t => t.Title));
        Assert.Equal(["Общий проект"], data.Chats.Select(c => c.Title));
    }

    private string WriteData(object data)
    {
        // Writes to _folder/data, so a "../" path in the file points at _folder itself.
        var dir = Directory.CreateDirectory(Path.Combine(_folder, "data")).FullName;
        File.WriteAllText(Path.Combine(dir, "data.json"), JsonSerializer.Serialize(data));
        return dir;
    }

    [Fact]
    public async Task ImportTakesOnlyChosenUsersAndFilesInsideTheFolder()
    {
        // Sits one level above the data folder, where the task file's "../outside.txt" leads.
        File.WriteAllText(Path.Combine(_folder, "outside.txt"), "вне папки");
        var dir = WriteData(new ExportData
        {
            PortalName = "Облако",
            Users = [new() { Id = 7, Name = "Анна", Email = "anna@example.com" }, new() { Id = 8, Name = "Борис", Email = "boris@example.com" }],
            Tasks =
            [
                new() { Title = "Задача Анны", ResponsibleId = 7, Files = [new() { Name = "вне.txt", RelativePath = "../outside.txt" }] },
                new() { Title = "Задача Бориса", ResponsibleId = 8 },
            ],
            Chats = [new() { Title = "Чат Бориса", Type = "chat", ParticipantIds = [8] }],
        });

        // Only user 7 is chosen, so Boris's task and chat are left out.
        await Import(dir, [7]);

        // "Общая задача" was already on the boxed portal; only Anna's task is added.
        Assert.Equal(["Общая задача", "Задача Анны"], All(_stub.Boxed, "tasks").Select(t => (string)t["title"]!));
        // Id 7 in the data becomes boxed id 2, the user that other tests treat as Anna, so the
        // responsible user follows the email, not the id.
        Assert.Equal(2, (int)All(_stub.Boxed, "tasks")[1]["responsibleId"]!);
        // The path that leaves the folder is reported as not found, and nothing is uploaded for
        // it.
        Assert.Contains("    ! Файл вне.txt: не найден в папке", _log);
        Assert.DoesNotContain("вне.txt", All(_stub.Boxed, "disk").Select(o => (string)o["NAME"]!));
        Assert.Equal(["Общий проект"], All(_stub.Boxed, "chats").Select(c => (string)c["title"]!));

        // Снятая галочка остаётся снятой, когда меняется строка поиска.
        Ui.Run(() =>
        {
            using var confirm = new ImportConfirmForm("Облако", "коробочный", [new() { Id = 7, Name = "Анна" }, new() { Id = 8, Name = "Борис" }]);
            confirm.Show();
            // Unchecks Борис, the second item.
            Ui.All(confirm).OfType<CheckedListBox>().Single().SetItemChecked(1, false);
            var search = Ui.All(confirm).OfType<TextBox>().Single();
            search.Text = "б";
            // Filtering and then clearing the search rebuilds the list; the selection must still
            // give only 7.
            search.Text = "";
            Assert.Equal([7], confirm.SelectedUserIds);
        });
    }

    [Fact]
    public async Task AFolderWithoutReadableDataJsonIsRefusedAndOffersAnotherFolder()
    {
        var empty = Directory.CreateDirectory(Path.Combine(_folder, "empty")).FullName;
        // LoadDataAll returns an empty result for a folder without data.json, while ImportAsync
        // throws with a readable message.
        Assert.Empty(ExportImportEngine.LoadDataAll(empty));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Import(empty, []));
        Assert.StartsWith("В выбранной папке нет файла data.json.", error.Message);

        // Now the file exists but is not valid JSON, which gives the second message.
        File.WriteAllText(Path.Combine(empty, "data.json"), "{ повреждён");
        Assert.Empty(ExportImportEngine.LoadDataAll(empty));
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => Import(empty, []));
        Assert.StartsWith("Не удалось прочитать файл: ", error.Message);

        // Файл без пользователей: кнопка «Открыть папку» возвращает к выбору папки.
        Ui.Run(() =>
        {
            using var confirm = new ImportConfirmForm("Облако", "коробочный", []);
            confirm.Show();
            Ui.Click(confirm, "Открыть папку");
            Assert.Equal(DialogResult.Retry, confirm.DialogResult);
        });
    }
}
