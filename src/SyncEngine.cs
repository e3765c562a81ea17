/*
 * Copies data from a cloud Bitrix24 portal to a boxed one through two webhook clients, or only
 * imitates the run in demo mode. RunAsync first checks both connections and loads both user lists,
 * since users are matched only by lowercased e-mail. It then walks the selected users in order,
 * moving each one's avatar, tasks with comments and attachments, "My plan" columns, chats and chat
 * history. Boxed tasks and chats are found by normalized title, and merge or replace mode decides
 * whether a match is updated or deleted and created again. Per-item failures are logged and
 * skipped, while failed setup requests end the whole run.
 */
using System.Linq;
using System.Text;

namespace FENVIVEX.BitrixDataSync;

public static class SyncEngine
{
    /// <summary>
    /// Setup requests wrapped in Guard abort the run with an InvalidOperationException. Later
    /// per-task, per-stage and per-chat errors are only logged. The gate and the token are checked
    /// before each user, each task and each chat, so a pause or cancel takes effect between items
    /// and never inside one.
    /// </summary>
    public static async Task RunAsync(CloudBoxSettings s, List<BitrixUser> selectedUsers, SyncOptions o, Action<string> log, CancellationToken ct, Func<BitrixUser, bool>? confirmBoxedUserNotFound = null, WorkGate? gate = null, bool transferAvatar = false)
    {
        log("Запуск синхронизации…");
        var cloud = new BitrixApiClient(s.CloudWebhook);
        var boxed = new BitrixApiClient(s.BoxedWebhook);

        // Проверка обоих подключений
        log("Проверка соединения с облачным порталом…");
        // Both connection checks finish before anything is read or written, so a webhook that
        // lacks rights stops the run with no partial changes.
        var cloudPortal = await Guard("облачный портал", cloud.GetPortalNameAsync(ct));
        var cloudMe = await Guard("облачный портал", cloud.GetCurrentUserAsync(ct));
        log($"  OK: {cloudPortal}");

        log("Проверка соединения с коробочным порталом…");
        var boxedPortal = await Guard("коробочный портал", boxed.GetPortalNameAsync(ct));
        var boxedMe = await Guard("коробочный портал", boxed.GetCurrentUserAsync(ct));
        log($"  OK: {boxedPortal}");

        // E-mail в Битрикс24 уникален: сопоставление пользователей выполняется только по e-mail.
        // Если совпадения нет — данные переносятся владельцу вебхука коробки с пометкой об исходном пользователе.
        log("Загрузка пользователей (сопоставление по e-mail)…");
        var cloudUsers = await Guard("облачный портал (user.get)", cloud.GetUsersAsync(ct));
        var boxedUsers = await Guard("коробочный портал (user.get)", boxed.GetUsersAsync(ct));
        // Users without an e-mail are left out. When two boxed users share an e-mail that differs
        // only in letter case, the first one returned wins.
        var boxedByEmail = boxedUsers.Where(u => !string.IsNullOrWhiteSpace(u.Email))
                                     .GroupBy(u => u.Email.ToLowerInvariant())
                                     .ToDictionary(g => g.Key, g => g.First());

        // Linear search over the cloud list on every call; a null result means the id is not among
        // the loaded cloud users.
        BitrixUser? CloudUser(int id) => cloudUsers.FirstOrDefault(u => u.Id == id);

        int Map(int cloudId)
        {
            if (cloudId <= 0) return boxedMe.Id;
            var cu = CloudUser(cloudId);
            if (cu is null || string.IsNullOrWhiteSpace(cu.Email)) return boxedMe.Id;
            return boxedByEmail.TryGetValue(cu.Email.ToLowerInvariant(), out var bu) ? bu.Id : boxedMe.Id;
        }

        // Used in texts written to the boxed portal, so it shows the cloud name; an unknown id 42
        // becomes "ID 42".
        string CoworkerLabel(int cloudId)
        {
            var cu = CloudUser(cloudId);
            return cu is not null ? cu.DisplayName : $"ID {cloudId}";
        }

        log($"  Облако: {cloudUsers.Count} пользователей, коробка: {boxedUsers.Count}.");
        log("Режим переноса: " + (o.Mode == SyncMode.Merge ? "Слияние (обновить существующее)" : "Перезапись (заменить существующее)") + ".");

        // With tasks off the list is empty and no cloud task request is made.
        var allTasks = o.SyncTasks ? await Guard("облачный портал (tasks.task.list)", cloud.GetTasksAsync(ct)) : new List<BitrixTask>();
        log($"Задач видно вебхуку: {allTasks.Count}.");
        // Filled inside the per-user task query, so a task id is only migrated once per run even
        // if a user is listed twice.
        var processedTaskIds = new HashSet<int>();

        // Maps a trimmed, lowercased title to the first boxed task with that title. This is the
        // only way an earlier copy of a task is recognised, so tasks with the same title collapse
        // onto one boxed task.
        var boxedTaskByTitle = new Dictionary<string, int>();
        if (o.SyncTasks)
        {
            var boxedTasks = await Guard("коробочный портал (tasks.task.list)", boxed.GetTasksAsync(ct));
            boxedTaskByTitle = boxedTasks.Where(t => !string.IsNullOrWhiteSpace(t.Title))
                                         .GroupBy(t => t.Title.Trim().ToLowerInvariant())
                                         .ToDictionary(g => g.Key, g => g.First().Id);
            log($"Задач в коробке: {boxedTasks.Count}.");
        }

        var boxedChatByTitle = new Dictionary<string, int>();
        if (o.SyncChat)
        {
            // Not wrapped in Guard, so a failure here ends the run with the client's own
            // exception.
            var boxedChats = await boxed.GetChatsAsync(ct);
            boxedChatByTitle = boxedChats.Where(c => !string.IsNullOrWhiteSpace(c.Title))
                                         .GroupBy(c => c.Title.Trim().ToLowerInvariant())
                                         .ToDictionary(g => g.Key, g => g.First().ChatId);
            log($"Чатов в коробке: {boxedChats.Count}.");
        }

        // список чатов облака и его участников — для чатов/истории
        var allChats = new List<BitrixChat>();
        // Keyed by the chat itself: a personal dialog's id is a user id and may equal a group
        // chat's id.
        var chatParticipants = new Dictionary<BitrixChat, List<int>>();
        if (o.SyncChat)
        {
            allChats = await cloud.GetChatsAsync(ct);
            log($"Чатов видно вебхуку: {allChats.Count}. Загрузка участников…");
            foreach (var ch in allChats)
            {
                // A personal dialog's ChatId is the partner's user id, so the participants are
                // that id plus the webhook owner.
                if (ch.IsUserDialog)
                {
                    var p = new List<int> { ch.ChatId };
                    if (cloudMe.Id > 0 && !p.Contains(cloudMe.Id)) p.Add(cloudMe.Id);
                    chatParticipants[ch] = p;
                }
                else
                {
                    // A failed member request leaves an empty list, and the chat loop treats an
                    // empty list as "do not filter by membership".
                    try { chatParticipants[ch] = await cloud.GetChatUsersAsync(ch.ChatId, ct); }
                    catch { chatParticipants[ch] = new List<int>(); }
                }
            }
        }

        // Stays 0 when file sync is off; MigrateFilesAsync is only called with file sync on.
        int filesFolderId = 0;
        if (o.SyncFiles)
        {
            // The returned folder id receives every uploaded task attachment.
            filesFolderId = await boxed.EnsureFolderAsync("Перенесённые файлы", ct);
            log($"Папка для файлов в коробке готова (ID {filesFolderId}).");
        }

        int historyFolderId = 0;
        if (o.SyncChatHistory)
        {
            // Receives the HTML history exports uploaded in the chat loop.
            historyFolderId = await boxed.EnsureFolderAsync("История чатов", ct);
            log($"Папка для истории чатов в коробке готова (ID {historyFolderId}).");
        }

        // Only tasks are counted; chats, stages, comments and files log their errors without
        // touching these totals.
        int done = 0, failed = 0;
        // Shared across all selected users so a chat is handled at most once per run.
        var processedChats = new HashSet<BitrixChat>();

        foreach (var su in selectedUsers)
        {
            if (gate is not null) await gate.WaitIfPausedAsync(ct);
            ct.ThrowIfCancellationRequested();
            log("");
            log($"===== Пользователь: {su.DisplayName} (ID {su.Id}) =====");

            // Runs before the e-mail check, so the avatar is attempted even for a user who is then
            // skipped.
            if (transferAvatar)
                await TransferAvatarAsync(cloud, boxed, su, Map, boxedMe, log, ct);

            // Если e-mail не найден в коробке — переносим на администратора вебхука коробки.
            bool hasMatch = !string.IsNullOrWhiteSpace(su.Email) && boxedByEmail.ContainsKey(su.Email.Trim().ToLowerInvariant());
            // Without a callback, an unmatched user is processed without asking, and Map sends
            // their data to the boxed webhook owner.
            if (!hasMatch)
            {
                string mailInfo = string.IsNullOrWhiteSpace(su.Email) ? "(e-mail не указан)" : su.Email;
                log($"  Внимание: e-mail «{mailInfo}» не найден в коробочном портале.");
                if (confirmBoxedUserNotFound is not null)
                {
                    if (!confirmBoxedUserNotFound(su))
                    {
                        log("  Пользователь пропущен (не подтверждён перенос).");
                        continue;
                    }
                    log($"  Продолжено: данные будут привязаны к владельцу вебхука коробки ({boxedMe.DisplayName}).");
                }
            }

            if (o.SyncTasks)
            {
                // The Where with processedTaskIds.Add drops any task id already taken, because Add
                // returns false for it; ToList fixes the set before the loop starts.
                var tasks = allTasks.Where(t => t.ResponsibleId == su.Id).Where(t => processedTaskIds.Add(t.Id)).ToList();
                log($"Задач пользователя: {tasks.Count}.");
                int idx = 0;
                foreach (var t in tasks)
                {
                    if (gate is not null) await gate.WaitIfPausedAsync(ct);
                    ct.ThrowIfCancellationRequested();
                    idx++;
                    log($"Задача {idx}/{tasks.Count}: «{Truncate(t.Title, 60)}»");
                    // The footnote keeps the original author and responsible names, since
                    // RESPONSIBLE_ID may fall back to the boxed webhook owner.
                    var desc = t.Description + $"\n\n[Перенесено из облачного Битрикс24. Автор: {CoworkerLabel(t.CreatedById)}. Ответственный: {CoworkerLabel(t.ResponsibleId)}.]";
                    var fields = new Dictionary<string, object?>
                    {
                        ["TITLE"] = t.Title,
                        ["DESCRIPTION"] = desc,
                        ["PRIORITY"] = t.Priority,
                        ["RESPONSIBLE_ID"] = Map(t.ResponsibleId),
                    };
                    // DEADLINE is sent only when the cloud task has one, so an update in merge
                    // mode does not send an empty deadline.
                    if (!string.IsNullOrWhiteSpace(t.Deadline)) fields["DEADLINE"] = t.Deadline;

                    var key = t.Title.Trim().ToLowerInvariant();
                    int existingId = 0;
                    // An empty or blank title gives an empty key, which never counts as an
                    // existing task.
                    bool exists = key.Length > 0 && boxedTaskByTitle.TryGetValue(key, out existingId);

                    // In replace mode the old task is deleted first and a new one is created
                    // below. If the delete fails, exists is still cleared, so creation is
                    // attempted anyway.
                    if (exists && o.Mode == SyncMode.Replace)
                    {
                        try
                        {
                            await boxed.DeleteTaskAsync(existingId, ct);
                            boxedTaskByTitle.Remove(key);
                            exists = false;
                            log($"  Существующая задача {existingId} удалена (перезапись).");
                        }
                        catch (Exception ex)
                        {
                            log($"  ! Не удалось удалить существующую задачу {existingId}: {ex.Message}");
                            exists = false; // дальше пробуем создать новую
                        }
                    }

                    int targetId;
                    if (exists)
                    {
                        // A failed update counts as an error, and continue skips comments and
                        // files for this task.
                        try { await boxed.UpdateTaskAsync(existingId, fields, ct); done++; log($"  → обновлена (ID {existingId}, слияние)"); targetId = existingId; }
                        catch (Exception ex) { failed++; log($"  ! Ошибка обновления задачи: {ex.Message}"); continue; }
                    }
                    else
                    {
                        // A failed create likewise skips comments and files, since there is no
                        // target id to attach them to.
                        try { targetId = await boxed.AddTaskAsync(fields, ct); }
                        catch (Exception ex) { failed++; log($"  ! Ошибка создания задачи: {ex.Message}"); continue; }
                        // In merge mode later cloud tasks with the same title in this run will find
                        // this task as the existing one; replace mode must not delete it again.
                        if (key.Length > 0 && o.Mode == SyncMode.Merge) boxedTaskByTitle[key] = targetId;
                        // Comments and files below go to targetId whether the task was updated or
                        // newly created.
                        done++; log($"  → создана (ID {targetId})");
                    }

                    // Комментарии
                    await MigrateCommentsAsync(cloud, boxed, t, targetId, CoworkerLabel, log, ct);

                    // Файлы
                    if (o.SyncFiles && t.AttachedFileIds.Count > 0)
                        await MigrateFilesAsync(cloud, boxed, t, targetId, t.Description, filesFolderId, log, ct);
                }
            }

            // «Мой план» — per-user стадии (колонки), только для самого владельца вебхука.
            if (o.SyncMyPlan)
            {
                // Stages of type "U" belong to one user, and only the webhook owner's columns are
                // reachable, so every other selected user is skipped here.
                if (su.Id != cloudMe.Id)
                    log($"  «Мой план»: пропущен — колонки принадлежат владельцу вебхука (ID {cloudMe.Id}).");
                else
                {
                    log("Перенос колонок «Мой план»…");
                    // For an unmatched owner Map falls back to boxedMe.Id, so the columns land on
                    // the boxed webhook owner.
                    int targetUserId = Map(su.Id);
                    try
                    {
                        var cloudStages = await cloud.GetStagesAsync(su.Id, "U", ct);
                        var targetStages = await boxed.GetStagesAsync(targetUserId, "U", ct);

                        // Replace removes every boxed column with a positive id, then empties the
                        // list so that every cloud title is added below. A column that fails to
                        // delete stays, and its title is not protected from being added again.
                        if (o.Mode == SyncMode.Replace)
                        {
                            // Перезаписать план в коробке: удалить «пользовательские» колонки и добавить облачные.
                            foreach (var st in targetStages.Where(x => x.Id > 0).ToList())
                            {
                                try { await boxed.DeleteStageAsync(st.Id, ct); log($"  Колонка «{Truncate(st.Title, 40)}» удалена (перезапись)."); }
                                catch (Exception ex) { log($"  ! Не удалось удалить колонку «{Truncate(st.Title, 40)}»: {ex.Message}"); }
                            }
                            targetStages = new List<Stage>();
                        }

                        // Titles are compared trimmed and lowercased. Blank titles are ignored on
                        // both sides, so cloud columns without a title are never copied.
                        var existingTitles = new HashSet<string>(
                            targetStages.Select(st => st.Title.Trim().ToLowerInvariant()).Where(t => t.Length > 0));

                        int added = 0;
                        // Columns are added in the cloud sort order and with the cloud Sort value,
                        // so their relative order is kept.
                        foreach (var cs in cloudStages.OrderBy(st => st.Sort))
                        {
                            var key = cs.Title.Trim().ToLowerInvariant();
                            if (key.Length == 0 || existingTitles.Contains(key)) continue;
                            try
                            {
                                await boxed.AddStageAsync(cs.Title, targetUserId, "U", cs.Sort, ct);
                                // Adding the key stops two cloud columns with the same normalized
                                // title from both being created.
                                existingTitles.Add(key);
                                added++;
                                log($"  Колонка «{Truncate(cs.Title, 40)}» добавлена.");
                            }
                            catch (Exception ex) { log($"  ! Колонка «{Truncate(cs.Title, 40)}»: {ex.Message}"); }
                        }
                        log($"  Колонок в облаке: {cloudStages.Count}, добавлено в коробку: {added}.");
                    }
                    catch (Exception ex) { log($"  ! Мой план: {ex.Message}"); }
                }
            }

            // Чаты / история — только для пользователя-владельца вебхука
            if (o.SyncChat)
            {
                // The webhook only sees its owner's chats, so chats are handled while processing
                // that one user.
                if (su.Id != cloudMe.Id)
                    log($"  Чаты: пропущены — вебхук показывает чаты только владельца (ID {cloudMe.Id}).");
                else
                foreach (var ch in allChats)
                {
                    if (gate is not null) await gate.WaitIfPausedAsync(ct);
                    ct.ThrowIfCancellationRequested();
                    if (processedChats.Contains(ch)) continue;
                    var participants = chatParticipants.TryGetValue(ch, out var pp) ? pp : new List<int>();
                    // A chat with a known member list is skipped unless this user is in it; an
                    // empty list lets it through.
                    if (participants.Count > 0 && !participants.Contains(su.Id)) continue;
                    if (!processedChats.Add(ch)) continue;

                    try
                    {
                        int targetChatId;
                        // An untitled task chat for entity 77 becomes "Чат задачи 77", and any
                        // other untitled chat 12 becomes "Чат 12".
                        string chatTitle = string.IsNullOrWhiteSpace(ch.Title)
                            ? (ch.EntityType == "TASKS" ? $"Чат задачи {ch.EntityId}" : $"Чат {ch.ChatId}")
                            : ch.Title;
                        var key = chatTitle.Trim().ToLowerInvariant();

                        int existChatId = 0;
                        bool exists = key.Length > 0 && boxedChatByTitle.TryGetValue(key, out existChatId);
                        // Members without a boxed match all map to boxedMe.Id, so Distinct can
                        // shrink the list. For example, unmatched members 3 and 8 become one
                        // entry.
                        var mapped = participants.Select(Map).Where(u => u > 0).Distinct().ToList();

                        if (exists && o.Mode == SyncMode.Replace)
                        {
                            try
                            {
                                await boxed.DeleteChatAsync(existChatId, ct);
                                boxedChatByTitle.Remove(key);
                                exists = false;
                                log($"  Существующий чат {existChatId} удалён (перезапись).");
                            }
                            catch (Exception ex)
                            {
                                log($"  ! Не удалось удалить существующий чат {existChatId}: {ex.Message}");
                                exists = false; // пробуем всё равно создать
                            }
                        }

                        // A chat found by title in merge mode only gets the mapped members added.
                        // The continue then skips the history export for it.
                        if (exists)
                        {
                            targetChatId = existChatId;
                            log($"  Чат «{Truncate(chatTitle, 50)}» уже существует (ID {targetChatId}), участники добавляются (слияние).");

                            try { await boxed.AddChatUsersAsync(targetChatId, mapped, ct); } catch (Exception ex) { log($"  ! Участники: {ex.Message}"); }
                            continue;
                        }
                        else
                        {
                            // Personal dialogs are created in the boxed portal as a group chat of
                            // type CHAT, named by chatTitle.
                            var boxedType = ch.IsUserDialog ? "CHAT" : ch.Type;
                            // Group chats keep their cloud type and entity link. A failure here or
                            // in adding users goes to the outer catch, and the chat stays marked
                            // as processed.
                            targetChatId = await boxed.CreateChatAsync(chatTitle, boxedType, ch.EntityType, ch.EntityId, ct);
                            // Replace mode must not delete a chat created in this run again.
                            if (key.Length > 0 && o.Mode == SyncMode.Merge) boxedChatByTitle[key] = targetChatId;
                            await boxed.AddChatUsersAsync(targetChatId, mapped, ct);
                            log($"  Чат «{Truncate(chatTitle, 50)}» → создан (ID {targetChatId}), участников: {mapped.Count}");
                        }

                        if (o.SyncChatHistory)
                        {
                            // History is exported only for chats created in this run.
                            var messages = await LoadAllMessagesAsync(cloud, ch, ct);
                            log($"  История: {messages.Count} сообщений");
                            if (messages.Count > 0)
                            {
                                var html = BuildHistoryHtml(ch, messages, CoworkerLabel, cloudPortal);
                                // The same HTML is written to the local documents folder and
                                // uploaded under the same file name to the history folder.
                                var localPath = SaveHistoryFile(ch, html);
                                var historyLink = await boxed.UploadFileAsync(
                                    historyFolderId,
                                    Path.GetFileName(localPath),
                                    Encoding.UTF8.GetBytes(html),
                                    ct);
                                log($"  Сохранено: {localPath}");
                                log($"  Загружено в коробку: {historyLink}");
                            }
                        }
                    }
                    catch (Exception ex) { log($"  ! Чат «{ch.Title}»: {ex.Message}"); }
                }
            }
        }

        log("");
        log($"Готово. Задач перенесено: {done}, ошибок: {failed}.");
        // Reminds the user that chats were moved without their messages.
        if (o.SyncChat && !o.SyncChatHistory)
            log("Примечание: история сообщений не переносилась. Выберите вариант «Задачи + Чат + История», чтобы выгрузить её в файлы.");
    }

