namespace FENVIVEX.BitrixDataSync;

// ---------------------------------------------------------------------------
// Модели портального экспорта.
// ---------------------------------------------------------------------------

public sealed class ExportedComment
{
    public int AuthorId { get; set; }
    public string PostDate { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Same shape as ExportedComment, but the date property is named Date, not PostDate.
/// </summary>
public sealed class ExportedMessage
{
    public int AuthorId { get; set; }
    public string Date { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Root object of a portal export; every list starts empty rather than null.
/// </summary>
public sealed class ExportData
{
    public string PortalName { get; set; } = "";
    public string ExportedAt { get; set; } = "";
    public List<ExportedUser> Users { get; set; } = [];
    public List<ExportedTask> Tasks { get; set; } = [];
    public List<ExportedChat> Chats { get; set; } = [];
    public List<ExportedStage> Stages { get; set; } = [];
}
