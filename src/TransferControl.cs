using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FENVIVEX.BitrixDataSync;

/// <summary>
/// A page that either exports portal data into a folder or imports an exported folder into a
/// portal. Configure sets the page up, and each press of the run or test button calls StartAsync.
/// An import takes two presses: the first only picks the folder and users, and the second runs the
/// import.
/// </summary>
public sealed class TransferControl : UserControl
{
    /// <summary>
    /// Holds the webhooks for both portals. StartAsync picks one by _kind when a run starts.
    /// </summary>
    private readonly CloudBoxSettings _settings;
    private PortalKind _kind;
    private TransferMode _mode;
    /// <summary>
    /// For export, these users are passed to the engine as given. For import, PrepareImportAsync
    /// replaces them with the users ticked in the confirm form, and StartAsync uses them only for
    /// the count it shows.
    /// </summary>
    private List<BitrixUser>? _selectedUsers;
    private bool _downloadAvatars;
    private bool _cacheTasks;
    /// <summary>
    /// Set once the first import press has chosen a folder and users, so the next press runs the
    /// import. Configure clears it, and a cancelled preparation leaves it false so the choice is
    /// asked again.
    /// </summary>
    private bool _importPrepared;
    /// <summary>
    /// Pairs of file path and parsed data from LoadDataAll. The import walks them in list order.
    /// </summary>
    private List<(string FilePath, ExportData? Data)> _importFiles = new();
    /// <summary>
    /// User ids ticked in the confirm form. The same list is passed to every file's import.
    /// </summary>
    private List<int> _importUserIds = new();
    /// <summary>
    /// Folder chosen in PrepareImportAsync. Configure clears it.
    /// </summary>
    private string _importPath = "";

    public TransferControl(CloudBoxSettings settings)
    {
        _settings = settings;

        var back = new Button { Text = "← Назад", Bounds = new Rectangle(8, 8, 84, 28) };
        back.Click += (_, _) => BackRequested?.Invoke();
        Controls.Add(back);

        _title.Bounds = new Rectangle(100, 9, 560, 26);
        _title.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        Controls.Add(_title);

        _runButton.Bounds = new Rectangle(16, 56, 260, 44);
        _runButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _runButton.Click += async (_, _) => await StartAsync();
        Controls.Add(_runButton);

        _testButton.Bounds = new Rectangle(286, 56, 160, 44);
        _testButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _testButton.Text = "Выгрузить тест";
        _testButton.Visible = false;
        // Same path as the run button, but with testMode, which gives the engine a limit of 1.
        _testButton.Click += async (_, _) => await StartAsync(testMode: true);
        Controls.Add(_testButton);

        _cbUploadAvatar.Text = "Загрузить аватарку";
        // Shares a spot with the test button. Only one of them is shown, because the test button
        // is for export only and this box is for import only.
        _cbUploadAvatar.Bounds = new Rectangle(286, 66, 160, 26);
        _cbUploadAvatar.ForeColor = Color.DimGray;
        _cbUploadAvatar.Visible = false;
        Controls.Add(_cbUploadAvatar);

        _status.Bounds = new Rectangle(460, 66, 300, 26);
        _status.ForeColor = Color.Gray;
        Controls.Add(_status);

        _pauseButton.Text = "Пауза";
        // Overlaps the run button's bounds. StartAsync hides the run button whenever it shows this
        // one, and the finally block reverses that.
        _pauseButton.Bounds = new Rectangle(16, 56, 90, 44);
        _pauseButton.Font = new Font("Segoe UI", 10);
        _pauseButton.Visible = false;
        // Enabling is toggled so that only one of Pause and Resume can be pressed at a time. With
        // no run, _gate is null and only the buttons change.
        _pauseButton.Click += (_, _) => { _gate?.Pause(); _pauseButton.Enabled = false; _resumeButton.Enabled = true; };
        Controls.Add(_pauseButton);

        _resumeButton.Text = "Продолжить";
        _resumeButton.Bounds = new Rectangle(112, 56, 110, 44);
        _resumeButton.Font = new Font("Segoe UI", 10);
        _resumeButton.Visible = false;
        _resumeButton.Click += (_, _) => { _gate?.Resume(); _resumeButton.Enabled = false; _pauseButton.Enabled = true; };
        Controls.Add(_resumeButton);

        _stopButton.Text = "Остановить";
        _stopButton.Bounds = new Rectangle(228, 56, 110, 44);
        _stopButton.Font = new Font("Segoe UI", 10);
        _stopButton.Visible = false;
        // Resumes the gate before cancelling, so a run stopped while paused also leaves the paused
        // state.
        _stopButton.Click += (_, _) => { _gate?.Resume(); _cts?.Cancel(); };
        Controls.Add(_stopButton);

        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;
        _progressBar.Value = 0;
        _progressBar.Style = ProgressBarStyle.Continuous;
        _progressBar.Bounds = new Rectangle(16, 108, 740, 16);
        _progressBar.Visible = false;
        Controls.Add(_progressBar);

        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Font = new Font("Consolas", 9);
        _log.Bounds = new Rectangle(16, 132, 740, 404);
        Controls.Add(_log);
    }