    // ─── Аватар пользователя ───
    private static async Task TransferAvatarAsync(BitrixApiClient cloud, BitrixApiClient boxed, BitrixUser su, Func<int, int> mapUser, BitrixUser boxedMe, Action<string> log, CancellationToken ct)
    {
        // PhotoUrl may be a cloud disk file id or a direct link; an empty value ends the transfer
        // with only a log line.
        var photo = su.PhotoUrl ?? "";
        if (string.IsNullOrWhiteSpace(photo)) { log("  Аватар: не задан."); return; }
        try
        {
            var source = photo;
            // На облаке photo — ID файла диска (или ссылка). Получаем актуальный URL.
            if (!photo.StartsWith("http", StringComparison.OrdinalIgnoreCase) && int.TryParse(photo, out var fileId))
            {
                var file = await cloud.GetDiskFileAsync(fileId, ct);
                if (file is null || string.IsNullOrWhiteSpace(file.DownloadUrl)) { log("  Аватар: файл не найден на облаке."); return; }
                source = file.DownloadUrl;
            }
            var bytes = await cloud.DownloadFileAsync(source, ct);
            int targetId = mapUser(su.Id);
            // Map already falls back to boxedMe.Id, so this line only matters for a result of 0 or
            // below.
            if (targetId <= 0) targetId = boxedMe.Id;
            // The random part keeps temp names unique across runs. The finally removes the file
            // even when the photo update fails, and a failed delete is ignored.
            var temp = Path.Combine(Path.GetTempPath(), $"avatar_{su.Id}_{Guid.NewGuid():N}.jpg");
            await File.WriteAllBytesAsync(temp, bytes, ct);
            try
            {
                await boxed.UpdateUserPhotoAsync(targetId, temp, ct);
                log($"  Аватар перенесён в коробку (ID {targetId}).");
            }
            finally { try { File.Delete(temp); } catch { } }
        }
        catch (Exception ex) { log($"  ! Аватар: {ex.Message}"); }
    }

