/*
 * Copies a Bitrix portal's data into a local folder and pushes such a folder back into a portal
 * through BitrixApiClient. ExportAsync creates one timestamped root folder and, for each chosen
 * user, calls ExportUserAsync. That call collects the user's tasks (from the task cache or the
 * API), comments, attached and Disk files, chats with HTML history, and "My plan" columns, then
 * writes them to that user's data.json. LoadData and LoadDataAll read those files back.
 * ImportAsync replays one user folder into the target portal, matching users by e-mail. Every long
 * loop first waits on the optional WorkGate pause and then checks the cancellation token.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FENVIVEX.BitrixDataSync;

/// <summary>
/// Выгрузка портала в папку и загрузка из папки.
/// Структура папки: data.json + папки chats/ и files/ с копиями.
/// </summary>
public static class ExportImportEngine
{
    /// <summary>
    /// Each user goes into a subfolder of export_&lt;portal&gt;_&lt;stamp&gt; under folderPath. A
    /// limit of exactly 1 is test mode, in which each user export keeps one task and one chat. Any
    /// other limit is passed on to GetUsersAsync and GetChatsAsync. When no users are passed in,
    /// only the webhook owner is exported. An error while exporting one user is counted and logged,
    /// and the loop goes on to the next user.
    /// </summary>
    public static async Task ExportAsync(BitrixApiClient client, string folderPath,
        Action<string> log, Action<int>? progress, CancellationToken ct,
        List<BitrixUser>? selUsers = null, int? limit = null, WorkGate? gate = null,
        bool downloadAvatars = false, bool cacheTasks = false)
    {
        log("Выгрузка данных портала в папку…");
        // The portal name becomes part of the folder name, and the current user is the webhook
        // owner. That owner decides below whether chats and columns can be read.
        var portal = await client.GetPortalNameAsync(ct);
        var owner = await client.GetCurrentUserAsync(ct);
        log("  Портала: " + portal);

        // Test mode is limit == 1 only. limit 2 or more is a real cap on list sizes, and null
        // means no cap.
        var isTest = limit == 1;

        var portalSub = Sanitize(portal);
        // The local time is stamped to the second. Directory.CreateDirectory does not fail if the
        // folder already exists, so two runs in the same second write into the same folder.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var name = "export_" + portalSub + "_" + stamp;
        var rootDir = Path.Combine(folderPath, name);
        Directory.CreateDirectory(rootDir);
        log("  Папка выгрузки: " + rootDir);
        progress?.Invoke(2);

        log("  Загрузка пользователей…");
        // In test mode the user list is loaded without a limit, so the name lookup below covers
        // every portal user and not just the first one.
        var allUsers = await client.GetUsersAsync(ct, limit: isTest ? null : limit);
        // The label is "Name LastName" trimmed, so a user with an empty last name gets just the
        // first name. ToDictionary throws if the API returns the same Id twice.
        var label = allUsers.ToDictionary(u => u.Id, u => ($"{u.Name} {u.LastName}").Trim());

        // Falls back to "ID 42" for an id that is unknown or whose label is empty.
        string Label(int id) => label.TryGetValue(id, out var s) && s.Length > 0 ? s : $"ID {id}";

        // Пользователи для выгрузки: переданный список, иначе — только владелец вебхука.
        List<BitrixUser> users = (selUsers != null && selUsers.Count > 0) ? selUsers : new List<BitrixUser> { owner };
        log($"  Пользователей для выгрузки: {users.Count}.");

        var done = 0;
        var failed = 0;
        foreach (var su in users)
        {
            // The pause is honoured before the cancellation check, so a paused run can still be
            // cancelled once it resumes.
            if (gate != null) await gate.WaitIfPausedAsync(ct);
            ct.ThrowIfCancellationRequested();

            // The subfolder name comes from UserFolderName (e-mail, else name, else user_ID). Two
            // users whose sanitized names match share one folder.
            var folderName = UserFolderName(su);
            var userDir = Path.Combine(rootDir, folderName);
            Directory.CreateDirectory(userDir);
            log("");
            log($"===== Пользователь: {su.DisplayName} (ID {su.Id}) → {folderName} =====");

            try
            {
                // owner.Id is passed so ExportUserAsync can skip chats and columns, which the
                // webhook can only read for its owner.
                await ExportUserAsync(client, su, owner.Id, userDir, portal, label, Label,
                    isTest, downloadAvatars, cacheTasks, log, progress, ct, gate, limit);
                done++;
            }
            catch (Exception ex)
            {
                failed++;
                log("  ! Ошибка выгрузки пользователя " + su.DisplayName + ": " + ex.Message);
            }
        }

        // Each user's export reports progress from 5 to about 95 on its own, so with several users
        // the bar starts over per user. 100 is reported only here.
        progress?.Invoke(100);
        log("");
        log($"Готово. Пользователей выгружено: {done}, ошибок: {failed}.");
        log("Выгрузка завершена.");
    }

    /// <summary>
    /// Выгрузка данных одного пользователя (задачи + чаты + колонки).
    /// </summary>
    private static async Task ExportUserAsync(BitrixApiClient client, BitrixUser su,
        int ownerId, string dir, string portal, Dictionary<int, string> label,
        Func<int, string> Label, bool isTest, bool downloadAvatars, bool cacheTasks,
        Action<string> log, Action<int>? progress, CancellationToken ct,
        WorkGate? gate, int? limit)
    {
        // Per-user layout: data.json beside chats/ (HTML histories and participant lists) and
        // files/ (downloaded attachments). Avatars, when requested, go straight into the user
        // folder.
        var chatsDir = Path.Combine(dir, "chats");
        var filesDir = Path.Combine(dir, "files");
        Directory.CreateDirectory(chatsDir);
        Directory.CreateDirectory(filesDir);

        progress?.Invoke(5);

        if (downloadAvatars)
        {
            if (gate != null) await gate.WaitIfPausedAsync(ct);
            await DownloadAvatarAsync(client, su, dir, log, ct);
        }

        // Tasks are kept only when their ResponsibleId is in this set, which holds just the
        // exported user.
        var selected = new HashSet<int> { su.Id };

        progress?.Invoke(8);

        // Режим «Тест»: берём первую задачу ПОЛЬЗОВАТЕЛЯ, у которой есть файлы.
        List<BitrixTask> tasks;

        // Test mode walks the user's tasks in order and keeps the first one with a downloadable
        // file. It checks task attachments first, then [DISK FILE ID=..] links in the description,
        // then links in each comment, and stops at the first file with a non-blank download URL.
        if (isTest)
        {
            log("  Тест: поиск первой задачи пользователя с файлами…");
            // With cacheTasks on, a stored task list for this webhook replaces the API call.
            // Without a cache hit, all tasks are fetched and the unfiltered list is saved, so the
            // next user in the same run can reuse it.
            var all = cacheTasks ? CacheStorage.LoadTasks(client.Webhook) : null;
            if (all != null)
            {
                all = all.Where(t => selected.Contains(t.ResponsibleId)).ToList();
                log($"  Кэш задач: использован (задач {all.Count}).");
            }
            else
            {
                all = await client.GetTasksAsync(ct, (done, total) =>
                {
                    log($"\r    Просмотрено задач: {done} из {total}");
                    // Maps fetch progress into the 8–20 range. For example 250 of 1000 tasks gives
                    // 8 + (int)3.0 = 11. Math.Max keeps a zero total from dividing by zero.
                    progress?.Invoke(8 + (int)(12.0 * done / Math.Max(1, total)));
                }, responsibleIds: null, gate: gate);
                CacheStorage.SaveTasks(client.Webhook, all);
                log($"  Кэш задач: обновлён (всего {all.Count}).");
                all = all.Where(t => selected.Contains(t.ResponsibleId)).ToList();
            }
            var skippedNoFiles = 0;
            tasks = new List<BitrixTask>();
            foreach (var t in all)
            {
                if (gate != null) await gate.WaitIfPausedAsync(ct);
                ct.ThrowIfCancellationRequested();
                // Any exception while probing a task (attachments, Disk files or comments) is
                // swallowed, and the task counts as having no files.
                var hasFiles = false;
                try
                {
                    if (t.AttachedFileIds.Count > 0)
                    {
                        var files = await client.GetTaskFilesAsync(t.AttachedFileIds, ct);
                        if (files.Any(f => !string.IsNullOrWhiteSpace(f.DownloadUrl))) hasFiles = true;
                    }
                    if (!hasFiles)
                    {
                        var diskIds = ExtractDiskFileIds(t.Description).ToList();
                        if (diskIds.Any())
                        {
                            foreach (var diskId in diskIds)
                            {
                                var af = await client.GetDiskFileAsync(diskId, ct);
                                if (af != null && !string.IsNullOrWhiteSpace(af.DownloadUrl))
                                {
                                    hasFiles = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!hasFiles)
                    {
                        foreach (var c in await client.GetCommentsAsync(t.Id, ct))
                        {
                            foreach (var diskId in ExtractDiskFileIds(c.Message))
                            {
                                var af = await client.GetDiskFileAsync(diskId, ct);
                                if (af != null && !string.IsNullOrWhiteSpace(af.DownloadUrl))
                                {
                                    hasFiles = true;
                                    break;
                                }
                            }
                            if (hasFiles) break;
                        }
                    }
                }
                catch { /* задача недоступна — пропускаем */ }

                // The break makes the task list hold at most one task in test mode.
                if (hasFiles)
                {
                    tasks.Add(t);
                    break;
                }
                skippedNoFiles++;
                // Writes a progress line every 20 tasks without files, so long scans stay visible
                // without a line per task.
                if (skippedNoFiles % 20 == 0) log($"    Задач без файлов просмотрено: {skippedNoFiles}");
            }
            if (tasks.Count > 0)
                log($"  Найдена задача с файлами ID {tasks[0].Id} (ответственный {tasks[0].ResponsibleId}).");
            else
            {
                log("  ! Задач с файлами не найдено — выгружается первая задача пользователя.");
                // If no task has files, the first task of the user is exported instead. A user
                // with no tasks at all gets an empty list.
                tasks = all.Count > 0 ? new List<BitrixTask> { all[0] } : new List<BitrixTask>();
            }
        }
        else
        {
            List<BitrixTask> all;
            var cached = cacheTasks ? CacheStorage.LoadTasks(client.Webhook) : null;
            if (cached != null)
            {
                all = cached;
                log($"  Кэш задач: использован (всего {all.Count}).");
            }
            else
            {
                log("  Загрузка задач…");
                all = await client.GetTasksAsync(ct, (done, total) =>
                {
                    log($"\r    Просмотрено задач: {done} из {total}");
                    progress?.Invoke(8 + (int)(12.0 * done / Math.Max(1, total)));
                }, responsibleIds: null, gate: gate);
                CacheStorage.SaveTasks(client.Webhook, all);
                log($"  Кэш задач: обновлён (всего {all.Count}).");
            }
            // The filter runs after caching, so the cache keeps tasks of all responsible users.
            tasks = all.Where(t => selected.Contains(t.ResponsibleId)).ToList();
        }

        var exportedTasks = new List<ExportedTask>();
        // Only SaveFileAsync increments this, once per file actually written. It counts saved
        // files across all tasks of this user, not references.
        var fileCounter = 0;
        for (var ti = 0; ti < tasks.Count; ti++)
        {
            if (gate != null) await gate.WaitIfPausedAsync(ct);
            ct.ThrowIfCancellationRequested();
            var t = tasks[ti];
            log($"  Задача {ti + 1} из {tasks.Count}: «{SyncEngine.Truncate(t.Title, 60)}» (ID {t.Id})");

            var comments = new List<ExportedComment>();
            // If reading comments fails, the task is still exported, with an empty comment list.
            try
            {
                var cs = await client.GetCommentsAsync(t.Id, ct);
                foreach (var c in cs)
                    comments.Add(new ExportedComment { AuthorId = c.AuthorId, PostDate = c.PostDate, Message = c.Message });
            }
            catch { /* задача без комментариев */ }

            var files = new List<ExportedFile>();
            // Файлы Диска из ссылок [DISK FILE ID=..] в описании и комментариях
            var diskIds = new HashSet<int>();
            // Scans the description and every comment message. The HashSet means a Disk file
            // linked several times in one task is downloaded once for that task.
            foreach (var text in new[] { t.Description }.Concat(comments.Select(c => c.Message)))
                foreach (var diskId in ExtractDiskFileIds(text))
                    diskIds.Add(diskId);
            try
            {
                // An exception here comes from resolving the attachment ids. SaveFileAsync catches
                // its own errors, so one bad download does not stop the remaining files.
                var attachedFiles = await client.GetTaskFilesAsync(t.AttachedFileIds, ct);
                foreach (var f in attachedFiles)
                    await SaveFileAsync(f, t.Id, files);
            }
            catch (Exception ex) { log($"    ! Вложения задачи {t.Id}: {ex.Message}"); }

            // Each Disk file is fetched under its own try, so an unreadable id only skips that
            // file.
            foreach (var diskId in diskIds)
            {
                try
                {
                    var af = await client.GetDiskFileAsync(diskId, ct);
                    if (af != null)
                        await SaveFileAsync(af, t.Id, files);
                }
                catch (Exception ex) { log($"    ! Файл ID {diskId}: {ex.Message}"); }
            }

            exportedTasks.Add(new ExportedTask
            {
                Id = t.Id, Title = t.Title, Description = t.Description,
                ResponsibleId = t.ResponsibleId, CreatedById = t.CreatedById,
                Deadline = t.Deadline, Priority = t.Priority, Status = t.Status,
                Comments = comments,
                Files = files
            });
            // Tasks fill the 20–60 range. For example task 3 of 10 gives 20 + (int)12.0 = 32.
            progress?.Invoke(20 + (int)(40.0 * (ti + 1) / Math.Max(1, tasks.Count)));
        }

        log($"  Задач: {exportedTasks.Count}, файлов: {fileCounter}.");

        progress?.Invoke(62);

        var chats = new List<ExportedChat>();
        // Chats and "My plan" are read only when the exported user is the webhook owner. For
        // anyone else both lists stay empty in data.json.
        var isOwner = su.Id == ownerId;
        if (!isOwner)
            log($"  Чаты: пропущены — вебхук показывает чаты только владельца (ID {ownerId}).");
        else
        {
            log(isTest ? "  Тест: поиск первого чата пользователя…" : "  Загрузка чатов и выгрузка истории…");
            try
            {
                // In test mode no limit is passed, so the first chat that includes the user can be
                // found anywhere in the list. The loop then stops after that chat.
                var chatList = await client.GetChatsAsync(ct, isTest ? null : limit);
                log($"    GetChatsAsync вернул чатов: {chatList.Count}.");
                foreach (var ch in chatList)
                    log($"      ID {ch.ChatId}: «{SyncEngine.Truncate(ch.Title, 50)}»");
                if (chatList.Count == 0)
                    log("    ! Список чатов пуст (im.chat.get/im.chat.list вернул 0 — у вебхук-пользователя нет чатов или нет прав на im).");

                for (var ci = 0; ci < chatList.Count; ci++)
                {
                    if (gate != null) await gate.WaitIfPausedAsync(ct);
                    ct.ThrowIfCancellationRequested();
                    var ch = chatList[ci];
                    var participants = new List<int>();
                    if (ch.IsUserDialog)
                    {
                        // For a one-to-one dialog, the chat id itself is the other user's id; the
                        // exported user, whose dialog it is, is the second participant.
                        participants.Add(ch.ChatId);
                        // When the dialog id equals the user's own id (a chat with oneself), the
                        // user is listed only once.
                        if (ch.ChatId != su.Id) participants.Add(su.Id);
                    }
                    else
                    {
                        // If the participant request fails, the list stays empty and the chat is
                        // skipped by the check below.
                        try { participants = await client.GetChatUsersAsync(ch.ChatId, ct); }
                        catch (Exception ex) { log($"    ! Участники чата {ch.ChatId}: {ex.Message}"); }
                    }

                    // A chat is exported only when the user appears among its participants.
                    if (!participants.Contains(su.Id))
                        continue;

                    var messages = new List<ExportedMessage>();
                    try
                    {
                        // Messages are read page by page through LoadAllMessagesAsync. Any failure
                        // leaves the message list empty, but the chat is still written.
                        var ms = await LoadAllMessagesAsync(client, ch.ChatId, ct, ch.IsUserDialog);
                        foreach (var m in ms)
                            messages.Add(new ExportedMessage { AuthorId = m.AuthorId, Date = m.Date, Message = m.Message });
                    }
                    catch { /* чат без сообщений / нет доступа */ }

                    // A blank title becomes "Чат задачи <EntityId>" for task-bound chats,
                    // otherwise "Чат <ChatId>".
                    var title = string.IsNullOrWhiteSpace(ch.Title)
                        ? (ch.EntityType == "TASKS" ? "Чат задачи " + ch.EntityId : $"Чат {ch.ChatId}")
                        : ch.Title;
                    var html = BuildHistoryHtml(title, messages, Label, portal);
                    var sub = Sanitize(title);
                    // The chat id in the name keeps files apart even when two sanitized titles
                    // match. UTF8Encoding(false) writes the file without a byte-order mark.
                    var histFile = $"chat_{ch.ChatId}_{sub}.html";
                    File.WriteAllText(Path.Combine(chatsDir, histFile), html, new UTF8Encoding(false));

                    var partFile = Path.Combine(chatsDir, $"chat_{ch.ChatId}_{sub}_participants.txt");
                    // The participant list is a readable extra; errors writing it are ignored and
                    // do not affect the chat entry.
                    try
                    {
                        var pb = new StringBuilder();
                        pb.AppendLine($"Чат: {title} (ID {ch.ChatId})");
                        pb.AppendLine($"Участников: {participants.Count}");
                        foreach (var id in participants)
                            pb.AppendLine($"  {id}: {Label(id)}");
                        File.WriteAllText(partFile, pb.ToString(), new UTF8Encoding(false));
                    }
                    catch { }

                    // HistoryFile is stored relative to the user folder as chats/<name>, and
                    // ImportAsync resolves it against the folder it is given.
                    chats.Add(new ExportedChat
                    {
                        ChatId = ch.ChatId, Title = title, Type = ch.Type,
                        EntityType = ch.EntityType, EntityId = ch.EntityId,
                        ParticipantIds = participants,
                        Messages = messages,
                        HistoryFile = Path.Combine("chats", histFile)
                    });
                    log($"  Чат «{SyncEngine.Truncate(title, 50)}»: участников {participants.Count}, сообщений {messages.Count} → {histFile}");
                    if (participants.Count > 0)
                        log("    Участники сохранены в " + Path.GetFileName(partFile));
                    // Chats fill the 62–95 range. For example chat 1 of 4 gives 62 + (int)8.25 =
                    // 70. The loop only runs when Count is above zero.
                    progress?.Invoke(62 + (int)(33.0 * (ci + 1) / chatList.Count));
                    if (isTest) break;
                }
            }
            catch (Exception ex) { log("    ! Чаты: " + ex.Message); }
            log($"  Чатов: {chats.Count}.");
        }

        // «Мой план» можно читать только от имени самого пользователя.
        var stages = new List<ExportedStage>();
        if (!isOwner)
        {
            log($"  «Мой план»: пропущен — колонки принадлежат владельцу вебхука (ID {ownerId}).");
        }
        else
        {
            log($"  Загрузка колонок «Мой план» для {su.DisplayName} (ID {su.Id})…");
            try
            {
                // The stage request is made for this user id with entity type "U".
                var plan = await client.GetStagesAsync(su.Id, "U", ct);
                foreach (var s in plan)
                    stages.Add(new ExportedStage { Title = s.Title, Sort = s.Sort, Color = s.Color });
                log($"    Колонок: {stages.Count}.");
            }
            catch (Exception ex)
            {
                // When the API error text contains METHOD_NOT_FOUND, a hint about the webhook's
                // rights is added to the log line.
                log($"    ! Ошибка загрузки колонок: {ex.Message}" +
                    (ex.Message.Contains("METHOD_NOT_FOUND") ? " (вебхуку не хватает прав на метод tasks.stages.get — расширьте права вебхука)" : ""));
            }
            log($"  Колонок «Мой план»: {stages.Count}.");
        }

        var expUser = new ExportedUser { Id = su.Id, Name = su.Name, LastName = su.LastName, Email = su.Email };
        // PortalName receives the user's display name, and Users holds only this one user.
        // ImportAsync therefore labels other authors as "ID n".
        var data = new ExportData
        {
            PortalName = su.DisplayName,
            ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Users = new List<ExportedUser> { expUser },
            Tasks = exportedTasks,
            Chats = chats,
            Stages = stages
        };
        File.WriteAllText(Path.Combine(dir, "data.json"),
            JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
        log("  Готово. data.json, чаты в папке chats, файлы в папке files.");

        // Скачивает файл в папку files; если файл с таким именем уже есть, к имени добавляется ID задачи.
        async Task SaveFileAsync(AttachedFile file, int taskId, List<ExportedFile> bag)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(file.DownloadUrl))
                {
                    log("    ! Файл " + file.Name + ": пустой URL скачивания.");
                    return;
                }
                // The whole file is downloaded into memory before writing. Any download or write
                // error is caught below and only logged.
                var bytes = await client.DownloadFileAsync(file.DownloadUrl, ct);
                var ext = Path.GetExtension(file.Name);
                var baseName = Sanitize(Path.GetFileNameWithoutExtension(file.Name));
                if (baseName.Length == 0) baseName = $"file_{taskId}";
                var fileName = baseName + ext;
                var savePath = Path.Combine(filesDir, fileName);
                if (File.Exists(savePath))
                {
                    fileName = $"{baseName}_{taskId}{ext}";
                    savePath = Path.Combine(filesDir, fileName);
                }
                File.WriteAllBytes(savePath, bytes);
                // Name keeps the original file name for display and re-upload, while RelativePath
                // points at the sanitized copy under files/.
                bag.Add(new ExportedFile { Name = file.Name, Size = file.Size, RelativePath = Path.Combine("files", fileName) });
                fileCounter++;
                log("    Файл: " + file.Name);
            }
            catch (Exception ex) { log("    ! Файл " + file.Name + ": " + ex.Message); }
        }
    }

    /// <summary>Загружает выгрузку (data.json) из указанной папки.</summary>
    public static ExportData? LoadData(string folderPath)
    {
        // Returns null when data.json is missing, unreadable or not valid JSON. It also returns
        // null when the JSON is the literal null.
        var dataFile = Path.Combine(folderPath, "data.json");
        if (!File.Exists(dataFile)) return null;
        try
        {
            var json = File.ReadAllText(dataFile);
            return JsonSerializer.Deserialize<ExportData>(json);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Загружает все выгрузки из папки: data.json напрямую + подпапки с data.json
    /// (выгрузка для нескольких пользователей).
    /// </summary>
    public static List<(string folder, ExportData data)> LoadDataAll(string folderPath)
    {
        var list = new List<(string, ExportData)>();
        try
        {
            if (File.Exists(Path.Combine(folderPath, "data.json")))
                if (LoadData(folderPath) is { } d) list.Add((folderPath, d));
            foreach (var dir in Directory.EnumerateDirectories(folderPath))
                if (File.Exists(Path.Combine(dir, "data.json")))
                    if (LoadData(dir) is { } d) list.Add((dir, d));
        }
        catch { }
        return list;
    }

    // ================= Загрузка =================
    public static async Task ImportAsync(BitrixApiClient client, string folderPath,
        Action<string> log, Action<int>? progress, CancellationToken ct,
        List<int>? userIds = null, int? limit = null, WorkGate? gate = null,
        bool uploadAvatars = false)
    {
        log("Загрузка данных из папки…");

        var dataFile = Path.Combine(folderPath, "data.json");
        if (!File.Exists(dataFile))
            throw new InvalidOperationException(
                "В выбранной папке нет файла data.json.\n\nПапка: " + folderPath);

        ExportData data;
        try
        {
            var json = File.ReadAllText(dataFile);
            data = JsonSerializer.Deserialize<ExportData>(json)
                ?? throw new InvalidOperationException("Файл data.json пуст или повреждён.");
        }
        catch (Exception ex) { throw new InvalidOperationException("Не удалось прочитать файл: " + ex.Message, ex); }

        // The current webhook user is the fallback for every user that cannot be matched. All "My
        // plan" columns are also created for this user.
        var me = await client.GetCurrentUserAsync(ct);

        log($"  Папка: {folderPath} (портал «{data.PortalName}», задач: {data.Tasks.Count}, чатов: {data.Chats.Count}).");

        // An empty or null selection means no filtering.
        var selected = (userIds != null && userIds.Count > 0) ? new HashSet<int>(userIds) : null;
        if (selected != null)
            log($"  Выбрано пользователей: {selected.Count}.");

        log("  Сопоставление пользователей по e-mail…");
        var all = await client.GetUsersAsync(ct);
        // Target users are keyed by lower-cased e-mail, and users without an e-mail are left out.
        // When two share an address, the first returned wins.
        var boxedByEmail = all.Where(u => !String.IsNullOrWhiteSpace(u.Email))
            .GroupBy(u => u.Email.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());
        // ToDictionary throws if data.Users contains the same Id twice.
        var exportedById = data.Users.ToDictionary(u => u.Id, u => u);

        int MapUserId(int id)
        {
            if (id <= 0) return me.Id;
            if (!exportedById.TryGetValue(id, out var eu)) return me.Id;
            var email = eu.Email?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(email)) return me.Id;
            return boxedByEmail.TryGetValue(email, out var u) ? u.Id : me.Id;
        }

        // Only users present in data.Users get a name. Any other id is shown as "ID n".
        string Label(int id) => exportedById.TryGetValue(id, out var u) ? $"{u.Name} {u.LastName}".Trim() : $"ID {id}";

        // Загрузка аватарок (опционально)
        var done = 0;
        var failed = 0;
        if (uploadAvatars)
        {
            progress?.Invoke(5);
            log("  Загрузка аватарок…");
            // Avatar images are looked for only directly in folderPath, with the extensions .jpg,
            // .jpeg, .png or .gif.
            var avatarFiles = Directory.EnumerateFiles(folderPath)
                .Where(f => new[] { ".jpg", ".jpeg", ".png", ".gif" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();

            foreach (var eu in data.Users.Where(u => selected == null || selected.Contains(u.Id)))
            {
                if (gate != null) await gate.WaitIfPausedAsync(ct);
                ct.ThrowIfCancellationRequested();
                // The limit counts avatar attempts. done and failed are still zero before this
                // loop, so they only hold avatar results here.
                if (limit.HasValue && done + failed >= limit.Value) break;

                var targetId = MapUserId(eu.Id);
                if (targetId <= 0) continue;

                // Rebuilds the same UserFolderName that DownloadAvatarAsync used as the image file
                // name, so the two match by name without extension, ignoring case.
                var name = UserFolderName(new BitrixUser
                {
                    Id = eu.Id, Name = eu.Name, LastName = eu.LastName, Email = eu.Email
                });
                var avatarPath = avatarFiles.FirstOrDefault(f =>
                    Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
                if (avatarPath == null) continue;

                try
                {
                    await client.UpdateUserPhotoAsync(targetId, avatarPath, ct);
                    log($"  Аватар {eu.Name} {eu.LastName} (ID {targetId}): загружен.");
                    done++;
                }
                catch (Exception ex)
                {
                    failed++;
                    log($"  ! Аватар {eu.Name} {eu.LastName}: {ex.Message}");
                }
            }
        }

        // Задачи
        progress?.Invoke(5);
        log("  Создание задач…");
        // Tasks are merged by trimmed, lower-cased title within this run. A later task with the
        // same title gets its comments and files added to the first one created. Blank titles are
        // never merged.
        var boxedTaskByTitle = new Dictionary<string, int>();
        // The Disk folder for files is created at most once per run, on the first task that has
        // files.
        var filesFolderId = 0;
        var filesFolderReady = false;

        for (var i = 0; i < data.Tasks.Count; i++)
        {
            if (gate != null) await gate.WaitIfPausedAsync(ct);
            ct.ThrowIfCancellationRequested();
            // The limit is compared with the task index in data.Tasks, so tasks skipped by the
            // selection also count toward it.
            if (limit.HasValue && i >= limit.Value) break;

            var t = data.Tasks[i];
            // Selection uses the exported ResponsibleId, before any mapping to target users.
            if (selected != null && !selected.Contains(t.ResponsibleId)) continue;

            log($"  Задача {i + 1} из {data.Tasks.Count}: «{SyncEngine.Truncate(t.Title, 60)}»");

            // Keeps the original author and responsible person as text, because the task itself is
            // created under mapped or fallback users.
            var desc = t.Description + $"\n\n[Импортировано из файла «{data.PortalName}». Автор: {Label(t.CreatedById)}. " +
                       $"Ответственный: {Label(t.ResponsibleId)}.]";
            var taskFields = new Dictionary<string, object?>
            {
                ["TITLE"] = t.Title,
                ["DESCRIPTION"] = desc,
                ["PRIORITY"] = t.Priority,
                ["RESPONSIBLE_ID"] = MapUserId(t.ResponsibleId)
            };
            // DEADLINE is sent only when it is not blank.
            if (!string.IsNullOrWhiteSpace(t.Deadline)) taskFields["DEADLINE"] = t.Deadline;

            var titleKey = t.Title.Trim().ToLowerInvariant();
            try
            {
                int id;
                if (titleKey.Length > 0 && boxedTaskByTitle.TryGetValue(titleKey, out id))
                {
                    // задача уже есть в коробке
                }
                else
                {
                    // If AddTaskAsync throws, the outer catch counts the whole task as failed and
                    // no comments or files are added.
                    id = await client.AddTaskAsync(taskFields, ct);
                    if (titleKey.Length > 0) boxedTaskByTitle[titleKey] = id;
                }

                // Комментарии
                foreach (var c in t.Comments.OrderBy(c => c.PostDate))
                {
                    try
                    {
                        var prefix = $"**{Label(c.AuthorId)} ({c.PostDate})**";
                        var msg = prefix + "\n" + c.Message;
                        await client.AddCommentAsync(id, msg, ct);
                    }
                    catch { /* комментарий не критичен */ }
                }

                // Файлы — перезаливаем в папку «Перенесённые файлы» и добавляем ссылки в описание
                if (t.Files.Count > 0)
                {
                    if (!filesFolderReady)
                    {
                        filesFolderId = await client.EnsureFolderAsync("Перенесённые файлы", ct);
                        filesFolderReady = true;
                    }
                    var uploadedLinks = new List<string>();
                    foreach (var f in t.Files)
                    {
                        // ResolveInside rejects paths that lead outside the import folder. Those,
                        // and files that no longer exist, are logged and skipped.
                        var filePath = ResolveInside(folderPath, f.RelativePath);
                        if (filePath == null || !File.Exists(filePath))
                        {
                            log($"    ! Файл {f.Name}: не найден в папке");
                            continue;
                        }
                        try
                        {
                            var bytes = await File.ReadAllBytesAsync(filePath, ct);
                            var url = await client.UploadFileAsync(filesFolderId, f.Name, bytes, ct);
                            // Size is shown in KB with no decimals. For example 10240 bytes gives
                            // "10 КБ".
                            uploadedLinks.Add($"{f.Name} ({f.Size / 1024.0:F0} КБ) — {url}");
                        }
                        catch (Exception ex)
                        {
                            log($"    ! Файл {f.Name}: {ex.Message}");
                        }
                    }
                    if (uploadedLinks.Count > 0)
                    {
                        // The new description is built from this task's own desc plus the uploaded
                        // links, and it replaces the task's description in one update.
                        var desc2 = desc + "\n\n**Файлы из выгрузки:**\n" + string.Join("\n", uploadedLinks);
                        await client.UpdateTaskAsync(id, new Dictionary<string, object?> { ["DESCRIPTION"] = desc2 }, ct);
                    }
                }

                // A task counts as done even if some comments or files failed.
                done++;
                log($"  Задача «{SyncEngine.Truncate(t.Title, 50)}» → ID {id} (комментариев: {t.Comments.Count}).");
            }
            catch (Exception ex) { failed++; log("  ! Задача «" + SyncEngine.Truncate(t.Title, 50) + "»: " + ex.Message); }

            // Tasks fill the 5–65 range, and Math.Max guards an empty task list.
            progress?.Invoke(5 + (int)(60.0 * (i + 1) / Math.Max(1, data.Tasks.Count)));
        }

        // Чаты
        if (data.Chats.Count > 0)
        {
            progress?.Invoke(68);
            log("  Создание чатов…");
            // Chats are merged by trimmed, lower-cased title just like tasks. Messages from a
            // later chat with the same title go into the chat created first.
            var boxedChatByTitle = new Dictionary<string, int>();
            // Zero means the "История чатов" folder has not been created yet. It is ensured only
            // when a history file is actually found.
            var historyFolderId = 0;
            for (var i = 0; i < data.Chats.Count; i++)
            {
                if (gate != null) await gate.WaitIfPausedAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (limit.HasValue && i >= limit.Value) break;

                var ch = data.Chats[i];
                // A chat is imported when at least one of its exported participants is selected.
                if (selected != null && !ch.ParticipantIds.Any(selected.Contains)) continue;

                log($"  Чат {i + 1} из {data.Chats.Count}: «{SyncEngine.Truncate(ch.Title, 50)}»");
                var titleKey = ch.Title.Trim().ToLowerInvariant();
                try
                {
                    int chatId;
                    if (titleKey.Length > 0 && boxedChatByTitle.TryGetValue(titleKey, out chatId))
                    {
                        // чат с таким названием уже создан
                    }
                    else
                    {
                        // One-to-one dialogs (type "user") are recreated as group chats of type
                        // CHAT. Other types are passed through unchanged.
                        var chatType = ch.Type == "user" ? "CHAT" : ch.Type;
                        chatId = await client.CreateChatAsync(ch.Title, chatType, ch.EntityType, ch.EntityId, ct);
                        if (titleKey.Length > 0) boxedChatByTitle[titleKey] = chatId;
                    }

                    // Distinct is needed because all unmatched participants map to the same me.Id.
                    // A failure to add members is ignored and the chat is still filled.
                    var members = ch.ParticipantIds.Select(MapUserId).Where(u => u > 0).Distinct().ToList();
                    try { await client.AddChatUsersAsync(chatId, members, ct); } catch { }

                    // Each message failure increments failed, so one chat can add several errors
                    // to the total.
                    foreach (var m in ch.Messages.OrderBy(m => m.Date))
                    {
                        try
                        {
                            var prefix = $"**{Label(m.AuthorId)} ({m.Date})**";
                            var msg = prefix + "\n" + m.Message;
                            await client.AddMessageAsync(chatId, msg, ct);
                        }
                        catch (Exception ex) { failed++; log("    ! Сообщение: " + ex.Message); }
                    }

                    // The saved HTML history is uploaded to Disk as a file in addition to the
                    // messages replayed above.
                    if (!string.IsNullOrWhiteSpace(ch.HistoryFile))
                    {
                        var hp = ResolveInside(folderPath, ch.HistoryFile);
                        if (hp != null && File.Exists(hp))
                        {
                            if (historyFolderId == 0) historyFolderId = await client.EnsureFolderAsync("История чатов", ct);
                            try
                            {
                                var bytes = await File.ReadAllBytesAsync(hp, ct);
                                await client.UploadFileAsync(historyFolderId, Path.GetFileName(hp), bytes, ct);
                                log("    История загружена: " + Path.GetFileName(hp));
                            }
                            catch (Exception ex) { log("    ! История: " + ex.Message); }
                        }
                    }

                    done++;
                    log($"  Чат «{SyncEngine.Truncate(ch.Title, 50)}» → ID {chatId} (сообщений: {ch.Messages.Count}).");
                }
                catch (Exception ex) { failed++; log("  ! Чат «" + SyncEngine.Truncate(ch.Title, 50) + "»: " + ex.Message); }
                // Chats fill the 68–95 range.
                progress?.Invoke(68 + (int)(27.0 * (i + 1) / Math.Max(1, data.Chats.Count)));
            }
        }

        // Колонки «Мой план» — перенос из выгрузки.
        if (data.Stages.Count > 0)
        {
            log("  Перенос колонок «Мой план»…");
            foreach (var s in data.Stages)
            {
                ct.ThrowIfCancellationRequested();
                // Columns are created for the webhook user with entity type "U" and their exported
                // sort order. Unlike the other loops, this one does not wait on the pause gate.
                try { await client.AddStageAsync(s.Title, me.Id, "U", s.Sort, ct); }
                catch (Exception ex) { failed++; log("  ! Колонка «" + SyncEngine.Truncate(s.Title, 40) + "»: " + ex.Message); }
            }
        }

        progress?.Invoke(100);
        log($"Импорт завершён. Перенесено: {done}, ошибок: {failed}.");
    }

    /// <summary>
    /// Reads a chat's history in pages of 50, passing the smallest id seen so far as the next
    /// cursor, starting from 0. The 5000 cap is checked before each request, so up to 5049 messages
    /// can be collected. A failed request ends paging and keeps what was read. The result is
    /// de-duplicated by Id and sorted ascending.
    /// </summary>
    private static async Task<List<ChatMessage>> LoadAllMessagesAsync(BitrixApiClient client, int chatId, CancellationToken ct, bool isUserDialog = false)
    {
        var all = new List<ChatMessage>();
        var lastId = 0;
        while (all.Count < 5000)
        {
            List<ChatMessage> page;
            try { page = await client.GetChatMessagesAsync(chatId, lastId, 50, ct, isUserDialog); }
            catch { break; }
            if (page.Count == 0) break;

            var minId = page.Min(m => m.Id);
            all.AddRange(page);
            // Stops when a page does not go below the previous cursor, which prevents an endless
            // loop on a repeated page.
            if (lastId != 0 && minId >= lastId) break;
            lastId = minId;
            // A page shorter than 50 is treated as the last one.
            if (page.Count < 50) break;
        }
        return all.GroupBy(m => m.Id).Select(g => g.First()).OrderBy(m => m.Id).ToList();
    }

    /// <summary>
    /// Every piece of text is HTML-encoded first. Newlines are turned into &lt;br&gt; afterwards,
    /// so those tags are not escaped themselves.
    /// </summary>
    private static string BuildHistoryHtml(string title, List<ExportedMessage> messages, Func<int, string> userLabel, string portalName)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(HtmlEncode(title)).Append("</title></head><body>");
        sb.Append($"<h1>{HtmlEncode(title)}</h1>");
        sb.Append($"<p><i>Экспорт истории чата из {HtmlEncode(portalName)}, сообщений: {messages.Count}</i></p>");
        sb.Append("<hr>");
        foreach (var m in messages)
        {
            sb.Append("<p><b>").Append(HtmlEncode(userLabel(m.AuthorId))).Append("</b> ");
            sb.Append("<i>").Append(HtmlEncode(m.Date)).Append("</i><br>");
            sb.Append(HtmlEncode(m.Message).Replace("\n", "<br>"));
            sb.Append("</p>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Treats null as an empty string so missing titles, dates or messages render as nothing.
    /// </summary>
    private static string HtmlEncode(string s)
        => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>Полный путь к файлу выгрузки; null, если путь выходит за пределы папки.</summary>
    private static string? ResolveInside(string baseDir, string? relative)
    {
        if (string.IsNullOrEmpty(relative)) return null;
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// PhotoUrl may be an http(s) address or a numeric Disk file id, which is first resolved to its
    /// download URL. Any other value is handed to DownloadFileAsync as given. Any error is logged
    /// and the export carries on without an avatar.
    /// </summary>
    private static async Task DownloadAvatarAsync(BitrixApiClient client, BitrixUser user, string dir,
        Action<string> log, CancellationToken ct)
    {
        var src = user.PhotoUrl ?? "";
        if (string.IsNullOrWhiteSpace(src))
        {
            log($"  Аватар пользователя {user.DisplayName} (ID {user.Id}): не задан.");
            return;
        }
        try
        {
            var url = src;
            if (!src.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(src, out var diskId))
            {
                var af = await client.GetDiskFileAsync(diskId, ct);
                if (af == null || string.IsNullOrWhiteSpace(af.DownloadUrl))
                {
                    log($"  Аватар пользователя {user.DisplayName} (ID {user.Id}): файл не найден.");
                    return;
                }
                url = af.DownloadUrl;
            }
            var bytes = await client.DownloadFileAsync(url, ct);
            var folderName = UserFolderName(user);
            // Takes the extension from the URL path. An empty extension, or one longer than five
            // characters (".jpeg" still fits), becomes .jpg.
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            if (string.IsNullOrWhiteSpace(ext) || ext.Length > 5) ext = ".jpg";
            // Saved as <UserFolderName><ext> in the user folder, which is the name ImportAsync
            // looks for when uploading avatars.
            var avatarPath = Path.Combine(dir, folderName + ext);
            File.WriteAllBytes(avatarPath, bytes);
            log($"  Аватар пользователя {user.DisplayName} (ID {user.Id}): {Path.GetFileName(avatarPath)}");
        }
        catch (Exception ex)
        {
            log($"  ! Аватар пользователя {user.DisplayName} (ID {user.Id}): {ex.Message}");
        }
    }

    /// <summary>Идентификаторы файлов Диска из описания/комментария: [DISK FILE ID=##].</summary>
    private static IEnumerable<int> ExtractDiskFileIds(string text)
    {
        if (string.IsNullOrEmpty(text)) return Enumerable.Empty<int>();
        const string marker = "[DISK FILE ID=";
        var ids = new List<int>();
        var pos = 0;
        while ((pos = text.IndexOf(marker, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var start = pos + marker.Length;
            var end = text.IndexOf(']', start);
            if (end < 0) break;
            if (int.TryParse(text.Substring(start, end - start), out var n)) ids.Add(n);
            pos = end + 1;
        }
        return ids;
    }

    private static string Sanitize(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "untitled";
        var result = string.Concat(s.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
        result = result.Trim('_');
        if (result.Length > 40) result = result.Substring(0, 40);
        return result.Length > 0 ? result : "untitled";
    }

    /// <summary>Папка пользователя внутри выгрузки: e-mail, иначе Имя_Фамилия, иначе user_ID.</summary>
    public static string UserFolderName(BitrixUser u)
    {
        if (!string.IsNullOrWhiteSpace(u.Email))
            return Sanitize(u.Email);
        var fio = (u.Name + "_" + u.LastName).Trim('_');
        if (fio.Length > 0) return Sanitize(fio);
        return $"user_{u.Id}";
    }

    // ================= Демо-режим =================
    public static async Task RunDemoAsync(bool export, Action<string> log, Action<int>? progress, CancellationToken ct)
    {
        log(export ? "Выгрузка данных портала в папку…" : "Загрузка данных из папки…");
        log("Режим: ДЕМО. Реальные данные не читаются и не изменяются.");
        await DemoDelayAsync(ct);
        log("  Портала: demo.bitrix24.ru (демо).");
        progress?.Invoke(2);
        log("  Загрузка пользователей…");
        await DemoDelayAsync(ct);
        progress?.Invoke(40);
        log("  Задач: 5, файлов: 2.");
        await DemoDelayAsync(ct);
        log("  Чат «Общий проект» → chat_3_Общий_проект.html (42 сообщений).");
        await DemoDelayAsync(ct);
        progress?.Invoke(80);
        log("  Колонок «Мой план»: 3.");
        await DemoDelayAsync(ct);
        progress?.Invoke(100);
        log(export ? "  Файл data.json сохранён (ДЕМО)." : "  Задача «Разработать интерфейс демо» → ID 1 (комментариев: 3).");
        log("Операция завершена.");
    }

    /// <summary>
    /// Waits 320 ms by default and ends early with an exception when the token is cancelled.
    /// </summary>
    internal static async Task DemoDelayAsync(CancellationToken token, int ms = 320)
    {
        await Task.Delay(ms, token);
    }
}