    public event Action? BackRequested;

    /// <summary>
    /// Демо-режим: вместо выгрузки и загрузки идёт их имитация, без выбора папки и запросов к порталу.
    /// </summary>
    public bool DemoMode { get; set; }

    // ── State ──────────────────────────────────────────────────────────────────
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Created fresh for each run and set back to null when that run ends, so clicks between runs
    /// reach no gate.
    /// </summary>
    private WorkGate? _gate;
    /// <summary>
    /// Blocks a second StartAsync while one is in progress, including while its dialogs are open.
    /// </summary>
    private bool _running;

    // Controls are created inline, so none of them is ever null.
    private readonly Label _title = new();
    private readonly Label _status = new();
    private readonly Button _runButton = new();
    private readonly Button _testButton = new();
    private readonly CheckBox _cbUploadAvatar = new();
    private readonly Button _pauseButton = new();
    private readonly Button _resumeButton = new();
    private readonly Button _stopButton = new();
    private readonly ProgressBar _progressBar = new();
    private readonly TextBox _log = new();

    /// <summary>
    /// Resets all per-page state for a new setup. It clears _cts and _running but does not cancel a
    /// run still going. That old run then finds a different _cts in its finally block and leaves
    /// this page's buttons alone.
    /// </summary>
    public void Configure(PortalKind kind, TransferMode mode, List<BitrixUser>? selectedUsers = null,
        bool downloadAvatars = false, bool cacheTasks = false)
    {
        _kind = kind;
        _mode = mode;
        _selectedUsers = selectedUsers;
        _downloadAvatars = downloadAvatars;
        _cacheTasks = cacheTasks;
        _importPrepared = false;
        _importFiles = new();
        _importUserIds = new();
        _importPath = "";
        _cts = null;
        _running = false;

        _log.Clear();
        _status.Text = "";
        _progressBar.Visible = false;
        _progressBar.Value = 0;

        var portalName = kind == PortalKind.Cloud ? "Облачный портал" : "Коробочный портал";
        if (mode == TransferMode.Export)
        {
            _title.Text = $"{portalName} → Папка";
            _runButton.Text = "Выгрузить в папку…";
            _testButton.Visible = true;
        }
        else
        {
            _title.Text = "Папка → " + portalName;
            _runButton.Text = "Загрузить из папки…";
            _testButton.Visible = false;
        }

        _cbUploadAvatar.Visible = mode == TransferMode.Import;
        // For import, the avatar box is shown and ticked by default.
        _cbUploadAvatar.Checked = mode == TransferMode.Import;

        _runButton.Enabled = true;
        _testButton.Enabled = true;
        _pauseButton.Visible = false;
        _resumeButton.Visible = false;
        _stopButton.Visible = false;
        _runButton.Visible = true;
        _testButton.Visible = mode == TransferMode.Export;
    }