    // ─── Комментарии (чат задачи) ───
    private static async Task MigrateCommentsAsync(BitrixApiClient cloud, BitrixApiClient boxed, BitrixTask t, int targetTaskId, Func<int, string> userLabel, Action<string> log, CancellationToken ct)
    {
        try
        {
            // A task without comments returns without logging anything.
            var comments = await cloud.GetCommentsAsync(t.Id, ct);
            if (comments.Count == 0) return;

            // существующие комментарии в коробке (для дедупликации)
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the boxed comments cannot be read, the set stays empty and every cloud comment is
            // posted.
            try
            {
                var boxedComments = await boxed.GetCommentsAsync(targetTaskId, ct);
                foreach (var c in boxedComments)
                    existing.Add(NormalizeComment(c.Message));
            }
            catch { /* коробка может быть недоступна — это не критично */ }

            int added = 0;
            foreach (var c in comments.OrderBy(c => c.PostDate))
            {
                // The author label and date header becomes part of the text that is compared. A
                // rerun therefore matches comments posted by an earlier run, but not ones written
                // directly in the boxed portal.
                string msg = $"**{userLabel(c.AuthorId)} ({c.PostDate})**\n{c.Message}";
                // Duplicates are found by the normalized text as posted, so changes in spacing or
                // letter case alone do not make a comment new.
                var norm = NormalizeComment(msg);
                if (existing.Contains(norm)) continue; // дубликат — пропускаем
                // The new text joins the set only after a successful post, so identical cloud
                // comments are posted once.
                try { await boxed.AddCommentAsync(targetTaskId, msg, ct); added++; existing.Add(norm); }
                catch (Exception ex) { log($"  ! Комментарий не перенесён: {ex.Message}"); }
            }
            // Added can be less than the count because of duplicates or failed posts.
            log($"  Комментариев: {comments.Count}, добавлено: {added}.");
        }
        catch (Exception ex) { log($"  ! Не удалось получить комментарии: {ex.Message}"); }
    }

