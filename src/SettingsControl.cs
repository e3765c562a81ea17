/*
 * Edits the list of incoming webhook URLs for one portal kind, cloud or boxed, chosen by Configure
 * before the page is used. The drop-down mirrors the list from the shared settings object, and
 * Save, AddNew and DeleteSelected change that list and the active URL, write the settings with
 * SettingsStorage, rebuild the drop-down through ReloadList and raise SettingsChanged. Picking an
 * entry copies its full URL into the text box. The connection test reads only that box, so an
 * unsaved URL can be tested. Demo mode blocks all three changing actions but not the test.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FENVIVEX.BitrixDataSync
{
    /// <summary>
    /// Страница настройки одного портала: несколько именованных вебхуков + тест подключения.
    /// </summary>
    public sealed class SettingsControl : UserControl
    {
        /// <summary>
        /// Shared with the caller and changed in place by the handlers below before each save.
        /// </summary>
        private readonly CloudBoxSettings _settings;
        /// <summary>
        /// Chooses which list and which active URL every handler reads and writes; it is set only
        /// by Configure.
        /// </summary>
        private PortalKind _kind;

        private readonly Label _title = new Label();
        private readonly Label _caption = new Label();
        private readonly TextBox _webhookBox = new TextBox();
        /// <summary>
        /// Shows only the last path segment of each URL, in the same order as CurrentList, so an
        /// item index is also a list index.
        /// </summary>
        private readonly ComboBox _webhookSelect = new ComboBox();
        private readonly Label _statusLabel = new Label();
        private readonly Button _testBtn = new Button();
        private readonly Button _saveBtn = new Button();
        private readonly Button _addBtn = new Button();
        private readonly Button _deleteBtn = new Button();

        /// <summary>
        /// Вернуться назад.
        /// </summary>
        public event Action BackRequested;

        /// <summary>
        /// Настройки изменились.
        /// </summary>
        public event Action SettingsChanged;

        /// <summary>
        /// Демо-режим запрещает сохранение.
        /// </summary>
        public bool DemoMode { get; set; }

        public SettingsControl(CloudBoxSettings settings)
        {
            _settings = settings;

            var backButton = new Button { Text = "← Назад", Bounds = new Rectangle(8, 8, 84, 28) };
            backButton.Click += (_, _) => BackRequested?.Invoke();
            Controls.Add(backButton);

            _title.Bounds = new Rectangle(100, 9, 560, 26);
            _title.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            Controls.Add(_title);

            _caption.Bounds = new Rectangle(16, 48, 700, 40);
            _caption.ForeColor = Color.DimGray;
            Controls.Add(_caption);

            var selectLabel = new Label { Text = "Вебхук:", Bounds = new Rectangle(16, 92, 90, 24) };
            Controls.Add(selectLabel);

            _webhookSelect.DropDownStyle = ComboBoxStyle.DropDownList;
            _webhookSelect.Bounds = new Rectangle(110, 92, 490, 26);
            _webhookSelect.SelectedIndexChanged += (_, _) => OnSelectChanged();
            Controls.Add(_webhookSelect);

            _deleteBtn.Text = "Удалить";
            _deleteBtn.Bounds = new Rectangle(610, 92, 100, 28);
            _deleteBtn.Click += (_, _) => DeleteSelected();
            Controls.Add(_deleteBtn);

            var webhookLabel = new Label { Text = "URL вебхука:", Bounds = new Rectangle(16, 132, 120, 24) };
            Controls.Add(webhookLabel);

            _webhookBox.Bounds = new Rectangle(16, 158, 600, 26);
            Controls.Add(_webhookBox);

            _saveBtn.Text = "Сохранить";
            _saveBtn.Bounds = new Rectangle(16, 200, 120, 32);
            _saveBtn.Click += (_, _) => Save();
            Controls.Add(_saveBtn);

            _testBtn.Text = "Тест соединения";
            _testBtn.Bounds = new Rectangle(146, 200, 160, 32);
            _testBtn.Click += async (_, _) => await TestConnectionAsync();
            Controls.Add(_testBtn);

            _addBtn.Text = "Добавить как новый";
            _addBtn.Bounds = new Rectangle(316, 200, 160, 32);
            _addBtn.Click += (_, _) => AddNew();
            Controls.Add(_addBtn);

            _statusLabel.Bounds = new Rectangle(16, 248, 700, 80);
            _statusLabel.AutoSize = false;
            _statusLabel.ForeColor = Color.Gray;
            Controls.Add(_statusLabel);
        }

        /// <summary>
        /// Picks the cloud or boxed list by _kind. The handlers index into it with the drop-down's
        /// selected index, so the two must stay in the same order.
        /// </summary>
        private List<string> CurrentList =>
            _kind == PortalKind.Cloud ? _settings.CloudWebhooks : _settings.BoxedWebhooks;

        /// <summary>
        /// Загружает страницу для конкретного портала и заполняет список вебхуков.
        /// </summary>
        public void Configure(PortalKind kind)
        {
            // Must be set before ReloadList, which reads it through CurrentList.
            _kind = kind;
            _title.Text = kind == PortalKind.Cloud
                ? "Облачный Битрикс24 — настройка"
                : "Коробочный Битрикс24 — настройка";
            _caption.Text = kind == PortalKind.Cloud
                ? "Укажите URL входящего вебхука облачного портала.\nФормат: https://portal.bitrix24.ru/rest/1/секретный_код/"
                : "Укажите URL входящего вебхука коробочного портала.\nФормат: https://ваш-домен/rest/1/секретный_код/";

            ReloadList();
            // Clears any status text left over from the previously configured portal.
            _statusLabel.ForeColor = Color.Gray;
            _statusLabel.Text = "";
        }

        /// <summary>
        /// Rebuilds the drop-down from CurrentList and selects the entry equal to the active URL,
        /// or the first entry if none matches; the URL box then follows the selection through
        /// OnSelectChanged. With an empty list there is nothing to select, so the active URL, which
        /// may be empty, goes straight into the box. Example: with three URLs and the active one
        /// second, the index is 1; with an active URL not in the list, the index is 0.
        /// </summary>
        private void ReloadList()
        {
            var list = CurrentList;
            _webhookSelect.Items.Clear();
            foreach (var url in list)
                _webhookSelect.Items.Add(ShortLabel(url));

            var active = _kind == PortalKind.Cloud ? _settings.CloudWebhook : _settings.BoxedWebhook;
            if (list.Count == 0)
            {
                _webhookBox.Text = active;
                _webhookSelect.SelectedIndex = -1;
            }
            else
            {
                var index = list.FindIndex(w => w == active);
                _webhookSelect.SelectedIndex = index >= 0 ? index : 0;
            }
        }

        /// <summary>
        /// Makes a drop-down label from the last path segment after trailing slashes are cut. For
        /// example, a/b/c/ gives c. A string with no slash is returned whole.
        /// </summary>
        private static string ShortLabel(string url)
        {
            var trimmed = url.TrimEnd('/');
            var slash = trimmed.LastIndexOf('/');
            return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
        }

        private void OnSelectChanged()
        {
            var index = _webhookSelect.SelectedIndex;
            var list = CurrentList;
            // Ignores -1, which means nothing is selected, and leaves the box text unchanged in
            // that case.
            if (index >= 0 && index < list.Count)
                _webhookBox.Text = list[index];
        }

        /// <summary>
        /// Stores the box text and makes it the active URL. With an entry selected, it overwrites
        /// that entry in place, so editing a URL replaces it rather than adding a second one. With
        /// nothing selected, it appends the URL unless the URL is already present.
        /// </summary>
        private void Save()
        {
            if (DemoMode)
            {
                SetStatus("Отключите демо-режим, чтобы сохранить настройки.", Color.OrangeRed);
                return;
            }

            // Trailing slashes are cut so that a/b/ and a/b compare equal with stored entries.
            var url = _webhookBox.Text.Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(url))
            {
                SetStatus("Введите URL вебхука.", Color.OrangeRed);
                return;
            }

            var list = CurrentList;
            var index = _webhookSelect.SelectedIndex;
            if (index >= 0 && index < list.Count)
                list[index] = url;
            else if (!list.Contains(url))
                list.Add(url);

            if (_kind == PortalKind.Cloud)
                _settings.CloudWebhook = url;
            else
                _settings.BoxedWebhook = url;

            new SettingsStorage().Save(_settings);
            ReloadList();
            var savedIndex = CurrentList.FindIndex(w => w == url);
            if (savedIndex >= 0)
                _webhookSelect.SelectedIndex = savedIndex;

            _statusLabel.ForeColor = Color.Green;
            _statusLabel.Text = "Настройки сохранены.";
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Appends the box text as a new entry and makes it active. It refuses an empty or
        /// duplicate URL and, unlike Save, never overwrites the selected entry. After the append
        /// the URL is in the list, so the FindIndex below finds it.
        /// </summary>
        private void AddNew()
        {
            if (DemoMode)
            {
                SetStatus("Отключите демо-режим, чтобы изменить настройки.", Color.OrangeRed);
                return;
            }

            var url = _webhookBox.Text.Trim().TrimEnd('/');
            var list = CurrentList;
            if (string.IsNullOrWhiteSpace(url))
            {
                SetStatus("Введите URL вебхука.", Color.OrangeRed);
                return;
            }
            if (list.Contains(url))
            {
                SetStatus("Такой вебхук уже есть в списке.", Color.OrangeRed);
                return;
            }

            list.Add(url);
            if (_kind == PortalKind.Cloud)
                _settings.CloudWebhook = url;
            else
                _settings.BoxedWebhook = url;

            new SettingsStorage().Save(_settings);
            ReloadList();
            _webhookSelect.SelectedIndex = CurrentList.FindIndex(w => w == url);

            _statusLabel.ForeColor = Color.Green;
            _statusLabel.Text = "Вебхук добавлен как новый.";
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Removes the selected entry only after a Yes in the confirmation box; any other answer
        /// changes nothing. The active URL then falls back to the first remaining entry, or to an
        /// empty string when the list becomes empty, and ReloadList puts that empty string into the
        /// box. Example: deleting the first of three entries makes the former second entry active.
        /// </summary>
        private void DeleteSelected()
        {
            if (DemoMode)
            {
                SetStatus("Отключите демо-режим, чтобы изменить настройки.", Color.OrangeRed);
                return;
            }

            var index = _webhookSelect.SelectedIndex;
            var list = CurrentList;
            if (index < 0 || index >= list.Count)
            {
                SetStatus("Выберите вебхук для удаления.", Color.OrangeRed);
                return;
            }

            if (MessageBox.Show(this, $"Удалить вебхук «{ShortLabel(list[index])}»?",
                "Удаление вебхука", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            list.RemoveAt(index);
            if (_kind == PortalKind.Cloud)
                _settings.CloudWebhook = list.Count > 0 ? list[0] : "";
            else
                _settings.BoxedWebhook = list.Count > 0 ? list[0] : "";

            new SettingsStorage().Save(_settings);
            ReloadList();
            _statusLabel.ForeColor = Color.DimGray;
            _statusLabel.Text = "Вебхук удалён.";
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Builds a client from the box text and makes three calls in turn, for the portal name,
        /// the current user and a sample task ID, logging each result. A sample ID above zero is
        /// reported as confirmed task access, and anything else as unconfirmed. Any exception from
        /// these calls is logged and shown through BitrixApiException.Describe.
        /// </summary>
        private async System.Threading.Tasks.Task TestConnectionAsync()
        {
            var webhook = _webhookBox.Text.Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(webhook))
            {
                SetStatus("Укажите URL вебхука.", Color.OrangeRed);
                return;
            }

            // Disabled before the first await so a second click cannot start an overlapping test;
            // the finally block re-enables it on both success and failure.
            _testBtn.Enabled = false;
            SetStatus("Проверка соединения…", Color.Gray);
            Log.Write($"Тест соединения ({(_kind == PortalKind.Cloud ? "облако" : "коробка")}).");

            try
            {
                var client = new BitrixApiClient(webhook);
                var portal = await client.GetPortalNameAsync();
                Log.Write($"Имя портала: {portal}");

                var user = await client.GetCurrentUserAsync();
                Log.Write($"Текущий пользователь: ID {user.Id}, {user.Email}");

                var sampleTask = await client.GetSampleTaskIdAsync();
                Log.Write($"Образец задачи: ID {sampleTask}");

                var accessLine = sampleTask > 0
                    ? $"\nДоступ к задачам есть (пример ID {sampleTask})."
                    : "\nДоступ к задачам не подтверждён.";

                SetStatus(
                    $"Соединение успешно. Пользователь: {portal} (ID {user.Id}, {user.Email}).{accessLine}",
                    Color.Green);
                Log.Write("Тест соединения: успешно.");
            }
            catch (Exception ex)
            {
                Log.Write("Тест соединения: ошибка.");
                Log.Error(ex);
                SetStatus("Ошибка: " + BitrixApiException.Describe(ex), Color.OrangeRed);
            }
            finally
            {
                _testBtn.Enabled = true;
            }
        }

        /// <summary>
        /// Sets colour and text together; used for warnings and progress, while the success paths
        /// set the label directly.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            _statusLabel.ForeColor = color;
            _statusLabel.Text = text;
        }
    }
}
