namespace FENVIVEX.BitrixDataSync;

// Подтверждение загрузки: перед загрузкой архива портала-источника спрашивает,
// данные каких пользователей включить. Список пользователей берётся из самого архива.
public sealed class ImportConfirmForm : Form
{
    private readonly CheckedListBox _usersList = new();
    private readonly CheckBox _cbAll = new();
    private readonly Button _okButton = new();
    private readonly Button _cancelButton = new();
    private readonly Label _caption = new();
    private readonly TextBox _searchBox = new();
    private List<BitrixUser> _allUsers = new();
    // Unchecked users are kept by id, so a new search does not check them again.
    private readonly HashSet<int> _uncheckedIds = new();

    public ImportConfirmForm(string sourcePortal, string destPortal, List<BitrixUser> users)
    {
        Text = "Подтверждение загрузки";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 440);

        _caption.Bounds = new Rectangle(14, 10, 490, 44);
        _caption.ForeColor = Color.DimGray;
        _caption.Text = users.Count > 0
            ? $"Данные из файла портала «{sourcePortal}»:\n{users.Count} пользователей. Загрузка будет выполнена в {destPortal} портал."
            : $"Данные из файла портала «{sourcePortal}»:\nпользователи не найдены. Загрузка будет выполнена в {destPortal} портал.";
        Controls.Add(_caption);

        var hint = new Label { Text = "Данные каких пользователей загрузить:", Bounds = new Rectangle(14, 58, 300, 20), ForeColor = Color.Gray };
        Controls.Add(hint);

        var searchLbl = new Label { Text = "Поиск:", Bounds = new Rectangle(14, 80, 60, 24), ForeColor = Color.Gray };
        Controls.Add(searchLbl);

        _searchBox.Bounds = new Rectangle(70, 78, 436, 24);
        _searchBox.TextChanged += (_, _) => ApplyFilter();
        Controls.Add(_searchBox);

        _usersList.Bounds = new Rectangle(14, 108, 492, 234);
        _usersList.CheckOnClick = true;
        _usersList.IntegralHeight = false;
        _usersList.ItemCheck += (_, e) =>
        {
            if (_usersList.Items[e.Index] is not BitrixUser user) return;
            if (e.NewValue == CheckState.Checked) _uncheckedIds.Remove(user.Id); else _uncheckedIds.Add(user.Id);
        };
        Controls.Add(_usersList);

        _cbAll.Text = "Выбрать всех";
        _cbAll.Bounds = new Rectangle(14, 350, 140, 24);
        _cbAll.Checked = true;
        _cbAll.CheckedChanged += (_, _) => SetAll(_cbAll.Checked);
        Controls.Add(_cbAll);

        _okButton.Text = "Далее";
        _okButton.Bounds = new Rectangle(200, 392, 130, 34);
        _okButton.Click += (_, _) =>
        {
            // With no users the button has a second handler added below that returns Retry; this
            // early return stops the first handler from also showing the selection warning.
            if (users.Count == 0)
            {
                return;
            }
            if (SelectedUserIds.Count == 0)
            {
                MessageBox.Show(this, "Выберите хотя бы одного пользователя.", "FENVIVEX Bitrix Data Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
        };
        Controls.Add(_okButton);

        _cancelButton.Text = "Отмена";
        _cancelButton.Bounds = new Rectangle(340, 392, 130, 34);
        _cancelButton.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.Add(_cancelButton);

        // Click handlers run in the order they were attached, so the Retry handler runs after the
        // first one has already returned.
        if (users.Count == 0)
        {
            _okButton.Text = "Открыть папку";
            // Retry tells the caller to choose the folder again instead of importing.
            _okButton.Click += (_, _) => DialogResult = DialogResult.Retry;
        }

        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        // Sorted once by first and then last name, ignoring case in the current culture; filtering
        // keeps this order.
        _allUsers = users
            .OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(u => u.LastName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        ApplyFilter();
    }

    /// <summary>
    /// Only users visible under the current filter count, since the list is rebuilt from the
    /// filtered set; hidden users are never selected.
    /// </summary>
    public List<int> SelectedUserIds =>
        _usersList.CheckedItems.Cast<BitrixUser>().Select(u => u.Id).ToList();

    private void ApplyFilter()
    {
        // An empty or whitespace-only query shows all users.
        var q = _searchBox.Text.Trim().ToLowerInvariant();
        var filtered = _allUsers.Where(u =>
            string.IsNullOrEmpty(q)
            || u.Name.ToLowerInvariant().Contains(q)
            || u.LastName.ToLowerInvariant().Contains(q)
            || (u.Email ?? "").ToLowerInvariant().Contains(q)).ToList();
        _usersList.BeginUpdate();
        _usersList.Items.Clear();
        foreach (var u in filtered)
        {
            // Every rebuild keeps the checks the user set, so changing the search text does not
            // undo unchecks or a cleared "select all".
            _usersList.Items.Add(u, isChecked: !_uncheckedIds.Contains(u.Id));
        }
        _usersList.EndUpdate();
    }

    private void SetAll(bool check)
    {
        // Affects only the currently visible items.
        for (var i = 0; i < _usersList.Items.Count; i++)
        {
            _usersList.SetItemChecked(i, check);
        }
    }
}
