using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

// Окна и общая папка настроек не делятся между потоками: тесты идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENVIVEX.BitrixDataSync.Tests;

/// <summary>
/// Помощники тестов: отдельная папка настроек и кэшей вместо пользовательской, поиск элементов
/// окна по тексту и прокачка очереди сообщений, пока асинхронный обработчик не закончит.
/// </summary>
internal static class Ui
{
    [ModuleInitializer]
    internal static void UseTempSettingsFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "fenvivex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    // Под Mono контекст синхронизации Windows Forms привязан к потоку, который первым его создал,
    // поэтому всё, что касается окон, идёт в одном потоке.
    private static readonly BlockingCollection<Action> Queue = new();

    static Ui()
    {
        var thread = new Thread(() => { foreach (var action in Queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Выполняет тело теста в потоке окон, где await в обработчиках программы возвращается, как в её окне.</summary>
    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                body();
            }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("Окно программы не ответило.");
        error?.Throw();
    }

    /// <summary>
    /// Отвечает на модальные окна по очереди: когда сверху окно с кнопкой очередного шага,
    /// выполняет его действие над окном и нажимает эту кнопку.
    /// </summary>
    public static void Answer(params (string Button, Action<Form>? Before)[] steps)
    {
        var queue = new Queue<(string Button, Action<Form>? Before)>(steps);
        void OnIdle(object? sender, EventArgs e)
        {
            if (queue.Count == 0) { Application.Idle -= OnIdle; return; }
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f is not MainForm);
            if (top == null || All(top).OfType<Button>().FirstOrDefault(b => b.Text == queue.Peek().Button) is not { } button) return;
            // Шаг снимается до нажатия: кнопка может открыть следующее модальное окно.
            queue.Dequeue().Before?.Invoke(top);
            button.PerformClick();
        }
        Application.Idle += OnIdle;
    }

    public static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENVIVEX Bitrix Data Sync");

    public static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control
        => All(root).OfType<T>().First(c => c.Text == text && c.Visible);

    public static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();

    /// <summary>Крутит очередь сообщений, пока условие не выполнится (не дольше timeoutMs).</summary>
    public static void Pump(Func<bool> until, int timeoutMs = 60000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Не дождались окончания операции.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}

/// <summary>Чтение заглушки в тестах: пользователи облака, как их даёт выбор пользователей, и списки данных портала.</summary>
internal static class Portals
{
    public static async Task<List<BitrixUser>> CloudUsers(BitrixStub.StubServer stub, int[] ids)
        => (await new BitrixApiClient(stub.Cloud.Webhook).GetUsersAsync()).Where(u => ids.Contains(u.Id)).ToList();

    public static List<System.Text.Json.Nodes.JsonObject> All(BitrixStub.Portal portal, string name)
        => portal.State[name]!.AsArray().Select(n => n!.AsObject()).ToList();
}
