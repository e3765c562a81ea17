/*
 * Wraps the Bitrix24 REST API, reached through a webhook URL, for users, tasks, comments, Kanban
 * stages, chats, messages and Disk files. Each REST call goes through CallAsync: it waits on a
 * throttle shared by the whole process, POSTs the parameters as JSON to webhook/method, and turns
 * an "error" field in the reply into a BitrixApiException. The public methods each build
 * parameters for one or two REST methods, parse the raw JSON string that CallAsync returns, and
 * map it onto model objects, accepting UPPER_CASE or camelCase keys and several result shapes.
 * Most list methods page with start or offset until a short or empty page, a reported total or a
 * caller limit. DownloadFileAsync alone calls HttpClient directly, so the throttle does not apply
 * to it.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace FENVIVEX.BitrixDataSync;

/// <summary>
/// An instance holds only the webhook; the HttpClient and the throttle state are static, so every
/// instance in the process shares one request pace.
/// </summary>
public sealed class BitrixApiClient
{
    /// <summary>
    /// One HttpClient for all instances and calls, including raw downloads; the 5-minute timeout
    /// applies to each request, large uploads and downloads included.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Stored without trailing slashes so that "{_webhook}/{method}" always joins with exactly one
    /// slash.
    /// </summary>
    private readonly string _webhook;

    // Простое глобальное ограничение: Bitrix24 позволяет примерно 2 запроса в секунду.
    // Держим интервал с запасом, чтобы не ловить QUERY_LIMIT_EXCEEDED.
    private static readonly SemaphoreSlim Throttle = new(1, 1);
    /// <summary>
    /// Start time of the most recent request, shared by all instances; it is read and written only
    /// while Throttle is held.
    /// </summary>
    private static DateTime _lastRequestUtc = DateTime.MinValue;
    /// <summary>
    /// 500 ms between request starts is at most two requests per second.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// TrimEnd removes every trailing slash, so a webhook ending in "//" also ends up joined with a
    /// single slash.
    /// </summary>
    public BitrixApiClient(string webhook) { _webhook = webhook.TrimEnd('/'); }

    public string Webhook => _webhook;

    /// <summary>
    /// Returns the raw body, not the parsed document, so each caller parses it again and owns that
    /// JsonDocument. An HTTP error status does not throw by itself; only a body with an "error"
    /// property does, and a body that is not JSON makes JsonDocument.Parse throw.
    /// </summary>
    public async Task<string> CallAsync(string method, object? parameters = null, CancellationToken ct = default)
    {
        // Runs before every REST call, so no request starts less than MinInterval after the
        // previous one.
        await ThrottleAsync(ct);
        Log.Write($"HTTP запрос: {method}");
        HttpResponseMessage resp;
        try
        {
            // With no parameters the POST has an empty body; otherwise the object or dictionary is
            // serialized to JSON with System.Text.Json defaults, so anonymous-type property names
            // are sent exactly as written (TASKID, taskId, DIALOG_ID).
            resp = parameters == null
                ? await Http.PostAsync($"{_webhook}/{method}", null, ct)
                : await Http.PostAsJsonAsync($"{_webhook}/{method}", parameters, ct);
        }
        catch (Exception ex)
        {
            Log.Write($"HTTP запрос {method}: ошибка отправки.");
            Log.Error(ex);
            // Send failures, including timeouts and cancellation, are logged and rethrown
            // unchanged, so callers see the original exception type.
            throw;
        }
        // ContentLength is null for chunked replies; the log then says the length is unknown.
        var contentLen = resp.Content.Headers.ContentLength;
        Log.Write($"HTTP ответ {method}: статус {(int)resp.StatusCode}, длина {(contentLen.HasValue ? contentLen.Value + " байт" : "неизвестна")}");
        string body;
        try
        {
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Write($"HTTP чтение ответа {method}: ошибка.");
            Log.Error(ex);
            throw;
        }
        Log.Write($"HTTP ответ {method}: прочитано {body.Length} символов");
        // Parsed only to look for an error; the document is disposed when the method returns and
        // the string is handed back.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        Log.Write($"HTTP парсинг {method}: OK");
        // Bitrix reports failures in the JSON body, so the "error" check runs whatever the HTTP
        // status was.
        if (root.TryGetProperty("error", out var e))
        {
            // The code string picks the user-facing text in HumanMessage; a JSON null code becomes
            // "unknown" and a missing error_description becomes an empty string.
            var code = e.GetString() ?? "unknown";
            var desc = root.TryGetProperty("error_description", out var ed) ? ed.GetString() : "";
            throw new BitrixApiException(code, desc ?? "", HumanMessage(code));
        }
        return body;
    }

    /// <summary>
    /// Maps an exact, case-sensitive error code to a Russian message for the user; any code not
    /// listed, "unknown" included, gets the generic text in the last arm.
    /// </summary>
    private static string HumanMessage(string code) => code switch
    {
        "insufficient_scope" => "У вебхука недостаточно прав для этой операции. Проверьте скоупы (права доступа) вебхука в настройках Битрикс24.",
        "NO_AUTH_FOUND" or "expired_token" or "INVALID_CREDENTIALS" => "Неверный вебхук или срок действия токена истёк. Проверьте URL вебхука.",
        "ERROR_METHOD_NOT_FOUND" => "Метод API не найден. Возможно, у вебхука нет прав на этот раздел или установлена несовместимая версия Битрикс24.",
        "ACCESS_DENIED" => "У вебхука нет прав на это действие. Проверьте скоупы вебхука.",
        "QUERY_LIMIT_EXCEEDED" or "OPERATION_TIME_LIMIT" => "Превышен лимит запросов к API. Подождите немного и попробуйте снова.",
        "PORTAL_DELETED" => "Портал закрыт или удалён. Проверьте доступность Битрикс24.",
        "INVALID_REQUEST" => "Некорректный запрос к API. Проверьте вебхук и подключение.",
        _ => "Ошибка API Битрикс24. Проверьте вебхук, права доступа и подключение к порталу.",
    };

    /// <summary>
    /// The semaphore is held across the delay, so concurrent callers queue one after another.
    /// Example: the last request started 200 ms ago, so this caller waits 300 ms and then stamps
    /// the new time.
    /// </summary>
    private static async Task ThrottleAsync(CancellationToken ct)
    {
        await Throttle.WaitAsync(ct);
        try
        {
            var elapsed = DateTime.UtcNow - _lastRequestUtc;
            if (elapsed < MinInterval)
            {
                // Cancellation here throws before the timestamp is updated; the finally block
                // still releases the semaphore, so later callers are not blocked.
                await Task.Delay(MinInterval - elapsed, ct);
            }
            // Stamped before the HTTP request is sent, so the interval is measured between request
            // starts, not from the end of the previous reply.
            _lastRequestUtc = DateTime.UtcNow;
        }
        finally
        {
            Throttle.Release();
        }
    }

    /// <summary>
    /// Builds a display string from user.current: "Name LastName &lt;email&gt;", with the email
    /// part left out when blank. Example: NAME "Ann", LAST_NAME "", EMAIL "" gives "Ann".
    /// </summary>
    public async Task<string> GetPortalNameAsync(CancellationToken ct = default)
    {
        var body = await CallAsync("user.current", null, ct);
        using var doc = JsonDocument.Parse(body);
        var u = doc.RootElement.GetProperty("result");
        var name = u.TryGetProperty("NAME", out var n) ? (n.GetString() ?? "") : "";
        var last = u.TryGetProperty("LAST_NAME", out var l) ? (l.GetString() ?? "") : "";
        var email = u.TryGetProperty("EMAIL", out var em) ? (em.GetString() ?? "") : "";
        // Trim removes the gap left by an empty first or last name; with both names empty and an
        // email present, the result starts with a space before "<".
        return (name + " " + last).Trim() + (string.IsNullOrWhiteSpace(email) ? "" : " <" + email + ">");
    }

    /// <summary>
    /// Needs two calls at most: user.current first, then user.get for the same ID only if the id is
    /// positive and the email or photo is still blank.
    /// </summary>
    public async Task<BitrixUser> GetCurrentUserAsync(CancellationToken ct = default)
    {
        var body = await CallAsync("user.current", null, ct);
        using var doc = JsonDocument.Parse(body);
        var u = doc.RootElement.GetProperty("result");
        var id = u.TryGetProperty("ID", out var idEl) ? idEl.AsInt() : 0;
        var email = u.TryGetProperty("EMAIL", out var emEl) ? (emEl.GetString() ?? "") : "";
        // A JSON null photo is treated as empty, so it triggers the fallback lookup.
        var photo = u.TryGetProperty("PERSONAL_PHOTO", out var phEl) && phEl.ValueKind != JsonValueKind.Null ? (phEl.GetString() ?? "") : "";

        // user.current often omits email and photo (requires scopes absent from the minimal webhook).
        // Fill missing fields from the users list (same scope the app already uses), by current user id.
        if (id > 0 && (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(photo)))
        {
            // Any exception from the fallback, cancellation included, is swallowed, and the user
            // is returned with whatever fields were already found.
            try
            {
                var listBody = await CallAsync("user.get", new { filter = new { ID = id }, select = new[] { "ID", "NAME", "LAST_NAME", "EMAIL", "PERSONAL_PHOTO" } }, ct);
                using var listDoc = JsonDocument.Parse(listBody);
                var listResult = listDoc.RootElement.GetProperty("result");
                if (listResult.ValueKind == JsonValueKind.Array && listResult.GetArrayLength() > 0)
                {
                    // Only the first user.get result is used; the filter is by ID, and NAME and
                    // LAST_NAME still come from user.current.
                    var cand = listResult[0];
                    if (string.IsNullOrWhiteSpace(email))
                        email = cand.TryGetProperty("EMAIL", out var ce) ? (ce.GetString() ?? "") : "";
                    if (string.IsNullOrWhiteSpace(photo) && cand.TryGetProperty("PERSONAL_PHOTO", out var cp) && cp.ValueKind != JsonValueKind.Null)
                        photo = cp.GetString() ?? "";
                }
            }
            catch { /* scope/network failure: leave what we have */ }
        }

        return new BitrixUser
        {
            Id = id,
            Name = u.TryGetProperty("NAME", out var n) ? (n.GetString() ?? "") : "",
            LastName = u.TryGetProperty("LAST_NAME", out var l) ? (l.GetString() ?? "") : "",
            Email = email,
            PhotoUrl = ResolvePhotoUrl(photo),
        };
    }

    /// <summary>
    /// Passes the photo value through unchanged, except that a blank value becomes an empty string.
    /// </summary>
    private static string ResolvePhotoUrl(string photo)
    {
        if (string.IsNullOrWhiteSpace(photo)) return "";
        return photo;
    }

    /// <summary>
    /// Reads the whole file into memory and sends it base64-encoded (about 4/3 of its size) in one
    /// user.update request; errors from the file system or the API propagate.
    /// </summary>
    public async Task UpdateUserPhotoAsync(int userId, string filePath, CancellationToken ct = default)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, ct);
        var b64 = Convert.ToBase64String(bytes);
        var name = Path.GetFileName(filePath);
        // PERSONAL_PHOTO — пара [имя-файла, содержимое base64], как и для обычных файлов.
        await CallAsync("user.update", new { ID = userId, PERSONAL_PHOTO = new[] { name, b64 } }, ct);
    }

    /// <summary>
    /// Pages through active users only (ACTIVE = true), 50 per page as the stop test assumes, and
    /// reports progress after each page as (users so far, reported total). The total is 0 if the
    /// server never sends one.
    /// </summary>
    public async Task<List<BitrixUser>> GetUsersAsync(CancellationToken ct = default, Action<int, int>? progress = null, int? limit = null)
    {
        var users = new List<BitrixUser>();
        int start = 0, total = 0;
        while (true)
        {
            Log.Write($"GetUsers: страница {start}");
            var body = await CallAsync("user.get", new { select = new[] { "ID", "NAME", "LAST_NAME", "EMAIL", "PERSONAL_PHOTO" }, filter = new { ACTIVE = true }, start }, ct);
            Log.Write($"GetUsers: получен ответ страницы {start}");
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The total is taken from the first page that reports one and is not read again after
            // that.
            if (total == 0 && root.TryGetProperty("total", out var t)) total = t.AsInt();
            var result = root.GetProperty("result");
            // A "result" that is not an array makes EnumerateArray throw, and that ends the whole
            // listing.
            var items = result.EnumerateArray().ToList();
            Log.Write($"GetUsers: элементов на странице {items.Count}");
            foreach (var u in items)
            {
                users.Add(new BitrixUser
                {
                    Id = u.TryGetProperty("ID", out var idEl) ? idEl.AsInt() : 0,
                    Name = g("NAME"),
                    LastName = g("LAST_NAME"),
                    Email = g("EMAIL"),
                    PhotoUrl = ResolvePhotoUrl(g("PERSONAL_PHOTO")),
                });
                // Local helper bound to the current item: a missing or JSON null property becomes
                // an empty string.
                string g(string p)
                {
                    return u.TryGetProperty(p, out var e) && e.ValueKind != JsonValueKind.Null ? (e.GetString() ?? "") : "";
                }
            }
            Log.Write($"GetUsers: обработано, всего {users.Count}");
            progress?.Invoke(users.Count, total);
            start += items.Count;
            // The limit is checked only after a whole page is added, so the result can go past it.
            // Example: limit 60 gives 50 users after page one, 100 after page two, and 100 are
            // returned.
            if (limit.HasValue && users.Count >= limit.Value) { Log.Write($"GetUsers: лимит {limit} достигнут."); break; }
            // A page with fewer than 50 items, an empty one included, ends the loop; so does
            // reaching the reported total. Example: total 120 stops after start reaches 150, or
            // earlier on a short page.
            if (items.Count < 50 || (total > 0 && start >= total)) { Log.Write($"GetUsers: последняя страница (start={start}, total={total})."); break; }
            Log.Write($"GetUsers: следующая страница start={start}");
        }
        Log.Write($"GetUsers: итого пользователей {users.Count}");
        return users;
    }

    // Быстрый счётчик задач: total из ответа или число элементов result.
    public async Task<int> GetTaskCountAsync(CancellationToken ct = default)
    {
        // Without a "total" field the count covers only the first page that the single request
        // returned, not every task.
        try
        {
            var body = await CallAsync("tasks.task.list", new { select = new[] { "ID" }, start = 0 }, ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("total", out var t)) return t.AsInt();
            var result = root.GetProperty("result");
            if (result.ValueKind == JsonValueKind.Array) return result.GetArrayLength();
            if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("tasks", out var tasksArr)) return tasksArr.GetArrayLength();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Write("GetTaskCountAsync: ошибка.");
            Log.Error(ex);
            throw;
        }
    }

    /// <summary>
    /// Reads only the result.tasks shape and the lowercase "id" key, and returns the id of the
    /// first task that has one; 0 means no task was found.
    /// </summary>
    public async Task<int> GetSampleTaskIdAsync(CancellationToken ct = default)
    {
        var body = await CallAsync("tasks.task.list", new { select = new[] { "ID" }, start = 0 }, ct);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.TryGetProperty("result", out var result) && result.TryGetProperty("tasks", out var tasksArr) &&
            tasksArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var t in tasksArr.EnumerateArray())
            {
                if (t.TryGetProperty("id", out var id)) return id.AsInt();
            }
        }
        return 0;
    }

    /// <summary>
    /// Asks for the same field list that GetTasksAsync uses, so a single task and a listed task
    /// parse the same way.
    /// </summary>
    public async Task<BitrixTask?> GetTaskAsync(int taskId, CancellationToken ct = default)
    {
        var body = await CallAsync("tasks.task.get", new
        {
            taskId,
            select = new[] { "ID", "TITLE", "DESCRIPTION", "RESPONSIBLE_ID", "CREATED_BY", "DEADLINE", "PRIORITY", "REAL_STATUS", "UF_TASK_WEBDAV_FILES" },
        }, ct);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var result = root.GetProperty("result");
        JsonElement f;
        // Accepts three reply shapes: result.task.fields, result.task itself, or a flat result;
        // the first one that is present is passed to ParseTask.
        if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("task", out var taskEl))
        {
            f = taskEl.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object ? fields : taskEl;
        }
        else
        {
            f = result;
        }
        return ParseTask(f);
    }

    /// <summary>
    /// Filters by the responsible users if given, pausing through the gate before each page. With
    /// firstMatchAsync set, every parsed task is tested in order and the first match is returned
    /// alone, so limit and further pages are skipped; the caller's predicate may issue more API
    /// calls, which the throttle paces.
    /// </summary>
    public async Task<List<BitrixTask>> GetTasksAsync(CancellationToken ct = default, Action<int, int>? progress = null, int? limit = null, IEnumerable<int>? responsibleIds = null, Func<BitrixTask, Task<bool>>? firstMatchAsync = null, WorkGate? gate = null)
    {
        var tasks = new List<BitrixTask>();
        int start = 0, total = 0;
        var select = new[] { "ID", "TITLE", "DESCRIPTION", "RESPONSIBLE_ID", "CREATED_BY", "DEADLINE", "PRIORITY", "REAL_STATUS", "UF_TASK_WEBDAV_FILES" };
        var responsibleIdsList = responsibleIds?.ToList();
        object? filter = null;
        // One id is sent as a scalar filter value and several as an array; null or an empty
        // sequence sends no filter, so every task visible to the webhook is listed.
        if (responsibleIdsList != null && responsibleIdsList.Count == 1)
            filter = new { RESPONSIBLE_ID = responsibleIdsList[0] };
        else if (responsibleIdsList != null && responsibleIdsList.Count > 1)
            filter = new { RESPONSIBLE_ID = responsibleIdsList };

        while (true)
        {
            // Проверка паузы: если на паузе, то здесь будет ожидание.
            if (gate != null) await gate.WaitIfPausedAsync(ct);

            // Built as a dictionary so that "filter" is left out entirely when there is none,
            // instead of being serialized as null.
            var p = new Dictionary<string, object> { ["select"] = select, ["start"] = start };
            if (filter != null) p["filter"] = filter;
            var body = await CallAsync("tasks.task.list", p, ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (total == 0 && root.TryGetProperty("total", out var t)) total = t.AsInt();
            var result = root.GetProperty("result");
            List<JsonElement> items;
            if (result.ValueKind == JsonValueKind.Array) items = result.EnumerateArray().ToList();
            else if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("tasks", out var tasksArr)) items = tasksArr.EnumerateArray().ToList();
            else break;

            foreach (var item in items)
            {
                // Task list items can nest their data under "fields"; otherwise the item itself
                // holds the fields.
                JsonElement f = item.TryGetProperty("fields", out var ff) ? ff : item;
                var task = ParseTask(f);
                tasks.Add(task);
                if (firstMatchAsync != null && await firstMatchAsync(task))
                {
                    // Returns only the matching task; the tasks gathered before it are dropped,
                    // and progress is not reported for this page.
                    return new List<BitrixTask> { task };
                }
            }
            start += items.Count;
            // Progress is reported only when a total is known, and the count is capped at it, so a
            // growing list never reports more than 100%.
            if (total > 0)
                progress?.Invoke(Math.Min(tasks.Count, total), total);
            // Limit overshoot follows the same whole-page rule as GetUsersAsync; with
            // firstMatchAsync set the limit never applies.
            if (firstMatchAsync == null && limit.HasValue && tasks.Count >= limit.Value) break;
            // Same stop rule as for users: a short or empty page, or start reaching the reported
            // total.
            if (items.Count < 50 || (total > 0 && start >= total)) break;
        }
        return tasks;
    }

    /// <summary>
    /// Builds a BitrixTask from either key style: UPPER_CASE is tried first and camelCase second,
    /// and a missing or null value becomes "" or 0.
    /// </summary>
    private static BitrixTask ParseTask(JsonElement f)
    {
        string GetStr(string upper, string camel)
        {
            if (f.TryGetProperty(upper, out var e) && e.ValueKind != JsonValueKind.Null) return e.GetString() ?? "";
            if (f.TryGetProperty(camel, out e) && e.ValueKind != JsonValueKind.Null) return e.GetString() ?? "";
            return "";
        }
        int GetInt(string upper, string camel)
        {
            if (f.TryGetProperty(upper, out var e)) return e.AsInt();
            if (f.TryGetProperty(camel, out e)) return e.AsInt();
            return 0;
        }

        // Collects attached Disk ids. Numbers are taken as they are; strings lose one leading "n"
        // or "N" and are kept if they then parse as an int. Example: "n123" gives 123, "456" gives
        // 456, and "abc" is skipped; a value that is not an array leaves the list empty.
        var attached = new List<int>();
        // UF_TASK_WEBDAV_FILES можно читать в формате списка идентификаторов файлов Диска
        if (f.TryGetProperty("UF_TASK_WEBDAV_FILES", out var uf) || f.TryGetProperty("ufTaskWebdavFiles", out uf))
        {
            if (uf.ValueKind == JsonValueKind.Array)
                foreach (var el in uf.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.Number) attached.Add(el.AsInt());
                    else if (el.ValueKind == JsonValueKind.String)
                    {
                        var s = el.GetString();
                        if (s != null)
                        {
                            if (s.StartsWith("n", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
                            if (int.TryParse(s, out var id)) attached.Add(id);
                        }
                    }
                }
        }

        // Title and Description pass through Clean; Deadline stays the raw string the server sent,
        // unparsed.
        return new BitrixTask
        {
            Id = GetInt("ID", "id"),
            Title = Clean(GetStr("TITLE", "title")),
            Description = Clean(GetStr("DESCRIPTION", "description")),
            ResponsibleId = GetInt("RESPONSIBLE_ID", "responsibleId"),
            CreatedById = GetInt("CREATED_BY", "createdBy"),
            Deadline = GetStr("DEADLINE", "deadline"),
            Priority = GetInt("PRIORITY", "priority"),
            Status = GetInt("REAL_STATUS", "realStatus"),
            AttachedFileIds = attached,
        };
    }

    // Заменяем неразрывные пробелы (NBSP и тонкие) на обычные.
    private static string Clean(string s)
    {
        // Null or empty input is returned as is. Each replacement swaps one char for one char, so
        // the length never changes; U+200A (hair space) is replaced as well.
        if (string.IsNullOrEmpty(s)) return s;
        return s.Replace('\u00A0', ' ').Replace('\u2009', ' ').Replace('\u200A', ' ');
    }

    /// <summary>
    /// Sends the caller's dictionary as "fields" and reads the new id from result.task, trying "id"
    /// and then "ID"; 0 means neither was present.
    /// </summary>
    public async Task<int> AddTaskAsync(Dictionary<string, object> fields, CancellationToken ct = default)
    {
        var body = await CallAsync("tasks.task.add", new { fields }, ct);
        using var doc = JsonDocument.Parse(body);
        var task = doc.RootElement.GetProperty("result").GetProperty("task");
        return task.TryGetProperty("id", out var id) ? id.AsInt() : task.TryGetProperty("ID", out var id2) ? id2.AsInt() : 0;
    }

    /// <summary>
    /// The caller's dictionary is sent as it is; any API error surfaces as a BitrixApiException
    /// from CallAsync.
    /// </summary>
    public async Task UpdateTaskAsync(int taskId, Dictionary<string, object> fields, CancellationToken ct = default)
    {
        await CallAsync("tasks.task.update", new { taskId, fields }, ct);
    }

    public async Task DeleteTaskAsync(int taskId, CancellationToken ct = default)
    {
        await CallAsync("tasks.task.delete", new { taskId }, ct);
    }

    public async Task<List<BitrixComment>> GetCommentsAsync(int taskId, CancellationToken ct = default)
    {
        // This method takes the uppercase parameter TASKID, unlike the tasks.task.* calls above,
        // which take taskId.
        var body = await CallAsync("task.commentitem.getlist", new { TASKID = taskId }, ct);
        using var doc = JsonDocument.Parse(body);
        var result = doc.RootElement.GetProperty("result");
        // A result that is not an array yields an empty list rather than an error.
        var items = result.ValueKind == JsonValueKind.Array ? result.EnumerateArray().ToList() : new List<JsonElement>();
        var list = new List<BitrixComment>();
        foreach (var c in items)
        {
            // Entries that are not objects, or that have no ID, are skipped, so every returned
            // comment has an id.
            if (c.ValueKind != JsonValueKind.Object) continue;
            if (!c.TryGetProperty("ID", out var idEl)) continue;
            list.Add(new BitrixComment
            {
                Id = idEl.AsInt(),
                AuthorId = c.TryGetProperty("AUTHOR_ID", out var aEl) ? aEl.AsInt() : 0,
                PostDate = g("POST_DATE"),
                Message = Clean(g("POST_MESSAGE")),
            });
            string g(string p)
            {
                return c.TryGetProperty(p, out var e) && e.ValueKind != JsonValueKind.Null ? (e.GetString() ?? "") : "";
            }
        }
        return list;
    }

    public async Task<int> AddCommentAsync(int taskId, string message, CancellationToken ct = default)
    {
        var body = await CallAsync("task.commentitem.add", new { TASKID = taskId, FIELDS = new { POST_MESSAGE = message } }, ct);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("result").AsInt();
    }

    /// <summary>
    /// For entity type "U" the entityId sent is 0 whatever id is passed; for other types it is sent
    /// unchanged. onlyUsed = true goes with every request.
    /// </summary>
    public async Task<List<Stage>> GetStagesAsync(int entityId, string entityType, CancellationToken ct = default)
    {
        var body = await CallAsync("task.stages.get", new { entityId = entityType == "U" ? 0 : entityId, onlyUsed = true }, ct);
        using var doc = JsonDocument.Parse(body);
        var result = doc.RootElement.GetProperty("result");
        var items = new List<JsonElement>();
        // Accepts three shapes: an array, an object with a "stages" array, or an object whose
        // values are the stage objects (for example keyed by stage id); in that last case
        // non-object values are ignored.
        if (result.ValueKind == JsonValueKind.Array)
            items.AddRange(result.EnumerateArray());
        else if (result.ValueKind == JsonValueKind.Object)
        {
            if (result.TryGetProperty("stages", out var st) && st.ValueKind == JsonValueKind.Array)
                items.AddRange(st.EnumerateArray());
            else
                foreach (var prop in result.EnumerateObject())
                    if (prop.Value.ValueKind == JsonValueKind.Object)
                        items.Add(prop.Value);
        }
        var list = new List<Stage>();
        foreach (var s in items)
        {
            string title = g("TITLE", "title");
            // A stage with a blank or missing title is skipped and never reaches the result.
            if (string.IsNullOrWhiteSpace(title)) continue;
            list.Add(new Stage
            {
                Id = i("ID", "id"),
                Title = title,
                Sort = i("SORT", "sort"),
                Color = g("COLOR", "color"),
            });
            // Local helpers bound to the current stage s, trying UPPER_CASE first and camelCase
            // second; a missing value gives "" or 0.
            string g(string upper, string camel)
            {
                if (s.TryGetProperty(upper, out var el) && el.ValueKind != JsonValueKind.Null)
                    return el.GetString() ?? "";
                if (s.TryGetProperty(camel, out var el2) && el2.ValueKind != JsonValueKind.Null)
                    return el2.GetString() ?? "";
                return "";
            }
            int i(string upper, string camel)
            {
                if (s.TryGetProperty(upper, out var el)) return el.AsInt();
                if (s.TryGetProperty(camel, out var el2)) return el2.AsInt();
                return 0;
            }
        }
        return list;
    }

    public async Task<int> AddStageAsync(string title, int entityId, string entityType, int sort, CancellationToken ct = default)
    {
        // Uses the same "U" → 0 mapping as GetStagesAsync and returns the new stage id from
        // "result".
        var body = await CallAsync("task.stages.add", new { fields = new { TITLE = title, SORT = sort, entityId = entityType == "U" ? 0 : entityId }, onlyUsed = true }, ct);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("result").AsInt();
    }

    public async Task DeleteStageAsync(int stageId, CancellationToken ct = default)
    {
        await CallAsync("task.stages.delete", new { id = stageId }, ct);
    }

    /// <summary>
    /// Pages through the recent-dialogs list 50 at a time by OFFSET. Dialogs with a person come
    /// back with ChatId set to that person's user id and IsUserDialog true, so GetChatMessagesAsync
    /// can address them directly; group chats keep their numeric chat id.
    /// </summary>
    public async Task<List<BitrixChat>> GetChatsAsync(CancellationToken ct = default, int? limit = null)
    {
        var list = new List<BitrixChat>();
        var offset = 0;
        while (true)
        {
            var p = new Dictionary<string, object?>
            {
                ["SKIP_OPENLINES"] = "N", ["SKIP_DIALOG"] = "N", ["SKIP_CHAT"] = "N",
                ["UNREAD_ONLY"] = "N", ["PARSE_TEXT"] = "Y", ["GET_ORIGINAL_TEXT"] = "N",
                ["SKIP_UNDISTRIBUTED_OPENLINES"] = "Y", ["ONLY_COPILOT"] = "N", ["ONLY_CHANNEL"] = "N",
                ["CAN_MANAGE_MESSAGES"] = "Y", ["OFFSET"] = offset, ["LIMIT"] = 50,
            };
            var body = await CallAsync("im.recent.list", p, ct);
            using var doc = JsonDocument.Parse(body);
            // "result" may be the array itself or an object with an "items" array; any other shape
            // ends paging.
            var result = doc.RootElement.GetProperty("result");
            List<JsonElement> items;
            if (result.ValueKind == JsonValueKind.Array)
                items = result.EnumerateArray().ToList();
            else if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("items", out var itArr) && itArr.ValueKind == JsonValueKind.Array)
                items = itArr.EnumerateArray().ToList();
            else break;

            // Определяем флаг «есть ещё страницы» — чтобы не застрять на последнем элементе и не зациклиться
            var hasMore = result.ValueKind == JsonValueKind.Object && (
                (result.TryGetProperty("hasMore", out var hm) && hm.ValueKind == JsonValueKind.True) ||
                (result.TryGetProperty("hasMorePages", out var hmp) && hmp.ValueKind == JsonValueKind.True));

            // Also guards against an endless loop when the server keeps reporting hasMore on empty
            // pages.
            if (items.Count == 0) break;   // пустая страница — больше ничего нет
            foreach (var item in items)
            {
                // Идентификатор диалога может прийти то в snake_case, то в верхнем регистре.
                int chatId = GetInt("chat_id");
                // Items with no usable chat id under either key are skipped.
                if (chatId == 0) chatId = GetInt("CHAT_ID");
                if (chatId == 0) continue;

                var type = GetStr("type");
                var isUser = type == "user";
                if (isUser)
                {
                    var userId = GetInt("id");
                    // A dialog with a person takes the item's "id" as the user id, falling back to
                    // the chat id if "id" is missing or 0, and that value replaces ChatId.
                    if (userId == 0 && chatId > 0) userId = chatId;
                    if (userId == 0) continue;
                    chatId = userId;
                }

                var title = GetStr("title");
                var entityType = "";
                var entityId = "";
                if (item.TryGetProperty("chat", out var chat) && chat.ValueKind == JsonValueKind.Object)
                {
                    // An empty top-level title is filled from chat.name when a chat object is
                    // present.
                    if (string.IsNullOrWhiteSpace(title) && chat.TryGetProperty("name", out var nm) && nm.ValueKind != JsonValueKind.Null)
                        title = nm.GetString() ?? "";
                    if (chat.TryGetProperty("entity_type", out var et)) entityType = et.GetString() ?? "";
                    if (chat.TryGetProperty("entity_id", out var ei)) entityId = ei.GetString() ?? "";
                }
                list.Add(new BitrixChat
                {
                    ChatId = chatId,
                    Title = title,
                    Type = type,
                    EntityType = entityType,
                    EntityId = entityId,
                    IsUserDialog = isUser,
                });
                // Leaves only the inner foreach; the same check after the loop then ends paging,
                // so exactly limit items are returned.
                if (limit.HasValue && list.Count >= limit.Value) break;

                // Local helpers bound to the current item; a missing key yields 0 or "", and a
                // JSON null string yields "".
                int GetInt(string name)
                {
                    if (item.TryGetProperty(name, out var e)) return e.AsInt();
                    return 0;
                }
                string GetStr(string name)
                {
                    if (item.TryGetProperty(name, out var e) && e.ValueKind != JsonValueKind.Null) return e.GetString() ?? "";
                    return "";
                }
            }
            if (limit.HasValue && list.Count >= limit.Value) break;
            offset += 50;   // шагаем на полную страницу, а не на число записей на ней
            // Paging goes on while either the server says more pages exist or the page was full.
            // Example: a full page with hasMore false still triggers one more request, and its
            // empty reply ends the loop.
            if (!hasMore && items.Count < 50) break;   // последняя страница
        }
        return list;
    }

    /// <summary>
    /// Returns member user ids from either a bare array (numbers or objects with ID) or an object
    /// with a "users" array; ids are not deduplicated, and any other shape yields an empty list.
    /// </summary>
    public async Task<List<int>> GetChatUsersAsync(int chatId, CancellationToken ct = default)
    {
        var body = await CallAsync("im.chat.user.list", new { CHAT_ID = chatId }, ct);
        using var doc = JsonDocument.Parse(body);
        var result = doc.RootElement.GetProperty("result");
        var ids = new List<int>();
        if (result.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in result.EnumerateArray())
                if (el.ValueKind == JsonValueKind.Number) ids.Add(el.AsInt());
                else if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("ID", out var u)) ids.Add(u.AsInt());
        }
        else if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("users", out var usersArr))
        {
            foreach (var el in usersArr.EnumerateArray())
                if (el.ValueKind == JsonValueKind.Number) ids.Add(el.AsInt());
                else if (el.TryGetProperty("ID", out var u)) ids.Add(u.AsInt());
        }
        return ids;
    }

    public async Task<int> CreateChatAsync(string title, string type, string entityType, string entityId, CancellationToken ct = default)
    {
        // A blank type defaults to "CHAT"; entity type and id are sent exactly as given, and the
        // new chat id is read from "result".
        var body = await CallAsync("im.chat.add", new { TITLE = title, TYPE = string.IsNullOrWhiteSpace(type) ? "CHAT" : type, ENTITY_TYPE = entityType, ENTITY_ID = entityId }, ct);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("result").AsInt();
    }

    public async Task AddChatUsersAsync(int chatId, IEnumerable<int> userIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed, and no request is made when no users remain; HIDE_HISTORY "N"
        // asks that new members be given the chat history.
        var users = userIds.Distinct().ToArray();
        if (users.Length == 0) return;
        await CallAsync("im.chat.user.add", new { CHAT_ID = chatId, users, HIDE_HISTORY = "N" }, ct);
    }

    public async Task AddMessageAsync(int chatId, string message, CancellationToken ct = default)
    {
        // Always addresses a group chat by the "chatN" form (42 becomes "chat42"); a dialog with a
        // person cannot be targeted through this method.
        await CallAsync("im.message.add", new { DIALOG_ID = "chat" + chatId.ToString(), MESSAGE = message }, ct);
    }

    public async Task DeleteChatAsync(int chatId, CancellationToken ct = default)
    {
        // Sends im.recent.hide for the "chatN" dialog; the reply is not read beyond the error
        // check in CallAsync.
        await CallAsync("im.recent.hide", new { DIALOG_ID = "chat" + chatId.ToString() }, ct);
    }

    public async Task<List<ChatMessage>> GetChatMessagesAsync(int chatId, int lastId, int limit, CancellationToken ct = default, bool isUserDialog = false)
    {
        // Диалоги с человеком задаются id самого собеседника, а чаты — идентификатором «chatN».
        var @params = new Dictionary<string, object>
        {
            ["DIALOG_ID"] = isUserDialog ? chatId.ToString() : "chat" + chatId.ToString(),
            ["LIMIT"] = limit,
        };
        // LAST_ID is sent only when positive, so 0 asks for the latest messages and a positive id
        // pages from that message.
        if (lastId > 0) @params["LAST_ID"] = lastId;
        var body = await CallAsync("im.dialog.messages.get", @params, ct);
        using var doc = JsonDocument.Parse(body);
        var result = doc.RootElement.GetProperty("result");
        var msgs = new List<ChatMessage>();
        if (result.TryGetProperty("messages", out var messages))
        {
            foreach (var m in messages.EnumerateArray())
            {
                if (!m.TryGetProperty("id", out var id) && !m.TryGetProperty("ID", out id)) continue; // messages without an id are unusable and skipped
                // Ids that are neither numbers nor strings (for example objects) are skipped.
                if (id.ValueKind != JsonValueKind.Number && id.ValueKind != JsonValueKind.String) continue;
                msgs.Add(new ChatMessage
                {
                    Id = id.AsInt(),
                    AuthorId = GetInt("author_id", "AUTHOR_ID"),
                    Date = GetStr("date", "DATE"),
                    Message = Clean(GetStr("text", "MESSAGE")),
                    FileIds = new List<int>(),
                });

                // Local helpers bound to message m; this reply uses lowercase keys first and falls
                // back to uppercase, the reverse of the order in ParseTask.
                string GetStr(string camel, string upper)
                {
                    if (m.TryGetProperty(camel, out var e) && e.ValueKind != JsonValueKind.Null) return e.GetString() ?? "";
                    if (m.TryGetProperty(upper, out var e2) && e2.ValueKind != JsonValueKind.Null) return e2.GetString() ?? "";
                    return "";
                }
                int GetInt(string camel, string upper)
                {
                    if (m.TryGetProperty(camel, out var e)) return e.AsInt();
                    if (m.TryGetProperty(upper, out var e2)) return e2.AsInt();
                    return 0;
                }
            }
        }
        if (result.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
        {
            // A set, so a file listed twice is counted once.
            var filesInThisChat = new HashSet<int>();
            foreach (var fileEl in files.EnumerateArray())
            {
                var fileChatId = 0;
                if (fileEl.TryGetProperty("chatId", out var chatIdEl)) fileChatId = chatIdEl.AsInt();
                else if (fileEl.TryGetProperty("chat_id", out var chatIdEl2)) fileChatId = chatIdEl2.AsInt();
                // Only files whose chat id matches this chat are kept; a file with no chat id
                // counts as chat 0 and is dropped. A person-to-person dialog is asked for by the
                // other user's id, so its files, which carry the dialog's own chat id, are all kept.
                if (!isUserDialog && fileChatId != chatId) continue;
                if (fileEl.TryGetProperty("id", out var idEl)) filesInThisChat.Add(idEl.AsInt());
            }
            // Each message in the batch receives the same list of every kept file id in the batch
            // (ids ≤ 0 dropped), each as its own list instance; with no "files" array, FileIds
            // stay empty.
            foreach (var m in msgs) m.FileIds = filesInThisChat.Where(i => i > 0).ToList();
        }
        return msgs;
    }

    /// <summary>
    /// Resolves each attached-object id to a name, download URL and size; the returned list keeps
    /// input order, minus the ids that failed or had no URL.
    /// </summary>
    public async Task<List<AttachedFile>> GetTaskFilesAsync(IEnumerable<int> attachedObjectIds, CancellationToken ct = default)
    {
        var files = new List<AttachedFile>();
        // Each attachment is fetched on its own; any failure but a cancellation is logged and that
        // file skipped, so one bad id never stops the rest.
        foreach (var aoId in attachedObjectIds)
        {
            try
            {
                // Each attachment costs at least one throttled call, and two when the URL must
                // come from disk.file.get.
                var body = await CallAsync("disk.attachedObject.get", new { id = aoId }, ct);
                using var doc = JsonDocument.Parse(body);
                var result = doc.RootElement.GetProperty("result");
                // A missing or null NAME becomes "file", so several attachments can share that
                // name.
                var name = result.TryGetProperty("NAME", out var n) ? (n.GetString() ?? "file") : "file";
                var url = result.TryGetProperty("DOWNLOAD_URL", out var d) ? (d.GetString() ?? "") : "";
                var fileId = 0;
                if (result.TryGetProperty("FILE_ID", out var fid)) fileId = fid.AsInt();
                // Если DOWNLOAD_URL пуст, берём его через disk.file.get(FILE_ID).
                if (string.IsNullOrWhiteSpace(url) && fileId > 0)
                {
                    try
                    {
                        var fresp = await CallAsync("disk.file.get", new { id = fileId }, ct);
                        using var fdoc = JsonDocument.Parse(fresp);
                        var fres = fdoc.RootElement.GetProperty("result");
                        url = fres.TryGetProperty("DOWNLOAD_URL", out var fdu) ? (fdu.GetString() ?? "") : "";
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Log.Write($"GetTaskFiles: disk.file.get ошибка для {aoId}/{fileId}: {ex.Message}");
                    }
                }
                if (string.IsNullOrWhiteSpace(url))
                {
                    Log.Write($"GetTaskFiles: пустой DOWNLOAD_URL для attached {aoId} (file {fileId})");
                    // An attachment with no URL from either call is left out of the result.
                    continue;
                }
                // SIZE defaults to 0 when absent; the URL is already known to be non-blank at this
                // point.
                var size = result.TryGetProperty("SIZE", out var s) ? s.AsInt64() : 0L;
                files.Add(new AttachedFile { Name = name, DownloadUrl = url, Size = size });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Write($"GetTaskFiles: disk.attachedObject.get ошибка для {aoId}: {ex.Message}");
            }
        }
        return files;
    }

    /// <summary>
    /// Returns null only when "result" is JSON null; an error reply throws. A missing name becomes
    /// "file_{id}", for example file_7, and the URL may come back empty here, since nothing filters
    /// it out.
    /// </summary>
    public async Task<AttachedFile?> GetDiskFileAsync(int fileId, CancellationToken ct = default)
    {
        var body = await CallAsync("disk.file.get", new { id = fileId }, ct);
        using var doc = JsonDocument.Parse(body);
        var result = doc.RootElement.GetProperty("result");
        if (result.ValueKind == JsonValueKind.Null) return null;
        var name = result.TryGetProperty("NAME", out var n) ? (n.GetString() ?? $"file_{fileId}") : $"file_{fileId}";
        var url = result.TryGetProperty("DOWNLOAD_URL", out var d) ? (d.GetString() ?? "") : "";
        var size = result.TryGetProperty("SIZE", out var s) ? s.AsInt64() : 0L;
        return new AttachedFile { Name = name, DownloadUrl = url, Size = size };
    }

    public async Task<byte[]> DownloadFileAsync(string url, CancellationToken ct = default)
    {
        // A plain GET to the URL as given, outside the throttle and the error parsing;
        // GetByteArrayAsync throws on a non-success status, and the whole file is held in memory.
        return await Http.GetByteArrayAsync(url, ct);
    }

    /// <summary>
    /// Returns the root folder id of the first storage in list order that has a numeric
    /// ROOT_OBJECT_ID, or null when none has one.
    /// </summary>
    public async Task<int?> GetUserStorageRootAsync(CancellationToken ct = default)
    {
        var body = await CallAsync("disk.storage.getList", null, ct);
        using var doc = JsonDocument.Parse(body);
        var result = doc.RootElement.GetProperty("result");
        foreach (var storage in result.EnumerateArray())
        {
            if (storage.TryGetProperty("ROOT_OBJECT_ID", out var rootId) &&
                rootId.ValueKind == JsonValueKind.Number)
            {
                return rootId.AsInt();
            }
        }
        return null;
    }

    public async Task<int> EnsureFolderAsync(string name, CancellationToken ct = default)
    {
        // Everything below works inside that root folder, so the method throws before any folder
        // lookup if it cannot be found.
        var root = await GetUserStorageRootAsync(ct);
        if (!root.HasValue) throw new InvalidOperationException("Не удалось получить корневую папку диска.");
        // ищем существующую папку; дочерние объекты приходят страницами, следующую указывает "next"
        for (int? start = 0; start.HasValue;)
        {
            var body = await CallAsync("disk.folder.getChildren", new { id = root.Value, start = start.Value }, ct);
            using var doc = JsonDocument.Parse(body);
            // "next" is read before the items, so the loop variable is set even when a match
            // returns early; a missing "next" ends the search.
            start = doc.RootElement.TryGetProperty("next", out var next) ? next.AsInt() : null;
            var result = doc.RootElement.GetProperty("result");
            foreach (var item in result.EnumerateArray())
            {
                // A match needs an exact, case-sensitive NAME, TYPE "folder" and an ID; a file
                // with the same name does not count.
                if (item.TryGetProperty("NAME", out var n) && n.GetString() == name &&
                    item.TryGetProperty("TYPE", out var t) && t.GetString() == "folder" &&
                    item.TryGetProperty("ID", out var id))
                    return id.AsInt();
            }
        }
        // создаём папку
        var resp = await CallAsync("disk.folder.addSubFolder", new { rootObjectId = root.Value, data = new { NAME = name } }, ct);
        // Reached only after every page was searched with no match, so a new subfolder is created
        // under the root and its id returned.
        using var d2 = JsonDocument.Parse(resp);
        return d2.RootElement.GetProperty("result").AsInt();
    }

    /// <summary>
    /// Sends the whole content base64-encoded in one request, as a [name, base64] pair. When
    /// attachToTaskId is positive and the reply has an ID, a second call links the file to that
    /// task.
    /// </summary>
    public async Task<string> UploadFileAsync(int folderId, string name, byte[] content, CancellationToken ct = default, int attachToTaskId = 0)
    {
        var b64 = Convert.ToBase64String(content);
        var body = await CallAsync("disk.folder.uploadFile", new { id = folderId, fileContent = new[] { name, b64 }, data = new { NAME = name } }, ct);
        using var doc = JsonDocument.Parse(body);
        var result = doc.RootElement.GetProperty("result");
        // A file uploaded for a task is attached to it, so a later run finds it among the task's
        // files.
        if (attachToTaskId > 0 && result.TryGetProperty("ID", out var fileId))
            await CallAsync("tasks.task.files.attach", new { taskId = attachToTaskId, fileId = fileId.AsInt() }, ct);
        var url = result.TryGetProperty("DETAIL_URL", out var det) ? (det.GetString() ?? "") : "";
        var dl = result.TryGetProperty("DOWNLOAD_URL", out var d) ? (d.GetString() ?? "") : "";
        // Prefers DETAIL_URL and falls back to DOWNLOAD_URL; if both are missing, the result is an
        // empty string.
        return string.IsNullOrWhiteSpace(url) ? dl : url;
    }
}
