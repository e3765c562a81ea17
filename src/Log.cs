using System.Text;

namespace FENVIVEX.BitrixDataSync;

// Журнал работы и падений. app.log лежит рядом с exe и дописывается по ходу сессии —
// при сбое процесса в нём остаётся, на каком шаге он оборвался.
internal static class Log
{
    private static readonly object Sync = new();
    private static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "app.log");
    private static readonly UTF8Encoding Utf8 = new(false);

    // false — файл не создаётся и не пишется.
    public static bool Enabled { get; set; } = true;

    public static void Write(string message)
    {
        if (!Enabled) return;
        try
        {
            lock (Sync)
            {
                // Each call opens, appends and closes the file, so what has been written survives
                // if the process crashes right after. The lock keeps lines from different threads
                // from interleaving.
                File.AppendAllText(Path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n", Utf8);
            }
        }
        catch
        {
            // журнал не должен валить работу
        }
    }

    /// <summary>
    /// Enabled is checked inside Write, so a disabled log also drops errors.
    /// </summary>
    public static void Error(Exception ex)
    {
        try
        {
            Write("СБОЙ: " + Dump(ex));
        }
        catch
        {
        }
    }

    public static string Dump(Exception? ex)
    {
        if (ex == null)
        {
            return "Неизвестная ошибка.";
        }

        var sb = new StringBuilder();
        var current = ex;
        var level = 0;
        // The inner exception chain is walked with a depth index; [0] is the outermost exception,
        // each level adds its stack trace and ends with "---".
        while (current != null)
        {
            sb.AppendLine($"[{level}] {current.GetType().FullName}: {current.Message}");
            if (!string.IsNullOrWhiteSpace(current.StackTrace))
            {
                sb.AppendLine(current.StackTrace);
            }
            sb.AppendLine("---");
            current = current.InnerException;
            level++;
        }
        return sb.ToString();
    }
}
