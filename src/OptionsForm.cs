/*
 * Modal options dialog that edits the logging flag and three transfer flags, and can wipe the
 * program's stored data. The caller fills the transfer checkboxes with SetSettings and shows the
 * dialog. On OK it reads LogEnabled and copies the flags back with ApplyTo; the logging checkbox
 * starts from the running logger state instead. Clearing happens at once when its button is
 * pressed, but the caller learns of it only through DataCleared after the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FENVIVEX.BitrixDataSync;

public sealed class OptionsForm : Form
{
    /// <summary>
    /// Set only after the settings folder was deleted; stays false if the user declines or deletion
    /// fails.
    /// </summary>
    public bool DataCleared { get; private set; }

    private readonly CheckBox _logCheck = new();
    private readonly CheckBox _transferAvatarCheck = new();
    private readonly CheckBox _cacheTasksCheck = new();
    private readonly CheckBox _cacheUsersCheck = new();
    private readonly Button _okButton = new();
    private readonly Button _cancelButton = new();
    private readonly Button _clearButton = new();

    public OptionsForm()
    {
        Text = "Опции";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 290);

        var loggingGroup = new GroupBox { Text = "Журналирование", Bounds = new Rectangle(12, 12, 356, 60) };
        _logCheck.Text = "Вести лог (app.log)";
        _logCheck.Bounds = new Rectangle(16, 22, 300, 24);
        // Starts from the running logger, not from the settings passed to SetSettings.
        _logCheck.Checked = Log.Enabled;
        loggingGroup.Controls.Add(_logCheck);
        var loggingHint = new Label
        {
            Text = "Отключите, чтобы программа не писала в app.log.",
            Bounds = new Rectangle(16, 46, 300, 18),
            ForeColor = Color.DimGray
        };
        loggingGroup.Controls.Add(loggingHint);

        var transferGroup = new GroupBox { Text = "Перенос данных", Bounds = new Rectangle(12, 78, 356, 120) };
        _transferAvatarCheck.Text = "Перенос аватарки";
        _transferAvatarCheck.Bounds = new Rectangle(16, 24, 320, 24);
        transferGroup.Controls.Add(_transferAvatarCheck);
        _cacheTasksCheck.Text = "Кэш задач";
        _cacheTasksCheck.Bounds = new Rectangle(16, 52, 320, 24);
        transferGroup.Controls.Add(_cacheTasksCheck);
        _cacheUsersCheck.Text = "Кэш пользователей";
        _cacheUsersCheck.Bounds = new Rectangle(16, 80, 320, 24);
        transferGroup.Controls.Add(_cacheUsersCheck);

        _okButton.Text = "OK";
        _okButton.Bounds = new Rectangle(132, 246, 90, 32);
        // Setting DialogResult on a modal form closes it with that result.
        _okButton.Click += (_, _) => { DialogResult = DialogResult.OK; };
        Controls.Add(_okButton);
        _cancelButton.Text = "Отмена";
        _cancelButton.Bounds = new Rectangle(234, 246, 90, 32);
        _cancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        Controls.Add(_cancelButton);

        _clearButton.Text = "Очистить данные работы";
        _clearButton.Bounds = new Rectangle(12, 208, 356, 32);
        _clearButton.ForeColor = Color.DarkRed;
        _clearButton.Click += (_, _) => ClearData();
        Controls.Add(_clearButton);
        Controls.Add(loggingGroup);
        Controls.Add(transferGroup);
        // Enter and Esc trigger OK and Cancel.
        AcceptButton = _okButton;
        CancelButton = _cancelButton;
    }

    /// <summary>
    /// Settings and cache folder first, then the log. A folder that cannot be deleted is reported
    /// and nothing counts as cleared; a failure on the log is ignored.
    /// </summary>
    private void ClearData()
    {
        var answer = MessageBox.Show(this,
            "Это удалит сохранённые вебхуки, кэш задач/пользователей и лог.\nПрограмма будет работать как при первом запуске. Продолжить?",
            "Очистка данных", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes) return;
        try
        {
            // Same folder SettingsStorage writes settings.json to; deleting it recursively removes
            // everything inside.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENVIVEX Bitrix Data Sync");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch (Exception ex)
        {
            // файлы настроек могут быть заняты — сообщаем, данные не считаются очищенными
            MessageBox.Show(this, "Не удалось удалить данные: " + ex.Message, "Очистка данных", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        try
        {
            // Same log location Program uses, next to the executable.
            var logPath = Path.Combine(AppContext.BaseDirectory, "app.log");
            if (File.Exists(logPath)) File.Delete(logPath);
        }
        catch
        {
            // молча пропускаем — лог занят
        }
        // Logging turns back on to match a first run, where LogEnabled defaults to true.
        Log.Enabled = true;
        DataCleared = true;
        MessageBox.Show(this, "Данные очищены. Программа будет работать как при первом запуске.", "Очистка данных", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public bool LogEnabled => _logCheck.Checked;

    /// <summary>
    /// Only the transfer flags are loaded; webhooks and logging are not touched.
    /// </summary>
    public void SetSettings(CloudBoxSettings s)
    {
        _transferAvatarCheck.Checked = s.TransferAvatar;
        _cacheTasksCheck.Checked = s.CacheTasks;
        _cacheUsersCheck.Checked = s.CacheUsers;
    }

    /// <summary>
    /// Writes the three transfer flags into the caller's object; saving is left to the caller.
    /// </summary>
    public void ApplyTo(CloudBoxSettings s)
    {
        s.TransferAvatar = _transferAvatarCheck.Checked;
        s.CacheTasks = _cacheTasksCheck.Checked;
        s.CacheUsers = _cacheUsersCheck.Checked;
    }
}
