/*
 * Plain serializable classes that describe one portal export. ExportData is the root, and it holds
 * flat lists of users, tasks, chats and kanban-style stages. Tasks, comments, messages and chats
 * refer to people only by numeric user id, and those ids match ExportedUser.Id entries in the
 * Users list. Every string property starts as "" and every list as empty, so a freshly built
 * object has no null members.
 */
namespace FENVIVEX.BitrixDataSync;

// ---------------------------------------------------------------------------
// Модели портального экспорта.
// ---------------------------------------------------------------------------

public sealed class ExportedComment
{
    /// <summary>
    /// User id of the comment author, looked up in ExportData.Users.
    /// </summary>
    public int AuthorId { get; set; }
    public string PostDate { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ExportedMessage
{
    public int AuthorId { get; set; }
    /// <summary>
    /// Timestamp kept as text exactly as received, with no parsing.
    /// </summary>
    public string Date { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ExportedUser
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class ExportedFile
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    // Путь относительно папки пользователя: files/имя.
    public string RelativePath { get; set; } = "";
}

public sealed class ExportedTask
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Responsible and creator are user ids, not embedded user objects.
    /// </summary>
    public int ResponsibleId { get; set; }
    public int CreatedById { get; set; }
    public string Deadline { get; set; } = "";
    public int Priority { get; set; }
    public int Status { get; set; }
    public List<ExportedComment> Comments { get; set; } = [];
    public List<ExportedFile> Files { get; set; } = [];
}

public sealed class ExportedChat
{
    public int ChatId { get; set; }
    public string Title { get; set; } = "";
    public string Type { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    /// <summary>
    /// Ids of chat members, resolved against ExportData.Users.
    /// </summary>
    public List<int> ParticipantIds { get; set; } = [];
    public List<ExportedMessage> Messages { get; set; } = [];
    // Путь к HTML-истории относительно папки пользователя: chats/имя.html.
    public string HistoryFile { get; set; } = "";
}

public sealed class ExportedStage
{
    public string Title { get; set; } = "";
    public int Sort { get; set; }
    public string Color { get; set; } = "";
}

public sealed class ExportData
{
    public string PortalName { get; set; } = "";
    /// <summary>
    /// Stored as a string rather than a DateTime, so its format is whatever the writer chose.
    /// </summary>
    public string ExportedAt { get; set; } = "";
    public List<ExportedUser> Users { get; set; } = [];
    public List<ExportedTask> Tasks { get; set; } = [];
    public List<ExportedChat> Chats { get; set; } = [];
    public List<ExportedStage> Stages { get; set; } = [];
}
