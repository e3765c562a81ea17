/*
 * Runs one cloud-to-boxed transfer at a time and shows its progress in a log box. When a run
 * starts, the radio buttons and check box are turned into a SyncOptions object. ToggleRunAsync
 * passes that object, with the users and mode given to SetContext, to either the demo engine or
 * the real engine, along with AppendLog for progress and ConfirmBoxedUserNotFound for unmatched
 * users. A token source and a WorkGate exist only while a run is going. The pause, resume and stop
 * buttons act on them, and the run's finally block clears them and returns the buttons to idle.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FENVIVEX.BitrixDataSync
{
    /// <summary>
    /// Страница синхронизации: что переносить, старт, пауза/продолжение, остановка, лог.
    /// </summary>
    public sealed class SyncControl : UserControl
    {
        /// <summary>
        /// Passed on to SyncEngine.RunAsync; the page does not read it itself.
        /// </summary>
        private readonly CloudBoxSettings _settings;
        /// <summary>
        /// Set by SetContext; chooses between the demo run and the real run.
        /// </summary>
        private bool _demoMode;
        /// <summary>
        /// Set by SetContext and passed only to the real run.
        /// </summary>
        private bool _transferAvatar;

        /// <summary>
        /// The four content radio buttons sit in one group box, so only one is checked at a time;
        /// ToggleRunAsync maps the checked one onto SyncOptions.
        /// </summary>
        private readonly RadioButton _rbTasks = new RadioButton();
        private readonly RadioButton _rbTasksChat = new RadioButton();
        private readonly RadioButton _rbTasksChatHistory = new RadioButton();
        private readonly RadioButton _rbFiles = new RadioButton();
        private readonly CheckBox _cbMyPlan = new CheckBox();
        private readonly RadioButton _rbMerge = new RadioButton();
        private readonly RadioButton _rbReplace = new RadioButton();
        private readonly Button _runButton = new Button();
        private readonly Button _pauseButton = new Button();
        private readonly Button _resumeButton = new Button();
        private readonly Button _stopButton = new Button();
        private readonly TextBox _log = new TextBox();
        private readonly Label _usersLabel = new Label();

        /// <summary>
        /// Replaced with the caller's list by SetContext and passed to the real run.
        /// </summary>
        private List<BitrixUser> _users = new();
        /// <summary>
        /// Non-null only from a run's start until its finally block. The local copy in
        /// ToggleRunAsync is the one that run disposes.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Created for each run and cleared together with _cts; the ?. calls in the button handlers
        /// cover the time between runs.
        /// </summary>
        private WorkGate _gate;
        /// <summary>
        /// True while a run is in progress; it makes ToggleRunAsync stop the run instead of
        /// starting another.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Вернуться к выбору режима.
        /// </summary>
        public event Action BackRequested;

        public SyncControl(CloudBoxSettings settings)
        {
            _settings = settings;

            var backButton = new Button { Text = "← Назад", Bounds = new Rectangle(8, 8, 84, 28) };
            backButton.Click += (_, _) => BackRequested?.Invoke();
            Controls.Add(backButton);

            var title = new Label
            {
                Text = "Синхронизация",
                Bounds = new Rectangle(100, 9, 300, 26),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold)
            };
            Controls.Add(title);

            _usersLabel.Bounds = new Rectangle(420, 12, 300, 22);
            _usersLabel.ForeColor = Color.DimGray;
            Controls.Add(_usersLabel);

            // Группа: что переносить.
            var whatGroup = new GroupBox { Text = "Что перенести из облака в коробку", Bounds = new Rectangle(16, 48, 720, 172) };
            _rbTasks.Text = "Задачи";
            _rbTasks.Bounds = new Rectangle(24, 30, 220, 22);
            _rbTasks.Checked = true;
            _rbTasksChat.Text = "Задачи + Чат";
            _rbTasksChat.Bounds = new Rectangle(24, 62, 220, 22);
            _rbTasksChatHistory.Text = "Задачи + Чат + История";
            _rbTasksChatHistory.Bounds = new Rectangle(24, 94, 220, 22);
            _rbFiles.Text = "Задачи + Файлы";
            _rbFiles.Bounds = new Rectangle(24, 126, 220, 22);
            whatGroup.Controls.AddRange(new Control[] { _rbTasks, _rbTasksChat, _rbTasksChatHistory, _rbFiles });

            var whatHelp = new Label
            {
                Text = "• Задачи: задачи, комментарии, ответственные (по e-mail).\n" +
                       "• Чат: чаты пересоздаются в коробке, участники по e-mail.\n" +
                       "• История: история сообщений выгружается в HTML-файлы\n" +
                       "  (Документы\\FENVIVEX Bitrix Data Sync\\chat_history) и загружается в диск коробки.\n" +
                       "• Файлы: вложения задач загружаются в диск коробки, ссылки\n" +
                       "  добавляются в описание задачи.",
                Bounds = new Rectangle(260, 22, 440, 140),
                ForeColor = Color.DimGray
            };
            whatGroup.Controls.Add(whatHelp);
            Controls.Add(whatGroup);

            var modeGroup = new GroupBox { Text = "Режим переноса", Bounds = new Rectangle(16, 228, 720, 58) };
            _rbMerge.AutoSize = true;
            _rbMerge.Bounds = new Rectangle(20, 26, 330, 24);
            _rbMerge.Checked = true;
            _rbReplace.AutoSize = true;
            _rbReplace.Bounds = new Rectangle(360, 26, 320, 24);
            modeGroup.Controls.AddRange(new Control[] { _rbMerge, _rbReplace });
            Controls.Add(modeGroup);

            // Each radio button raises CheckedChanged on both check and uncheck, so a switch
            // rebuilds the labels twice with the same result.
            _rbTasks.CheckedChanged += (_, _) => UpdateModeLabels();
            _rbTasksChat.CheckedChanged += (_, _) => UpdateModeLabels();
            _rbTasksChatHistory.CheckedChanged += (_, _) => UpdateModeLabels();
            _rbFiles.CheckedChanged += (_, _) => UpdateModeLabels();
            _cbMyPlan.CheckedChanged += (_, _) => UpdateModeLabels();
            _cbMyPlan.Text = "Перенести колонки «Мой план» (стадии текущего пользователя)";
            _cbMyPlan.Bounds = new Rectangle(16, 296, 560, 24);
            _cbMyPlan.Checked = true;
            Controls.Add(_cbMyPlan);

            _runButton.Text = "Запустить синхронизацию";
            _runButton.Bounds = new Rectangle(16, 328, 260, 44);
            _runButton.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _runButton.Click += async (_, _) => await ToggleRunAsync();
            Controls.Add(_runButton);

            _pauseButton.Text = "Пауза";
            _pauseButton.Bounds = new Rectangle(286, 328, 90, 44);
            _pauseButton.Font = new Font("Segoe UI", 10f, FontStyle.Regular);
            _pauseButton.Visible = false;
            _pauseButton.Click += (_, _) =>
            {
                _gate?.Pause();
                // The enabled states are swapped so that only the action that changes the gate's
                // current state is offered.
                _pauseButton.Enabled = false;
                _resumeButton.Enabled = true;
            };
            Controls.Add(_pauseButton);

            _resumeButton.Text = "Продолжить";
            _resumeButton.Bounds = new Rectangle(382, 328, 110, 44);
            _resumeButton.Font = new Font("Segoe UI", 10f, FontStyle.Regular);
            _resumeButton.Visible = false;
            _resumeButton.Click += (_, _) =>
            {
                _gate?.Resume();
                _resumeButton.Enabled = false;
                _pauseButton.Enabled = true;
            };
            Controls.Add(_resumeButton);

            _stopButton.Text = "Остановить";
            _stopButton.Bounds = new Rectangle(498, 328, 110, 44);
            _stopButton.Font = new Font("Segoe UI", 10f, FontStyle.Regular);
            _stopButton.Visible = false;
            _stopButton.Click += (_, _) =>
            {
                // The gate is resumed before the token is cancelled, in the same order as the stop
                // path in ToggleRunAsync.
                _gate?.Resume();
                _cts?.Cancel();
            };
            Controls.Add(_stopButton);

            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.Font = new Font("Consolas", 9f);
            _log.Bounds = new Rectangle(16, 388, 740, 180);
            Controls.Add(_log);

            // Called here because the Merge and Replace radio buttons get their text only from
            // UpdateModeLabels.
            UpdateModeLabels();
        }

        /// <summary>
        /// Передаёт в страницу список пользователей и режим.
        /// </summary>
        public void SetContext(List<BitrixUser> users, bool demoMode, bool transferAvatar = false)
        {
            _users = users;
            _demoMode = demoMode;
            _transferAvatar = transferAvatar;
            // Resets the page to idle. _cts and _gate are left alone, so a run still going keeps
            // them, and its finally block still finds its own token source unless a new run has
            // replaced it.
            _running = false;
            _runButton.Visible = true;
            _pauseButton.Visible = false;
            _resumeButton.Visible = false;
            _stopButton.Visible = false;
            _pauseButton.Enabled = true;
            _resumeButton.Enabled = false;
            _runButton.Text = "Запустить синхронизацию";
            _runButton.Enabled = true;
            // Example: 12 users in demo mode give «Пользователей: 12 — демо-режим».
            _usersLabel.Text = $"Пользователей: {users.Count}" + (demoMode ? " — демо-режим" : "");
        }

        /// <summary>
        /// Builds the Merge and Replace captions from the selected content. Example: Tasks + Chat
        /// with My plan checked gives «Обновить Задачи + Чат + Мой план (Слияние)». The final
        /// branch covers the files option, the only one left when the other three are unchecked.
        /// </summary>
        private void UpdateModeLabels()
        {
            var what = _rbTasks.Checked ? "Задачи"
                : (_rbTasksChat.Checked ? "Задачи + Чат"
                : (_rbTasksChatHistory.Checked ? "Задачи + Чат + История"
                : "Задачи + Файлы"));
            if (_cbMyPlan.Checked)
                what += " + Мой план";

            _rbMerge.Text = $"Обновить {what} (Слияние)";
            _rbReplace.Text = $"Заменить {what} (Перезапись)";
        }

        private async Task ToggleRunAsync()
        {
            // While a run is going, the same handler stops it instead of starting another.
            if (_running)
            {
                _gate?.Resume();
                _cts?.Cancel();
                return;
            }

            _running = true;
            // The local keeps this run's token source for the await and the finally block, even if
            // _cts later points at another run's source.
            var cts = _cts = new CancellationTokenSource();
            _gate = new WorkGate();
            _runButton.Visible = false;
            _pauseButton.Visible = true;
            _resumeButton.Visible = true;
            _stopButton.Visible = true;
            _pauseButton.Enabled = true;
            _resumeButton.Enabled = false;
            _log.Clear();

            // Tasks are always included. Example: the history option gives SyncChat and
            // SyncChatHistory true and SyncFiles false, while the files option sets only
            // SyncFiles. The controls are read once here, so changing them during a run does not
            // affect that run.
            var options = new SyncOptions
            {
                SyncTasks = true,
                SyncChat = _rbTasksChat.Checked || _rbTasksChatHistory.Checked,
                SyncChatHistory = _rbTasksChatHistory.Checked,
                SyncFiles = _rbFiles.Checked,
                SyncMyPlan = _cbMyPlan.Checked,
                Mode = _rbMerge.Checked ? SyncMode.Merge : SyncMode.Replace
            };

            try
            {
                if (_demoMode)
                {
                    // The demo run receives only the options, the log callback and the token; the
                    // gate, users and confirmation callback are not passed to it.
                    await SyncEngine.RunDemoAsync(options, AppendLog, cts.Token);
                }
                else
                {
                    // AppendLog and ConfirmBoxedUserNotFound go to the engine as callbacks, and
                    // _gate is the object the pause and resume buttons act on.
                    await SyncEngine.RunAsync(_settings, _users, options, AppendLog, cts.Token, ConfirmBoxedUserNotFound, _gate, _transferAvatar);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation follows a press of stop and is logged as a user stop rather than as
                // an error.
                AppendLog("Синхронизация отменена пользователем.");
            }
            catch (Exception ex)
            {
                // Any other failure ends the run with one log line, and the finally block still
                // restores the buttons.
                AppendLog($"Критическая ошибка: {BitrixApiException.Describe(ex)}");
            }
            finally
            {
                // Returns the UI to idle and drops the token source and gate, so the next run starts
                // with fresh ones. A run left by Back that ends after a new run has started leaves
                // the new run's token source, gate and buttons alone.
                cts.Dispose();
                if (ReferenceEquals(_cts, cts))
                {
                    _running = false;
                    _cts = null;
                    _gate = null;
                    _pauseButton.Visible = false;
                    _resumeButton.Visible = false;
                    _stopButton.Visible = false;
                    _pauseButton.Enabled = true;
                    _resumeButton.Enabled = false;
                    _runButton.Visible = true;
                    _runButton.Text = "Запустить синхронизацию";
                    _runButton.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Can be called off the UI thread by the engine. Such calls are reposted with BeginInvoke
        /// and run again on the UI thread, where the disposed check is repeated. Once the control
        /// is disposed, lines are dropped.
        /// </summary>
        private void AppendLog(string line)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AppendLog(line)));
                return;
            }

            _log.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Answers the engine when a cloud user's e-mail has no match in the boxed portal: true on
        /// Yes, false on any other answer. A blank e-mail is shown as a placeholder in the
        /// question.
        /// </summary>
        private bool ConfirmBoxedUserNotFound(BitrixUser user)
        {
            var email = string.IsNullOrWhiteSpace(user.Email) ? "(не указан)" : user.Email;
            var result = MessageBox.Show(
                this,
                $"E-mail «{email}» не найден в коробочном портале.\n\n" +
                $"Продолжить? Данные пользователя будут привязаны к владельцу вебхука коробки.",
                "Пользователь не найден в коробке",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            return result == DialogResult.Yes;
        }
    }
}
