/*
 * Keeps JSON copies of the task and user lists on disk, in one file per webhook under the roaming
 * application-data folder. Each Save method copies the domain objects into private flat classes
 * and serializes those. Each Load method reverses the copy and replaces null strings and lists
 * with empty values. Both sides build the same file name from the webhook through Sanitize, so a
 * load finds what the matching save wrote. Save errors are swallowed, and load errors come back as
 * null, so a broken or missing cache only means nothing cached.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FENVIVEX.BitrixDataSync;

/// JSON-кэши задач и пользователей на диске.
public static class CacheStorage
{
    /// <summary>
    /// Resolved once per process, so this folder is fixed for the application's lifetime.
    /// </summary>
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FENVIVEX Bitrix Data Sync");

    private static string PathFor(string name) => Path.Combine(Dir, name + ".cache.json");

    // ---- задачи ----

    private sealed class CachedTask
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int ResponsibleId { get; set; }
        public int CreatedById { get; set; }
        public string Deadline { get; set; }
        public int Priority { get; set; }
        public int Status { get; set; }
        public List<int> AttachedFileIds { get; set; }
    }

    public static void SaveTasks(string webhook, List<BitrixTask> tasks)
    {
        try
        {
            // Creates the folder if it is absent; WriteAllText would fail without it.
            Directory.CreateDirectory(Dir);
            var cache = tasks.Select(t => new CachedTask
            {
                Id = t.Id, Title = t.Title, Description = t.Description,
                ResponsibleId = t.ResponsibleId, CreatedById = t.CreatedById,
                Deadline = t.Deadline, Priority = t.Priority, Status = t.Status,
                AttachedFileIds = t.AttachedFileIds,
            }).ToList();
            File.WriteAllText(PathFor("tasks_" + Sanitize(webhook)),
                JsonSerializer.Serialize(cache, new JsonSerializerOptions
                {
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }));
        }
        catch { }
    }

    public static List<BitrixTask>? LoadTasks(string webhook)
    {
        try
        {
            var p = PathFor("tasks_" + Sanitize(webhook));
            // Null means no cache exists, which is different from an empty list cached earlier.
            if (!File.Exists(p)) return null;
            var cache = JsonSerializer.Deserialize<List<CachedTask>>(File.ReadAllText(p));
            if (cache == null) return null;
            return cache.Select(t => new BitrixTask
            {
                Id = t.Id, Title = t.Title ?? "", Description = t.Description ?? "",
                ResponsibleId = t.ResponsibleId, CreatedById = t.CreatedById,
                Deadline = t.Deadline ?? "", Priority = t.Priority, Status = t.Status,
                AttachedFileIds = t.AttachedFileIds ?? [],
            }).ToList();
        }
        catch { return null; }
    }

    // ---- пользователи ----

    private sealed class CachedUser
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhotoUrl { get; set; }
    }

    public static void SaveUsers(string webhook, List<BitrixUser> users)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var cache = users.Select(u => new CachedUser
            {
                Id = u.Id, Name = u.Name, LastName = u.LastName,
                Email = u.Email, PhotoUrl = u.PhotoUrl
            }).ToList();
            File.WriteAllText(PathFor("users_" + Sanitize(webhook)),
                JsonSerializer.Serialize(cache, new JsonSerializerOptions
                {
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }));
        }
        catch { }
    }

    public static List<BitrixUser>? LoadUsers(string webhook)
    {
        try
        {
            var p = PathFor("users_" + Sanitize(webhook));
            if (!File.Exists(p)) return null;
            var cache = JsonSerializer.Deserialize<List<CachedUser>>(File.ReadAllText(p));
            if (cache == null) return null;
            return cache.Select(u => new BitrixUser
            {
                Id = u.Id, Name = u.Name ?? "", LastName = u.LastName ?? "",
                Email = u.Email ?? "", PhotoUrl = u.PhotoUrl ?? ""
            }).ToList();
        }
        catch { return null; }
    }

    private static string Sanitize(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "empty";
        var p = new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        return p.Length <= 100 ? p : p[..100];
    }
}
