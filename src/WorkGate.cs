/*
 * Volatile pause flag shared across threads; Pause and Resume flip it, while WaitIfPausedAsync
 * polls every 100 ms until resumed or cancelled.
 */
namespace FENVIVEX.BitrixDataSync;

public sealed class WorkGate
{
    private volatile bool _paused;
    public bool Paused => _paused;

    public void Pause() => _paused = true;

    public void Resume() => _paused = false;

    public async System.Threading.Tasks.Task WaitIfPausedAsync(System.Threading.CancellationToken ct)
    {
        while (_paused)
        {
            ct.ThrowIfCancellationRequested();
            await System.Threading.Tasks.Task.Delay(100, ct);
        }

        ct.ThrowIfCancellationRequested();
    }
}
