/*
 * Lets the user pick portal users. LoadAsync or the Refresh button fetches them, or a single demo
 * user, and merges in the webhook's own user. It also reads or writes an optional cache and sorts
 * the result by name and then last name. The search box rebuilds the checked list from the full
 * list, while check state lives in a set of IDs so it survives filtering. Configure, called before
 * loading, can point at a webhook other than the settings one. Next raises UsersSelected with
 * every checked user, shown or not, and Back raises BackRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FENVIVEX.BitrixDataSync;

public sealed class UserSelectControl : UserControl
{
    private readonly CloudBoxSettings _settings;
    private readonly CheckedListBox _usersList = new();
    private readonly CheckBox _cbAll = new();
    private readonly Button _refreshButton = new();
    private readonly Button _nextButton = new();
    private readonly Label _status = new();
    private readonly ProgressBar _progressBar = new();
    private readonly TextBox _searchBox = new();
    private readonly Label _title;
    private readonly Label _caption;

    private List<BitrixUser> _allUsers = new();
    /// <summary>
    /// IDs of checked users, kept apart from the list items because ApplyFilter rebuilds the items;
    /// each successful load resets it to the current user.
    /// </summary>
    private HashSet<int> _checkedIds = new();
    private int _meId;
    /// <summary>
    /// Re-entrancy guard, so a load started while another is still awaiting returns at once.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Webhook set by Configure; when blank, the settings' cloud webhook is used instead.
    /// </summary>
    private string _webhook = "";

    public event Action? BackRequested;
    public event Action<List<BitrixUser>>? UsersSelected;

    public UserSelectControl(CloudBoxSettings settings)
    {
        _settings = settings;

        var backButton = new Button { Text = "← Назад", Bounds = new Rectangle(8, 8, 84, 28) };
        backButton.Click += (_, _) => BackRequested?.Invoke();
        Controls.Add(backButton);

        _title = new Label
        {
            Text = "Выбор пользователей",
            Bounds = new Rectangle(100, 9, 560, 26),
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };
        Controls.Add(_title);

        _caption = new Label
        {
            Text = "Выберите пользователей облачного портала, данные которых нужно перенести.\n" +
                   "Вебхук показывает только тех, кого видит привязанный пользователь.",
            Bounds = new Rectangle(16, 48, 700, 44),
            ForeColor = Color.DimGray
        };
        Controls.Add(_caption);

        var searchLabel = new Label
        {
            Text = "Поиск:",
            Bounds = new Rectangle(16, 92, 60, 24),
            ForeColor = Color.Gray
        };
        Controls.Add(searchLabel);

        _searchBox.Bounds = new Rectangle(72, 90, 664, 24);
        _searchBox.TextChanged += (_, _) => ApplyFilter();
        Controls.Add(_searchBox);

        _usersList.Bounds = new Rectangle(16, 120, 720, 284);
        _usersList.CheckOnClick = true;
        _usersList.IntegralHeight = false;
        // ItemCheck fires before the item's state changes, so NewValue, not the current state,
        // decides whether the ID joins or leaves the set.
        _usersList.ItemCheck += (_, e) =>
        {
            if (e.NewValue == CheckState.Checked)
            {
                if (e.Index >= 0 && e.Index < _usersList.Items.Count
                    && _usersList.Items[e.Index] is BitrixUser user)
                    _checkedIds.Add(user.Id);
            }
            else
            {
                if (e.Index >= 0 && e.Index < _usersList.Items.Count
                    && _usersList.Items[e.Index] is BitrixUser user)
                    _checkedIds.Remove(user.Id);
            }
        };
        Controls.Add(_usersList);

        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;
        _progressBar.Style = ProgressBarStyle.Continuous;
        _progressBar.Bounds = new Rectangle(16, 416, 720, 18);
        _progressBar.Visible = false;
        Controls.Add(_progressBar);

        _cbAll.Text = "Выбрать всех";
        _cbAll.Bounds = new Rectangle(16, 446, 140, 24);
        // Only the items currently shown are toggled, so with a search active this selects or
        // clears just the matches.
        _cbAll.CheckedChanged += (_, _) => SetAll(_cbAll.Checked);
        Controls.Add(_cbAll);

        _refreshButton.Text = "Обновить";
        _refreshButton.Bounds = new Rectangle(600, 440, 130, 32);
        _refreshButton.Click += async (_, _) => await LoadUsers();
        Controls.Add(_refreshButton);

        _nextButton.Text = "Далее →";
        _nextButton.Bounds = new Rectangle(16, 486, 220, 40);
        _nextButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _nextButton.Enabled = false;
        _nextButton.Click += (_, _) => OnNext();
        Controls.Add(_nextButton);

        _status.Bounds = new Rectangle(260, 496, 460, 30);
        _status.ForeColor = Color.Gray;
        _status.Text = "";
        Controls.Add(_status);
    }

    public async Task LoadAsync(bool demoMode) => await LoadUsers(demoMode);

    public void Configure(string webhook, string title, string caption)
    {
        _webhook = webhook;
        _title.Text = title;
        _caption.Text = caption;
    }

    private async Task LoadUsers(bool demoMode = false)
    {
        if (_loading)
            return;

        // The list is emptied and Next disabled up front, so a failed load leaves nothing to
        // proceed with.
        _loading = true;
        _nextButton.Enabled = false;
        _refreshButton.Enabled = false;
        _status.ForeColor = Color.Gray;
        _status.Text = "Загрузка пользователей…";
        _usersList.Items.Clear();
        _progressBar.Visible = true;
        _progressBar.Value = 0;

        try
        {
            // Returning here still runs the finally block, which clears _loading and re-enables
            // Refresh.
            if (demoMode)
            {
                _allUsers = new List<BitrixUser>
                {
                    new() { Id = 1, Name = "demo", Email = "demo@example.com" }
                };
                _checkedIds = new HashSet<int> { 1 };
                ApplyFilter();
                _status.Text = "Демо-режим: доступен пользователь demo.";
                _nextButton.Enabled = true;
                _progressBar.Visible = false;
                return;
            }

            var client = new BitrixApiClient(string.IsNullOrWhiteSpace(_webhook) ? _settings.CloudWebhook : _webhook);
            var me = await client.GetCurrentUserAsync();

            List<BitrixUser> users;
            // Cached users skip both the download and the merge below; the cache is written only
            // after a fresh download.
            if (_settings.CacheUsers && CacheStorage.LoadUsers(client.Webhook) is { } cachedUsers)
            {
                users = cachedUsers;
                _status.Text = $"Пользователи из кэша: {users.Count}.";
            }
            else
            {
                var fullUsers = await client.GetUsersAsync(progress: (done, total) =>
                {
                    if (total > 0)
                    {
                        // For example, done 37 of total 120 gives 3700 / 120 = 30.8, truncated to
                        // 30; Math.Min holds the bar at 100 if done overshoots total.
                        var percentage = (int)Math.Min(100d, done * 100.0 / total);
                        _progressBar.Value = percentage;
                        _status.Text = $"Загрузка пользователей… {done} из {total} ({percentage}%)";
                    }
                    else
                    {
                        _status.Text = $"Загрузка пользователей… {done}";
                    }
                });

                // The current user goes first, so they are present even if the full list omits
                // them. A duplicate ID replaces the earlier entry only when that entry has no
                // email and the new one does, so a current-user record without an email gives way
                // to the listed record that has one.
                users = new List<BitrixUser> { me };
                foreach (var user in fullUsers)
                {
                    var existing = users.FindIndex(x => x.Id == user.Id);
                    if (existing >= 0)
                    {
                        if (string.IsNullOrWhiteSpace(users[existing].Email)
                            && !string.IsNullOrWhiteSpace(user.Email))
                        {
                            users[existing] = user;
                        }
                    }
                    else
                    {
                        users.Add(user);
                    }
                }

                CacheStorage.SaveUsers(client.Webhook, users);
            }

            // Sorting runs after a cache read too, so cached and fresh lists appear in the same
            // order.
            users = users
                .OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(u => u.LastName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            _allUsers = users;
            _meId = me.Id;
            // Only the current user starts checked.
            _checkedIds = new HashSet<int> { me.Id };

            ApplyFilter();

            _progressBar.Value = 100;
            _status.Text = $"Найдено пользователей: {_allUsers.Count}. " +
                           (_allUsers.Count == 1
                               ? "Вебхук ограничен одним пользователем."
                               : "Отметьте нужных галочками.");
            _nextButton.Enabled = _allUsers.Count > 0;
        }
        catch (Exception ex)
        {
            // Next stays disabled from the start of the load, so after a failure the user must
            // refresh; the status shows the described error in orange-red.
            _status.ForeColor = Color.OrangeRed;
            _status.Text = "Ошибка загрузки: " + BitrixApiException.Describe(ex);
        }
        finally
        {
            _loading = false;
            _refreshButton.Enabled = true;
            _progressBar.Visible = false;
        }
    }

    private void ApplyFilter()
    {
        // Case-insensitive substring match over name, last name and email, with a null email
        // treated as empty; a blank query keeps every user.
        var query = _searchBox.Text.Trim().ToLowerInvariant();
        var filtered = _allUsers.Where(u =>
            string.IsNullOrEmpty(query)
            || u.Name.ToLowerInvariant().Contains(query)
            || u.LastName.ToLowerInvariant().Contains(query)
            || (u.Email ?? "").ToLowerInvariant().Contains(query)).ToList();

        // Repainting is suspended while the items are rebuilt, and each item's check state is
        // restored from _checkedIds.
        _usersList.BeginUpdate();
        _usersList.Items.Clear();
        foreach (var user in filtered)
            _usersList.Items.Add(user, _checkedIds.Contains(user.Id));
        _usersList.EndUpdate();

        // During a load, this text is replaced right after by the load summary.
        _status.Text = query.Length == 0
            ? $"Найдено пользователей: {_allUsers.Count}. Отметьте нужных галочками."
            : $"Показано: {filtered.Count} из {_allUsers.Count}.";
    }

    private void SetAll(bool check)
    {
        for (var i = 0; i < _usersList.Items.Count; i++)
            _usersList.SetItemChecked(i, check);
    }

    private void OnNext()
    {
        if (_loading)
            return;

        // Selection is taken from the ID set over the full list, so users hidden by the search
        // stay selected and keep the sorted order.
        var selected = _allUsers.Where(u => _checkedIds.Contains(u.Id)).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Выберите хотя бы одного пользователя.",
                "FENVIVEX Bitrix Data Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UsersSelected?.Invoke(selected);
    }
}