    /// <summary>
    /// Runs one press of the run or test button. In demo mode it only simulates. Otherwise it
    /// exports to a chosen folder, or, for import, prepares on the first press and imports every
    /// prepared file on the second. Every exit, including dialog cancels, goes through finally,
    /// which restores the buttons.
    /// </summary>
    public async Task StartAsync(bool testMode = false)
    {
        // The guard and the flag are set before any await, so a second click on the UI thread
        // returns here.
        if (_running) return;
        _running = true;

        _runButton.Visible = false;
        _testButton.Visible = false;
        _pauseButton.Visible = true;
        _resumeButton.Visible = true;
        _stopButton.Visible = true;
        _pauseButton.Enabled = true;
        _resumeButton.Enabled = false;

        // Kept as a local so finally can tell whether _cts still belongs to this run. It stays
        // null on paths that return before a run starts.
        CancellationTokenSource? cts = null;
        try
        {
            // Demo mode skips preparation and goes straight to the simulated run.
            if (_mode == TransferMode.Import && !_importPrepared && !DemoMode)
            {
                var ok = await PrepareImportAsync();
                if (!ok) return;
                _importPrepared = true;
                var usersCount = _selectedUsers?.Count ?? 0;
                _status.ForeColor = Color.Gray;
                _status.Text = $"Выбрано пользователей: {usersCount}. Нажмите «Загрузить из папки…» для запуска.";
                AppendLog($"Выбрано пользователей: {usersCount}. Нажмите «Загрузить из папки…» для запуска импорта.");
                // Returning here with cts still null lets finally restore the run button for the
                // second press.
                return;
            }

            var webhook = _kind == PortalKind.Cloud ? _settings.CloudWebhook : _settings.BoxedWebhook;
            // Stored both in the field, so Stop can cancel it, and in the local, for the check in
            // finally.
            cts = _cts = new CancellationTokenSource();
            _gate = new WorkGate();
            var client = new BitrixApiClient(webhook);

            _status.ForeColor = Color.Gray;
            _status.Text = testMode ? "Тестовая выгрузка (по 1 шт.)…" : (_mode == TransferMode.Export ? "Выгрузка…" : "Загрузка…");
            _log.Clear();
            _progressBar.Visible = true;
            _progressBar.Value = 0;

            // For example, a test export passes 1 and a normal run passes null.
            var testLimit = testMode ? (int?)1 : null;

            if (DemoMode)
            {
                // Here the progress callback sets the bar directly, while the export and import
                // callbacks below go through BeginInvoke.
                await ExportImportEngine.RunDemoAsync(_mode == TransferMode.Export, AppendLog, v => _progressBar.Value = v, cts.Token);
            }
            else if (_mode == TransferMode.Export)
            {
                string? folder = null;
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Выберите папку, куда сохранить выгрузку (будет создана подпапка export_…)";
                    dlg.ShowNewFolderButton = true;
                    // Cancelling the dialog, or answering No below, returns without touching the
                    // status. Finally then brings the run button back.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    folder = dlg.SelectedPath;
                }

                var portalName = _kind == PortalKind.Cloud ? "облачный" : "коробочный";
                if (MessageBox.Show(this,
                        $"Папка: {folder}\n\nДействие: выгрузить в папку\nПортал: {portalName}\n\nПродолжить?",
                        "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // The progress callback marshals through BeginInvoke once the bar has a handle,
                // and sets the value directly before that.
                await ExportImportEngine.ExportAsync(client, folder, AppendLog, v =>
                {
                    if (_progressBar.IsHandleCreated) BeginInvoke(() => _progressBar.Value = v); else _progressBar.Value = v;
                }, cts.Token, _selectedUsers, testLimit, _gate, _downloadAvatars, _cacheTasks);
            }
            else
            {
                // The token is checked before each file, so Stop also takes effect between files
                // and not only inside the engine.
                foreach (var (path, _) in _importFiles)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    AppendLog($"=== Импорт из {Path.GetFileName(path)} ===");
                    await ExportImportEngine.ImportAsync(client, path, AppendLog, v =>
                    {
                        if (_progressBar.IsHandleCreated) BeginInvoke(() => _progressBar.Value = v); else _progressBar.Value = v;
                    }, cts.Token, _importUserIds, testLimit, _gate, _cbUploadAvatar.Checked);
                }
            }

            // Reached only when every step finished without an exception.
            _progressBar.Value = 100;
            _status.ForeColor = Color.Green;
            _status.Text = testMode ? "Тестовая выгрузка завершена." : (_mode == TransferMode.Export ? "Выгрузка завершена." : "Загрузка завершена.");
        }
        catch (OperationCanceledException)
        {
            // A cancel adds a log line and changes nothing else in the status.
            AppendLog("Операция отменена.");
        }
        catch (Exception ex)
        {
            _status.ForeColor = Color.OrangeRed;
            // The status gets the text from BitrixApiException.Describe, while the log keeps the
            // raw exception message.
            _status.Text = "Ошибка: " + BitrixApiException.Describe(ex);
            AppendLog("Ошибка: " + ex.Message);
        }
        finally
        {
            // Disposed here by the run that created it, whether or not the page was configured
            // again meanwhile.
            cts?.Dispose();
            // A run left by Back that ends after the page was configured again leaves the new
            // run's token source, gate and buttons alone.
            if (cts == null || ReferenceEquals(_cts, cts))
            {
                _running = false;
                _pauseButton.Visible = false;
                _resumeButton.Visible = false;
                _stopButton.Visible = false;
                _pauseButton.Enabled = true;
                _resumeButton.Enabled = false;
                _runButton.Visible = true;
                _testButton.Visible = _mode == TransferMode.Export;
                _runButton.Enabled = true;
                _testButton.Enabled = true;
                _cts = null;
                _gate = null;
            }
        }
    }