    // ─── Вложенные файлы ───
    private static async Task MigrateFilesAsync(BitrixApiClient cloud, BitrixApiClient boxed, BitrixTask t, int targetTaskId, string baseDescription, int folderId, Action<string> log, CancellationToken ct)
    {
        try
        {
            // метаданные файлов из исходной задачи
            var files = await cloud.GetTaskFilesAsync(t.AttachedFileIds, ct);
            if (files.Count == 0) return;

            // собираем имена файлов, уже вложенных в задачу коробки, и её текущее описание
            var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // baseDescription is only used if reading the boxed task fails; otherwise the boxed
            // task's current description is extended.
            var targetDesc = baseDescription;
            try
            {
                var target = await boxed.GetTaskAsync(targetTaskId, ct);
                targetDesc = target.Description;
                // Names of files already attached to the boxed task are collected so a rerun does
                // not upload them again.
                foreach (var et in await boxed.GetTaskFilesAsync(target.AttachedFileIds, ct))
                    existingNames.Add(et.Name);
            }
            catch { }

            var links = new List<string>();
            foreach (var f in files)
            {
                // Names are compared without regard to case, so two cloud files whose names differ
                // only in case are uploaded once.
                if (existingNames.Contains(f.Name)) continue;
                try
                {
                    var bytes = await cloud.DownloadFileAsync(f.DownloadUrl, ct);
                    var link = await boxed.UploadFileAsync(folderId, f.Name, bytes, ct, targetTaskId);
                    // Size is shown in whole kilobytes; 10240 bytes shows as "10 КБ".
                    links.Add($"{f.Name} ({f.Size / 1024.0:F0} КБ) — {link}");
                    existingNames.Add(f.Name);
                    log($"  Файл: {f.Name}");
                }
                catch (Exception ex) { log($"  ! Файл {f.Name}: {ex.Message}"); }
            }

            // The description is rewritten only if at least one file was uploaded in this call.
            if (links.Count > 0)
            {
                // Each run that uploads files appends another "Файлы из облака" block to the
                // existing text.
                var desc = $"{targetDesc}\n\n**Файлы из облака:**\n" + string.Join("\n", links);
                await boxed.UpdateTaskAsync(targetTaskId, new Dictionary<string, object?> { ["DESCRIPTION"] = desc }, ct);
            }
        }
        catch (Exception ex) { log($"  ! Файлы: {ex.Message}"); }
    }

