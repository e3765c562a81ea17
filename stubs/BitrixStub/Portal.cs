/*
 * Answers each REST call from JSON arrays held in State. Call checks the token and user id, then
 * Invoke picks a branch by method name and reads or edits those arrays. The answer is wrapped as
 * result, or as error and error_description with status 400, 401 or 404. Call and Download share
 * one lock, so calls run one at a time. List methods return 50 items a page, with total and next.
 */
using System.Text.Json.Nodes;

namespace BitrixStub;

/// <summary>
/// Заглушка (stand-in) одного портала Битрикс24: данные из файла начальных данных (cloud.json или
/// boxed.json) живут в памяти, и что записал один вызов, читает следующий. Отвечает только на те
/// методы REST, которые вызывает программа, в том виде, который читают её разборщики.
/// </summary>
public sealed class Portal
{
    private const int PageSize = 50;
    private readonly object _sync = new();
    private readonly string _baseUrl;
    private int _nextId = 1000;

    /// <summary>Состояние портала: users, tasks, comments, stages, chats, messages, disk, attached.</summary>
    public JsonObject State { get; }

    public string Webhook => $"{_baseUrl}/rest/{State["webhookUser"]}/{State["token"]}";

    private Portal(string baseUrl, JsonObject state)
    {
        _baseUrl = baseUrl;
        State = state;
    }

    public static Portal Load(string name, string root)
    {
        using var stream = typeof(Portal).Assembly.GetManifestResourceStream(name + ".json")!;
        return new Portal(root + "/" + name, JsonNode.Parse(stream)!.AsObject());
    }

    private JsonArray Arr(string name) => State[name]!.AsArray();

