/*
 * Provides lenient readers that turn a JsonElement into an int, long or bool, falling back to 0 or
 * false instead of throwing, plus plain data classes for tasks, users, chats, comments, chat
 * messages, stages and attached files. Every data member is init-only except ChatMessage.FileIds,
 * and text members default to empty strings and lists to empty, so unset values are never null
 * unless assigned so.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace FENVIVEX.BitrixDataSync;

internal static class JsonExt
{
    public static int AsInt(this JsonElement j)
    {
        // A number outside Int32 range or with a fraction (3000000000, 1.5) gives 0; the string
        // "42" gives 42; true gives 1; false, null, objects and arrays give 0.
        if (j.ValueKind == JsonValueKind.Number) return j.TryGetInt32(out var n) ? n : 0;
        if (j.ValueKind == JsonValueKind.String && int.TryParse(j.GetString(), out var x)) return x;
        if (j.ValueKind == JsonValueKind.True) return 1;
        return 0;
    }
    public static long AsInt64(this JsonElement j)
    {
        // Non-integral or out-of-range numbers give 0; unlike AsInt, true gives 0 here.
        if (j.ValueKind == JsonValueKind.Number) return j.TryGetInt64(out var n) ? n : 0;
        if (j.ValueKind == JsonValueKind.String && long.TryParse(j.GetString(), out var x)) return x;
        return 0;
    }
    public static bool AsBool(this JsonElement j)
    {
        if (j.ValueKind == JsonValueKind.True) return true;
        if (j.ValueKind == JsonValueKind.False) return false;
        // bool.TryParse accepts "true" or "False" in any case, but a string like "1" fails and
        // falls through to false.
        if (j.ValueKind == JsonValueKind.String && bool.TryParse(j.GetString(), out var x)) return x;
        // Goes through AsInt, so 2 is true and 0 is false, while 1.5 becomes 0 and so false.
        if (j.ValueKind == JsonValueKind.Number) return j.AsInt() != 0;
        return false;
    }
}

public sealed class BitrixTask
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public int ResponsibleId { get; init; }
    public int CreatedById { get; init; }
    public int Priority { get; init; }
    public int Status { get; init; }
    public string Deadline { get; init; } = "";
    public List<int> AttachedFileIds { get; init; } = new();
}

public sealed class BitrixUser
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string LastName { get; init; } = "";
    public string Email { get; init; } = "";
    public string PhotoUrl { get; init; } = "";

    /// <summary>
    /// Name and last name, then the e-mail in angle brackets when there is one: "demo <demo@example.com>".
    /// </summary>
    public string DisplayName =>
        (Name + " " + LastName).Trim() + (string.IsNullOrWhiteSpace(Email) ? "" : " <" + Email + ">");

    // Списки с галочками показывают пользователя по ToString().
    public override string ToString() => DisplayName;
}

public sealed class BitrixChat
{
    public int ChatId { get; init; }
    public string Title { get; init; } = "";
    public string Type { get; init; } = "";
    public string EntityType { get; init; } = "";
    public string EntityId { get; init; } = "";
    public bool IsUserDialog { get; init; }
}

public sealed class BitrixComment
{
    public int Id { get; init; }
    public int AuthorId { get; init; }
    public string PostDate { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class ChatMessage
{
    public int Id { get; init; }
    public int AuthorId { get; init; }
    public string Date { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// Settable, unlike the other members, so the id list can be replaced after the message is
    /// built.
    /// </summary>
    public List<int> FileIds { get; set; } = new();
}

public sealed class Stage
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string Color { get; init; } = "";
    public int Sort { get; init; }
}

public sealed class AttachedFile
{
    public long Size { get; init; }
    public string Name { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
}