    /// <summary>
    /// Splitting with a null separator splits on whitespace; "  Hello\n  World " becomes "hello
    /// world".
    /// </summary>
    private static string NormalizeComment(string? s)
    {
        // нормализуем пробелы и регистр текста комментария
        var t = (s ?? "").Split(null).Where(x => x.Length > 0);
        return string.Join(" ", t).Trim().ToLowerInvariant();
    }

    // ─── История чата ───
    private static async Task<List<ChatMessage>> LoadAllMessagesAsync(BitrixApiClient cloud, BitrixChat chat, CancellationToken ct)
    {
        var all = new List<ChatMessage>();
        // 0 asks for the newest page; afterwards the smallest id seen is passed to page toward
        // older messages.
        int lastId = 0;
        while (true)
        {
            List<ChatMessage> batch;
            // Pages hold 50 messages. A failed request ends paging and keeps what was loaded so
            // far.
            try { batch = await cloud.GetChatMessagesAsync(chat.ChatId, lastId, 50, ct, chat.IsUserDialog); }
            catch { break; }
            if (batch.Count == 0) break;
            // For example, a page holding ids 951 to 1000 sets lastId to 951 for the next request.
            var minId = batch.Min(m => m.Id);
            all.AddRange(batch);
            // If a page brings nothing older than the last cursor, paging stops instead of
            // repeating the same page.
            if (lastId != 0 && minId >= lastId) break; // защита от зацикливания
            lastId = minId;
            // A short page means the oldest messages were reached.
            if (batch.Count < 50) break;
            // Caps history at about 5000 messages; the last page can push the count slightly
            // above.
            if (all.Count >= 5000) break;
        }
        // Pages may overlap at the cursor, so duplicates are removed by id and the result is
        // ordered oldest first.
        return all.GroupBy(m => m.Id).Select(g => g.First()).OrderBy(m => m.Id).ToList();
    }