    private static int I(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<bool>(out var b)) return b ? 1 : 0;
        return v.TryGetValue<string>(out var s) && int.TryParse(s, out var j) ? j : 0;
    }

    private static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";

    private static JsonObject? Find(JsonArray list, string key, int id) => list.FirstOrDefault(x => I(x![key]) == id)?.AsObject();

    /// <summary>
    /// One counter numbers tasks, comments, stages, chats, messages, files and attachments alike,
    /// starting at 1001, whereas Bitrix24 numbers each kind of object on its own.
    /// </summary>
    private int NewId() => ++_nextId;

    private static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

    private string DownloadUrl(int fileId) => $"{_baseUrl}/download/{fileId}";

    public byte[]? Download(int fileId)
    {
        lock (_sync)
        {
            var file = Find(Arr("disk"), "ID", fileId);
            return file == null || S(file["TYPE"]) != "file" ? null : Convert.FromBase64String(S(file["CONTENT"]));
        }
    }

    private sealed class RestError(string code, string description) : Exception(description)
    {
        public string Code { get; } = code;
    }

    /// <summary>Один вызов REST от имени пользователя вебхука; ошибки — в форме Битрикс24.</summary>
    public (int Status, JsonNode Body) Call(int userId, string token, string method, JsonObject p)
    {
        lock (_sync)
        {
            if (token != S(State["token"]) || userId != I(State["webhookUser"]))
                return Error(401, "NO_AUTH_FOUND", "Wrong authorization data");
            try
            {
                var answer = Invoke(userId, method, p);
                if (answer == null) return Error(404, "ERROR_METHOD_NOT_FOUND", "Method not found!");
                // Only start is set, and always to 0, whereas Bitrix24 fills this block with real
                // timings such as start, finish and duration.
                answer["time"] = new JsonObject { ["start"] = 0 };
                return (200, answer);
            }
            catch (RestError e)
            {
                return Error(400, e.Code, e.Message);
            }
        }
    }

    private static (int, JsonNode) Error(int status, string code, string description)
        => (status, new JsonObject { ["error"] = code, ["error_description"] = description });

    private static JsonObject Result(JsonNode? result) => new() { ["result"] = result };

    /// <summary>Страница списка: result, total и next, как у Битрикс24.</summary>
    private static JsonObject Page(IEnumerable<JsonNode> all, int start, Func<JsonArray, JsonNode> wrap)
    {
        var list = all.ToList();
        var answer = Result(wrap(new JsonArray(list.Skip(start).Take(PageSize).ToArray())));
        answer["total"] = list.Count;
        if (start + PageSize < list.Count) answer["next"] = start + PageSize;
        return answer;
    }

    private JsonObject? Invoke(int me, string method, JsonObject p)
    {
        switch (method)
        {
            case "user.current":
                return Result(UserJson(Find(Arr("users"), "ID", me)!));
            case "user.get":
            {
                var filter = p["filter"] as JsonObject;
                // Only the ID and ACTIVE filter keys are applied and any other key is ignored,
                // while Bitrix24's user.get also filters on other user fields.
                var users = Arr("users").Select(u => u!.AsObject())
                    .Where(u => filter?["ID"] == null || I(u["ID"]) == I(filter["ID"]))
                    .Where(u => filter?["ACTIVE"] == null || I(u["ACTIVE"]) == I(filter["ACTIVE"]));
                return Page(users.Select(UserJson), I(p["start"]), page => page);
            }
            case "user.update":
            {
                var user = Find(Arr("users"), "ID", I(p["ID"])) ?? throw new RestError("ERROR_NOT_FOUND", "User not found");
                if (p["PERSONAL_PHOTO"] is JsonArray photo)
                    user["PHOTO"] = AddFile(0, S(photo[0]), S(photo[1]));
                return Result(true);
            }

            case "tasks.task.list":
            {
                // Only RESPONSIBLE_ID is honoured; other filter keys and any order parameter are
                // ignored, unlike Bitrix24's tasks.task.list, which applies them.
                var ids = p["filter"]?["RESPONSIBLE_ID"] switch
                {
                    null => null,
                    JsonArray a => a.Select(I).ToList(),
                    var one => new List<int> { I(one) },
                };
                var tasks = Arr("tasks").Where(t => ids == null || ids.Contains(I(t!["responsibleId"])));
                return Page(tasks.Select(t => Selected(t!, p["select"])), I(p["start"]), page => new JsonObject { ["tasks"] = page });
            }
            case "tasks.task.get":
                return Result(new JsonObject { ["task"] = Selected(Task(p["taskId"]), p["select"]) });
            case "tasks.task.add":
            {
                var task = new JsonObject
                {
                    ["id"] = NewId(), ["title"] = "", ["description"] = "", ["responsibleId"] = me, ["createdBy"] = me,
                    ["deadline"] = null, ["priority"] = 1, ["realStatus"] = 2, ["ufTaskWebdavFiles"] = new JsonArray(),
                };
                SetTaskFields(task, p["fields"]);
                Arr("tasks").Add(task);
                return Result(new JsonObject { ["task"] = task.DeepClone() });
            }
            case "tasks.task.update":
            {
                var task = Task(p["taskId"]);
                SetTaskFields(task, p["fields"]);
                return Result(new JsonObject { ["task"] = task.DeepClone() });
            }
            case "tasks.task.files.attach":
            {
                var id = NewId();
                Arr("attached").Add(new JsonObject { ["ID"] = id, ["OBJECT_ID"] = I(p["fileId"]) });
                (Task(p["taskId"])["ufTaskWebdavFiles"] ??= new JsonArray()).AsArray().Add(id);
                return Result(new JsonObject { ["attachmentId"] = id });
            }
            case "tasks.task.delete":
            {
                var task = Task(p["taskId"]);
                Arr("tasks").Remove(task);
                foreach (var c in Arr("comments").Where(c => I(c!["TASK_ID"]) == I(task["id"])).ToList()) Arr("comments").Remove(c);
                return Result(new JsonObject { ["task"] = true });
            }

            case "task.commentitem.getlist":
            {
                var taskId = I(Task(p["TASKID"])["id"]);
                return Result(new JsonArray(Arr("comments").Where(c => I(c!["TASK_ID"]) == taskId).Select(c => c!.DeepClone()).ToArray()));
            }
            case "task.commentitem.add":
            {
                var id = NewId();
                Arr("comments").Add(new JsonObject
                {
                    ["ID"] = id, ["TASK_ID"] = I(Task(p["TASKID"])["id"]), ["AUTHOR_ID"] = me,
                    ["POST_DATE"] = Now(), ["POST_MESSAGE"] = S(p["FIELDS"]?["POST_MESSAGE"]),
                });
                return Result(id);
            }

            // «Мой план»: entityId 0 — колонки пользователя вебхука.
            case "task.stages.get":
            {
                var owner = I(p["entityId"]) == 0 ? me : I(p["entityId"]);
                var stages = new JsonObject();
                foreach (var s in Arr("stages").Where(s => I(s!["OWNER"]) == owner).OrderBy(s => I(s!["SORT"])))
                    stages[S(s!["ID"])] = s.DeepClone();
                return Result(stages);
            }
            case "task.stages.add":
            {
                var fields = p["fields"] ?? new JsonObject();
                var owner = I(fields["entityId"]) == 0 ? me : I(fields["entityId"]);
                var own = Arr("stages").Where(s => I(s!["OWNER"]) == owner).ToList();
                var id = NewId();
                Arr("stages").Add(new JsonObject
                {
                    ["ID"] = id, ["TITLE"] = S(fields["TITLE"]), ["COLOR"] = S(fields["COLOR"]), ["OWNER"] = owner,
                    ["SORT"] = fields["SORT"] != null ? I(fields["SORT"]) : own.Select(s => I(s!["SORT"])).DefaultIfEmpty(0).Max() + 100,
                });
                return Result(id);
            }
            case "task.stages.delete":
                Arr("stages").Remove(Find(Arr("stages"), "ID", I(p["id"])) ?? throw new RestError("ERROR_NOT_FOUND", "Stage not found"));
                return Result(true);

            case "im.recent.list":
            {
                var items = Arr("chats").Select(c => c!.AsObject())
                    .Where(c => Ids(c["users"]).Contains(me) && !Ids(c["hidden"]).Contains(me))
                    .Select(c => RecentItem(c, me)).ToList();
                var offset = I(p["OFFSET"]);
                var limit = p["LIMIT"] != null ? I(p["LIMIT"]) : PageSize;
                return Result(new JsonObject
                {
                    ["items"] = new JsonArray(items.Skip(offset).Take(limit).ToArray<JsonNode?>()),
                    ["hasMore"] = offset + limit < items.Count,
                });
            }
            case "im.chat.user.list":
                return Result(Chat(I(p["CHAT_ID"]))["users"]!.DeepClone());
            case "im.chat.add":
            {
                var id = NewId();
                var type = S(p["TYPE"]).ToLowerInvariant();
                Arr("chats").Add(new JsonObject
                {
                    ["id"] = id, ["title"] = S(p["TITLE"]), ["type"] = type.Length > 0 ? type : "chat",
                    ["entity_type"] = S(p["ENTITY_TYPE"]), ["entity_id"] = S(p["ENTITY_ID"]),
                    ["users"] = new JsonArray(me), ["hidden"] = new JsonArray(),
                });
                return Result(id);
            }
            case "im.chat.user.add":
            {
                var users = Chat(I(p["CHAT_ID"]))["users"]!.AsArray();
                foreach (var u in Ids(p["users"]).Where(u => !Ids(users).Contains(u))) users.Add(u);
                return Result(true);
            }
            case "im.message.add":
            {
                var id = NewId();
                Arr("messages").Add(new JsonObject
                {
                    ["id"] = id, ["chat_id"] = I(DialogChat(S(p["DIALOG_ID"]), me)["id"]), ["author_id"] = me,
                    ["date"] = Now(), ["text"] = S(p["MESSAGE"]), ["files"] = new JsonArray(),
                });
                return Result(id);
            }
            case "im.recent.hide":
                DialogChat(S(p["DIALOG_ID"]), me)["hidden"]!.AsArray().Add(me);
                return Result(true);
            case "im.dialog.messages.get":
            {
                var chatId = I(DialogChat(S(p["DIALOG_ID"]), me)["id"]);
                var lastId = I(p["LAST_ID"]);
                var page = Arr("messages").Select(m => m!.AsObject())
                    .Where(m => I(m["chat_id"]) == chatId && (lastId == 0 || I(m["id"]) < lastId))
                    .OrderByDescending(m => I(m["id"])).Take(p["LIMIT"] != null ? I(p["LIMIT"]) : PageSize).ToList();
                var files = page.SelectMany(m => Ids(m["files"])).Distinct().Select(f => Find(Arr("disk"), "ID", f)!)
                    .Select(f => (JsonNode?)new JsonObject
                    {
                        ["id"] = I(f["ID"]), ["chatId"] = chatId, ["name"] = S(f["NAME"]), ["urlDownload"] = DownloadUrl(I(f["ID"])),
                    }).ToArray();
                return Result(new JsonObject
                {
                    ["chat_id"] = chatId,
                    ["messages"] = new JsonArray(page.Select(m => (JsonNode?)m.DeepClone()).ToArray()),
                    ["files"] = new JsonArray(files),
                });
            }

            case "disk.storage.getList":
                // Always gives a single storage, the webhook user's own drive, whereas Bitrix24
                // lists every storage the user can reach, such as group and common drives.
                return Result(new JsonArray(new JsonObject
                {
                    ["ID"] = me, ["NAME"] = "Мой диск", ["ENTITY_TYPE"] = "user", ["ENTITY_ID"] = me.ToString(),
                    ["ROOT_OBJECT_ID"] = Root(me),
                }));
            case "disk.folder.getChildren":
            {
                var folderId = I(p["id"]);
                return Page(Arr("disk").Where(o => I(o!["PARENT_ID"]) == folderId).Select(o => (JsonNode)FileJson(o!.AsObject())), I(p["start"]), page => page);
            }
            case "disk.folder.addSubFolder":
            {
                var id = NewId();
                Arr("disk").Add(new JsonObject
                {
                    ["ID"] = id, ["NAME"] = S(p["data"]?["NAME"]), ["TYPE"] = "folder", ["PARENT_ID"] = I(p["rootObjectId"] ?? p["id"]),
                });
                return Result(id);
            }
            case "disk.folder.uploadFile":
            {
                var content = p["fileContent"]!.AsArray();
                var name = p["data"]?["NAME"] != null ? S(p["data"]!["NAME"]) : S(content[0]);
                return Result(FileJson(Find(Arr("disk"), "ID", AddFile(I(p["id"]), name, S(content[1])))!));
            }
            case "disk.file.get":
                return Result(FileJson(Find(Arr("disk"), "ID", I(p["id"])) ?? throw new RestError("ERROR_NOT_FOUND", "File not found")));
            case "disk.attachedObject.get":
            {
                var attached = Find(Arr("attached"), "ID", I(p["id"])) ?? throw new RestError("ERROR_NOT_FOUND", "Attached object not found");
                var file = FileJson(Find(Arr("disk"), "ID", I(attached["OBJECT_ID"]))!);
                file["ID"] = I(attached["ID"]);
                file["OBJECT_ID"] = I(attached["OBJECT_ID"]);
                return Result(file);
            }
        }
        return null;
    }

    private JsonObject UserJson(JsonObject u) => new()
    {
        ["ID"] = S(u["ID"]), ["ACTIVE"] = I(u["ACTIVE"]) == 1,
        ["NAME"] = S(u["NAME"]), ["LAST_NAME"] = S(u["LAST_NAME"]), ["EMAIL"] = S(u["EMAIL"]),
        ["PERSONAL_PHOTO"] = u["PHOTO"] != null ? DownloadUrl(I(u["PHOTO"])) : null,
    };

    private JsonObject Task(JsonNode? taskId)
        => Find(Arr("tasks"), "id", I(taskId)) ?? throw new RestError("ERROR_CORE", "Задача не найдена или недоступна");

    // Поля tasks.task.add/update приходят в верхнем регистре, хранятся как в ответе tasks.task.list.
    private static readonly Dictionary<string, string> TaskFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TITLE"] = "title", ["DESCRIPTION"] = "description", ["RESPONSIBLE_ID"] = "responsibleId",
        ["PRIORITY"] = "priority", ["DEADLINE"] = "deadline",
    };

    private static void SetTaskFields(JsonObject task, JsonNode? fields)
    {
        if (fields is not JsonObject f) return;
        foreach (var pair in f)
            if (TaskFields.TryGetValue(pair.Key, out var key))
                task[key] = pair.Value?.DeepClone();
    }

    /// <summary>Как Битрикс24, отдаёт только поля из select: REAL_STATUS — realStatus, UF_TASK_WEBDAV_FILES — ufTaskWebdavFiles.</summary>
    private static JsonObject Selected(JsonNode task, JsonNode? select)
    {
        var keys = (select as JsonArray ?? []).Select(n => string.Concat(S(n).ToLowerInvariant().Split('_').Select((w, i) => i == 0 || w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1)))).ToList();
        var answer = new JsonObject();
        foreach (var pair in task.AsObject())
            if (select == null || keys.Contains(pair.Key)) answer[pair.Key] = pair.Value?.DeepClone();
        return answer;
    }

    private static List<int> Ids(JsonNode? list) => list is JsonArray a ? a.Select(I).ToList() : [];

    private JsonObject Chat(int id) => Find(Arr("chats"), "id", id) ?? throw new RestError("ACCESS_DENIED", "Chat not found");

    /// <summary>DIALOG_ID «chatN» — групповой чат, число — личный диалог с этим пользователем.</summary>
    private JsonObject DialogChat(string dialogId, int me)
    {
        if (dialogId.StartsWith("chat")) return Chat(int.Parse(dialogId.Substring(4)));
        var other = int.Parse(dialogId);
        return Arr("chats").Select(c => c!.AsObject()).FirstOrDefault(c => S(c["type"]) == "private"
                   && Ids(c["users"]).Contains(me) && Ids(c["users"]).Contains(other))
               ?? throw new RestError("ACCESS_DENIED", "Dialog not found");
    }

    private JsonObject RecentItem(JsonObject chat, int me)
    {
        if (S(chat["type"]) == "private")
        {
            var other = Find(Arr("users"), "ID", Ids(chat["users"]).First(u => u != me))!;
            return new JsonObject
            {
                ["id"] = I(other["ID"]), ["chat_id"] = I(chat["id"]), ["type"] = "user",
                ["title"] = (S(other["NAME"]) + " " + S(other["LAST_NAME"])).Trim(),
            };
        }
        return new JsonObject
        {
            ["id"] = "chat" + I(chat["id"]), ["chat_id"] = I(chat["id"]), ["type"] = "chat", ["title"] = S(chat["title"]),
            ["chat"] = new JsonObject
            {
                ["id"] = I(chat["id"]), ["name"] = S(chat["title"]), ["type"] = S(chat["type"]),
                ["entity_type"] = S(chat["entity_type"]), ["entity_id"] = S(chat["entity_id"]),
            },
        };
    }

    /// <summary>Корневая папка диска пользователя; создаётся при первом обращении.</summary>
    private int Root(int owner)
    {
        var root = Arr("disk").FirstOrDefault(o => S(o!["TYPE"]) == "root" && I(o["OWNER"]) == owner);
        if (root != null) return I(root["ID"]);
        var id = NewId();
        Arr("disk").Add(new JsonObject { ["ID"] = id, ["NAME"] = "Мой диск", ["TYPE"] = "root", ["OWNER"] = owner, ["PARENT_ID"] = 0 });
        return id;
    }

    private int AddFile(int folderId, string name, string base64)
    {
        var id = NewId();
        Arr("disk").Add(new JsonObject { ["ID"] = id, ["NAME"] = name, ["TYPE"] = "file", ["PARENT_ID"] = folderId, ["CONTENT"] = base64 });
        return id;
    }

    private JsonObject FileJson(JsonObject o)
    {
        var json = new JsonObject { ["ID"] = I(o["ID"]), ["NAME"] = S(o["NAME"]), ["TYPE"] = S(o["TYPE"]), ["PARENT_ID"] = I(o["PARENT_ID"]) };
        if (S(o["TYPE"]) != "file") return json;
        json["SIZE"] = Convert.FromBase64String(S(o["CONTENT"])).Length;
        json["DOWNLOAD_URL"] = DownloadUrl(I(o["ID"]));
        json["DETAIL_URL"] = DownloadUrl(I(o["ID"]));
        return json;
    }
}