    /// <summary>Выбор папки с выгрузкой и подтверждение перед импортом.</summary>
    private async Task<bool> PrepareImportAsync()
    {
        // Loops when the user asks to open another folder, or when the confirm form closes with
        // Retry.
        while (true)
        {
            string? folder = null;
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Выберите папку с выгрузкой (содержит data.json)";
                dlg.ShowNewFolderButton = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                folder = dlg.SelectedPath;
            }

            var portalName = _kind == PortalKind.Cloud ? "облачный" : "коробочный";
            // Each entry pairs a data.json path with its parsed data. An empty list means no
            // usable file was found.
            var allData = ExportImportEngine.LoadDataAll(folder);
            if (allData.Count == 0)
            {
                var retry = MessageBox.Show(this,
                    $"Папка: {folder}\n\nДанные не найдены. В папке нет корректного файла data.json.\n\nОткрыть другую папку?",
                    "Данные не найдены", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (retry == DialogResult.Yes) continue;
                return false;
            }

            if (MessageBox.Show(this,
                    $"Папка: {folder}\n\nДанные найдены ({allData.Count} файлов data.json). Загрузить в {portalName} портал?\n\nПродолжить?",
                    "Данные найдены", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;

            var allUsers = new List<BitrixUser>();
            // Users are merged across files by Id, and the first file in which an Id appears
            // supplies its name and email.
            foreach (var (_, data) in allData)
            foreach (var u in data.Users)
            {
                if (allUsers.Any(x => x.Id == u.Id)) continue;
                allUsers.Add(new BitrixUser { Id = u.Id, Name = u.Name, LastName = u.LastName, Email = u.Email });
            }

            // With a single file, the form shows that file's portal name. With several files, it
            // shows a count built from the number of files.
            var portalNameDisplay = allData.Count == 1 ? allData[0].data.PortalName : $"{allData.Count} пользователей";
            AppendLog($"Найдено файлов data.json: {allData.Count}, пользователей: {allUsers.Count}.");

            using var confirm = new ImportConfirmForm(portalNameDisplay, portalName, allUsers);
            var r = confirm.ShowDialog(this);
            if (r == DialogResult.Retry) continue;
            if (r != DialogResult.OK) return false;

            var selectedIds = confirm.SelectedUserIds;
            // Keeps the merged order of allUsers, filtered down to the ticked ids.
            _selectedUsers = allUsers.Where(u => selectedIds.Contains(u.Id)).ToList();
            _importFiles = allData;
            _importUserIds = selectedIds;
            _importPath = folder;
            return true;
        }
    }

    /// <summary>
    /// Adds a line to the log from any thread. A line that starts with \r replaces the text after
    /// the last newline instead of adding a new line. For example, with "Start\r\n" in the log,
    /// "\r5%" gives "Start\r\n5%", and a following "\r6%" turns it into "Start\r\n6%".
    /// </summary>
    private void AppendLog(string line)
    {
        // Lines that arrive after the control is disposed are dropped.
        if (IsDisposed) return;
        // Engine callbacks may come from other threads, so the call is posted back to the UI
        // thread and the same method runs again there.
        if (InvokeRequired) { BeginInvoke(() => AppendLog(line)); return; }
        if (line.StartsWith("\r"))
        {
            var text = _log.Text;
            var lastNl = text.LastIndexOf('\n');
            var newContent = line.TrimStart('\r');
            if (lastNl >= 0)
                _log.Text = text[..(lastNl + 1)] + newContent;
            else
                _log.Text = newContent;
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }
        else
        {
            // Ordinary lines are appended with a trailing newline, and no text is rewritten.
            _log.AppendText(line + Environment.NewLine);
        }
    }
}