    private static string BuildHistoryHtml(BitrixChat chat, List<ChatMessage> messages, Func<int, string> userLabel, string portalName)
    {
        var sb = new StringBuilder();
        // Every value from the portal goes through HtmlEncode, so markup in titles, names or
        // messages shows as text.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(HtmlEncode(chat.Title)).Append("</title></head><body>");
        sb.Append("<h1>").Append(HtmlEncode(chat.Title)).Append("</h1>");
        sb.Append("<p><i>Экспорт истории чата из ").Append(HtmlEncode(portalName)).Append(", сообщений: ").Append(messages.Count).Append("</i></p><hr>");
        foreach (var m in messages)
        {
            sb.Append("<p><b>").Append(HtmlEncode(userLabel(m.AuthorId))).Append("</b> ")
              .Append("<i>").Append(HtmlEncode(m.Date)).Append("</i><br>")
              .Append(HtmlEncode(m.Message).Replace("\n", "<br>"));
            // Attachments are only counted, not exported.
            if (m.FileIds.Count > 0) sb.Append("<br><span style=\"color:#888\">[вложенных файлов: ").Append(m.FileIds.Count).Append("]</span>");
            sb.Append("</p>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    private static string SaveHistoryFile(BitrixChat chat, string html)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FENVIVEX Bitrix Data Sync", "chat_history");
        Directory.CreateDirectory(folder);
        // Characters that are not letters or digits become '_', and leading or trailing '_' are
        // removed; "Общий проект!" becomes "Общий_проект".
        var title = string.Concat(chat.Title.Select(c => char.IsLetterOrDigit(c) ? c : '_')).Trim('_');
        // Cut to 40 characters, and "chat" is used when nothing is left. The ChatId in the name
        // keeps files of different chats apart.
        if (title.Length > 40) title = title[..40];
        if (title.Length == 0) title = "chat";
        var path = Path.Combine(folder, $"chat_{chat.ChatId}_{title}.html");
        // Written as UTF-8 without a byte order mark; an existing file for the same chat and title
        // is overwritten.
        File.WriteAllText(path, html, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Null becomes an empty string so callers can pass missing fields.
    /// </summary>
    private static string HtmlEncode(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    // ─── Демо: Тестовый режим. Имитация процесса без подключения и чтения/записи данных ───
    public static async Task RunDemoAsync(SyncOptions o, Action<string> log, CancellationToken ct)
    {
        // Only writes fixed log lines with delays; no portal or file is touched. It follows the
        // log order of RunAsync so the interface can be checked.
        string modeName = o.Mode == SyncMode.Merge ? "Слияние (обновить существующее)" : "Перезапись (заменить существующее)";
        log("Запуск синхронизации…");
        log("Режим: ДЕМО. Реальные данные не переносятся — проверка интерфейса.");
        await DemoDelay(ct);
        log("Проверка соединения с облачным порталом…");
        log("  OK: demo.bitrix24.ru (ID 1, demo@example.com).");
        await DemoDelay(ct);
        log("Проверка соединения с коробочным порталом…");
        log("  OK: demo-box.b24.example (ID 1, demo@example.com).");
        await DemoDelay(ct);
        log("Загрузка пользователей (сопоставление по e-mail)…");
        log("  Облако: 12 пользователей, коробка: 12.");
        log("Режим переноса: " + modeName + ".");
        await DemoDelay(ct);
        log("Задач видно вебхуку: 5.");
        log("");
        log("===== Пользователь: demo <demo@example.com> =====");
        log("Задач пользователя: 5.");
        await DemoDelay(ct);
        int done = 0;
        var taskTitles = new[] { "Разработать интерфейс демо", "Настроить REST API", "Проверить перенос задач", "Синхронизировать файлы", "Составить отчёт" };
        // Cancellation is checked before each fake task, and DemoDelay also ends early when the
        // token is cancelled.
        for (int i = 1; i <= taskTitles.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            await DemoDelay(ct, 220);
            log($"Задача {i}/{taskTitles.Length}: «{taskTitles[i - 1]}»");
            if (o.Mode == SyncMode.Replace) log("  Существующая задача удалена (перезапись).");
            log($"  → создана (ID {i})");
            done++;
            if (i == 1) log("  Комментариев: 3");
            if (o.SyncFiles && i == 4)
            {
                log("  Файл: план_импорта.xlsx");
                log("  Файл: данные.csv");
            }
        }
        if (o.SyncMyPlan)
        {
            await DemoDelay(ct);
            log("Перенос колонок «Мой план»…");
            log("  Колонка «В работе» добавлена.");
            log("  Колонок в облаке: 3, добавлено в коробку: 1.");
        }
        if (o.SyncChat)
        {
            await DemoDelay(ct);
            log("Чатов видно вебхуку: 3. Загрузка участников…");
            log("  Чат «Общий проект» → создан (ID 11), участников: 4");
            // Both history lines are printed when history is enabled, imitating one local save and
            // one upload.
            if (o.SyncChatHistory)
                log($"  История: 42 сообщений\n  Сохранено: (ДЕМО) Документы\\FENVIVEX Bitrix Data Sync\\chat_history\\chat_3_Общий_проект.html");
            if (o.SyncChatHistory) log("  История: 12 сообщений (файл загружен в диск коробки)");
            log("  Чат «Техподдержка» → создан (ID 12), участников: 2");
        }
        log("");
        log($"Готово. Задач перенесено: {done}, ошибок: 0.");
        log("Демо-синхронизация завершена. Реальные данные не изменялись.");
    }

    /// <summary>
    /// Task.Delay throws TaskCanceledException when the token is cancelled during the wait.
    /// </summary>
    private static Task DemoDelay(CancellationToken ct, int ms = 320) => Task.Delay(ms, ct);

    /// <summary>
    /// Null or empty input is returned unchanged. Longer text is cut to max characters plus an
    /// ellipsis, so "abcdef" with max 3 gives "abc…".
    /// </summary>
    public static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s!;
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>
    /// The task is already running when passed in, so Guard only turns its failure into a message
    /// naming the portal and method and advising a check of the webhook scopes. The original
    /// exception is kept as the inner exception.
    /// </summary>
    private static async Task<T> Guard<T>(string what, Task<T> task)
    {
        try { return await task; }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Не удалось выполнить запрос к {what}: {ex.Message}\n\n" +
                "Проверьте права (скоупы) вебхука в настройках Битрикс24 — вебхуку не хватает разрешения для этого метода.", ex);
        }
    }
}
