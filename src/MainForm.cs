/*
 * Hosts the program's single window, which swaps five full-size pages inside one panel by toggling
 * their visibility instead of opening new windows. One CloudBoxSettings instance is loaded at
 * start and handed to every page, so a change made on one page is seen by the others and by this
 * form. Home-page buttons lead to portal settings, user selection, sync or folder transfer. The
 * user-selection page serves both sync and export, and which one follows depends on whether an
 * export request is pending when users are chosen. Demo mode swaps the stored webhooks in memory
 * for placeholder ones and restores them when it is turned off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FENVIVEX.BitrixDataSync;

public sealed class MainForm : Form
{
    /// <summary>
    /// Shared by reference with every page control, so edits made there and here change the same
    /// object.
    /// </summary>
    private readonly CloudBoxSettings _settings;
    private readonly Panel _homePage = new();
    private readonly SettingsControl _settingsCtl;
    private readonly UserSelectControl _usersCtl;
    private readonly SyncControl _syncCtl;
    private readonly TransferControl _transferCtl;
    private readonly Button _syncButton = new();
    private readonly Button _demoButton = new();
    private readonly Button _optionsButton = new();
    private readonly Button _aboutButton = new();
    private readonly Button _helpButton = new();
    private readonly Button _donateButton = new();
    /// <summary>
    /// True while placeholder webhooks sit in _settings; also pushed to the settings and transfer
    /// pages and passed to user loading and sync.
    /// </summary>
    private bool _demoMode;
    private List<BitrixUser> _selectedUsers = [];
    /// <summary>
    /// Real webhooks set aside while demo mode is on; ToggleDemo puts them back, and OpenOptions
    /// saves them to disk instead of the demo values.
    /// </summary>
    private string _savedCloud = "";
    private string _savedBoxed = "";
    /// <summary>
    /// Set only by an export request and consumed by the next user selection; null means the
    /// selection leads to sync. Cleared when the user leaves the selection page with Back, so a
    /// later sync is not turned into an export.
    /// </summary>
    private (PortalKind Kind, TransferMode Mode)? _pendingTransfer;

    /// <summary>
    /// Demo button colours: red while demo mode is off, green while it is on.
    /// </summary>
    private static readonly Color DemoRed = Color.FromArgb(139, 0, 0);
    private static readonly Color DemoGreen = Color.FromArgb(18, 138, 0);

    public MainForm()
    {
        // Loaded before any page is built because every page constructor takes this instance.
        _settings = new SettingsStorage().Load();
        Log.Enabled = _settings.LogEnabled;

        // The embedded icon is optional; a missing resource leaves the default form icon.
        using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("FENVIVEX.BitrixDataSync.app.ico");
        if (iconStream != null) Icon = new Icon(iconStream);
        Text = "FENVIVEX Bitrix Data Sync";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(780, 600);

        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

        _settingsCtl = new SettingsControl(_settings) { Dock = DockStyle.Fill };
        // Leaving settings refreshes the sync button, since the webhooks may have changed there.
        _settingsCtl.BackRequested += () => { UpdateStates(); ShowPage(_homePage); };
        _settingsCtl.SettingsChanged += UpdateStates;
        _usersCtl = new UserSelectControl(_settings) { Dock = DockStyle.Fill };
        _usersCtl.BackRequested += () => { _pendingTransfer = null; ShowPage(_homePage); };
        _syncCtl = new SyncControl(_settings) { Dock = DockStyle.Fill };
        // Back from sync returns to user selection, not to home, so the choice can be changed.
        _syncCtl.BackRequested += () => ShowPage(_usersCtl);
        _transferCtl = new TransferControl(_settings) { Dock = DockStyle.Fill };
        _transferCtl.BackRequested += () => ShowPage(_homePage);

        // Export flow: OpenTransfer set _pendingTransfer to, say, (Cloud, Export), so the chosen
        // users go to the transfer page. The tuple is cleared before use so the next selection
        // falls back to sync. Sync flow: with nothing pending, the sync page gets the users and
        // the demo flag.
        _usersCtl.UsersSelected += users =>
        {
            _selectedUsers = users;
            if (_pendingTransfer is { } pending)
            {
                _pendingTransfer = null;
                // Avatar and task-cache flags are read at selection time, so option changes made
                // before this point apply.
                _transferCtl.Configure(pending.Kind, pending.Mode, users, _settings.TransferAvatar, _settings.CacheTasks);
                ShowPage(_transferCtl);
            }
            else
            {
                _syncCtl.SetContext(users, _demoMode, _settings.TransferAvatar);
                ShowPage(_syncCtl);
            }
        };

        BuildHome();
        // Hidden until ShowPage runs, so exactly one page is visible once all of them are added.
        _homePage.Dock = DockStyle.Fill;
        _homePage.Visible = false;

        // All pages fill the same host panel; ShowPage decides which one is seen.
        host.Controls.AddRange([_homePage, _settingsCtl, _usersCtl, _syncCtl, _transferCtl]);
        Controls.Add(host);
        ShowPage(_homePage);
        UpdateStates();
    }

    private void BuildHome()
    {
        var title = new Label
        {
            Text = "Программа для синхронизации задач, чатов, планов и истории\nмежду облачной версией Битрикс.24 и коробочной версией Битрикс.24",
            Bounds = new Rectangle(24, 10, 720, 50),
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Layout: large buttons are 220 wide at x 24, small ones 150 wide at x 256 and 414. The
        // rows are 52 px apart (44 height plus an 8 gap).
        var cloudBtn = MakeButton("Облачный Битрикс24", 24, 96, "Настройка подключения к облачному порталу и тест соединения");
        cloudBtn.Click += (_, _) => OpenSettings(PortalKind.Cloud);
        var cloudExport = MakeSmallButton("Выгрузить в папку", 256, 96, "Сохранить данные облачного портала в папку");
        cloudExport.Click += (_, _) => OpenTransfer(PortalKind.Cloud, TransferMode.Export);
        var cloudImport = MakeSmallButton("Загрузить из папки", 414, 96, "Загрузить данные в облачный портал из папки");
        cloudImport.Click += (_, _) => OpenTransfer(PortalKind.Cloud, TransferMode.Import);

        var boxBtn = MakeButton("Коробочный Битрикс24", 24, 148, "Настройка подключения к коробочному порталу и тест соединения");
        boxBtn.Click += (_, _) => OpenSettings(PortalKind.Boxed);
        var boxExport = MakeSmallButton("Выгрузить в папку", 256, 148, "Сохранить данные коробочного портала в папку");
        boxExport.Click += (_, _) => OpenTransfer(PortalKind.Boxed, TransferMode.Export);
        var boxImport = MakeSmallButton("Загрузить из папки", 414, 148, "Загрузить данные в коробочный портал из папки");
        boxImport.Click += (_, _) => OpenTransfer(PortalKind.Boxed, TransferMode.Import);

        _syncButton.Text = "Синхронизировать";
        _syncButton.Bounds = new Rectangle(24, 200, 200, 46);
        _syncButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        // Enabled state is kept by UpdateStates; OpenUsers checks the webhooks again anyway.
        _syncButton.Click += (_, _) => OpenUsers();

        var hint = new Label
        {
            Text = "Сначала настройте оба подключения,\nзатем нажмите «Синхронизировать».",
            Bounds = new Rectangle(24, 260, 500, 40),
            ForeColor = Color.DimGray
        };

        // Кнопки внизу главной страницы: опции, About, демо, помощь, донат
        _demoButton.Text = "Демо-режим";
        _demoButton.Bounds = new Rectangle(582, 512, 150, 38);
        _demoButton.FlatStyle = FlatStyle.Flat;
        _demoButton.BackColor = Color.WhiteSmoke;
        _demoButton.ForeColor = DemoRed;
        _demoButton.FlatAppearance.BorderColor = DemoRed;
        _demoButton.FlatAppearance.BorderSize = 2;
        // This hover colour belongs to the red state; ToggleDemo swaps all three colours together.
        _demoButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(246, 230, 230);
        _demoButton.Cursor = Cursors.Hand;
        _demoButton.Click += (_, _) => ToggleDemo();
        new ToolTip().SetToolTip(_demoButton, "Заполнить несуществующими данными авторизации, чтобы проверить все кнопки.\nПовторный клик — отключить демо-режим.");

        _optionsButton.Text = "Опции";
        _optionsButton.Bounds = new Rectangle(24, 512, 120, 38);
        _optionsButton.FlatStyle = FlatStyle.Flat;
        _optionsButton.ForeColor = Color.DimGray;
        _optionsButton.FlatAppearance.BorderColor = Color.DimGray;
        _optionsButton.Click += (_, _) => OpenOptions();

        _aboutButton.Text = "About";
        _aboutButton.Bounds = new Rectangle(160, 512, 120, 38);
        _aboutButton.FlatStyle = FlatStyle.Flat;
        _aboutButton.ForeColor = Color.DimGray;
        _aboutButton.FlatAppearance.BorderColor = Color.DimGray;
        _aboutButton.Click += (_, _) => OpenAbout();

        _helpButton.Text = "Помощь";
        _helpButton.Bounds = new Rectangle(296, 512, 120, 38);
        _helpButton.FlatStyle = FlatStyle.Flat;
        _helpButton.ForeColor = Color.DimGray;
        _helpButton.FlatAppearance.BorderColor = Color.DimGray;
        _helpButton.Click += (_, _) => OpenHelp();

        _donateButton.Text = "Благодарность";
        _donateButton.Bounds = new Rectangle(430, 512, 120, 38);
        _donateButton.FlatStyle = FlatStyle.Flat;
        _donateButton.BackColor = Color.FromArgb(99, 32, 255);
        _donateButton.ForeColor = Color.White;
        _donateButton.FlatAppearance.BorderColor = Color.FromArgb(99, 32, 255);
        _donateButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(122, 62, 255);
        _donateButton.Click += (_, _) => OpenDonate();

        _homePage.Controls.AddRange([title, cloudBtn, cloudExport, cloudImport, boxBtn, boxExport, boxImport, _syncButton, hint,
            _demoButton, _optionsButton, _aboutButton, _helpButton, _donateButton]);
    }

    /// <summary>
    /// Wide home-page button with its own tooltip; a new ToolTip is created for each button.
    /// </summary>
    private Button MakeButton(string text, int x, int y, string tooltip)
    {
        var button = new Button { Text = text, Bounds = new Rectangle(x, y, 220, 44), Font = new Font("Segoe UI", 10) };
        new ToolTip().SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Same as MakeButton but 150 wide with a smaller font, used for the export and import actions.
    /// </summary>
    private Button MakeSmallButton(string text, int x, int y, string tooltip)
    {
        var button = new Button { Text = text, Bounds = new Rectangle(x, y, 150, 44), Font = new Font("Segoe UI", 9) };
        new ToolTip().SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// One settings page serves both portals; Configure switches it to the requested portal before
    /// it is shown.
    /// </summary>
    private void OpenSettings(PortalKind kind)
    {
        _settingsCtl.Configure(kind);
        ShowPage(_settingsCtl);
    }

    /// <summary>
    /// Sync needs both portals, while users are listed from the cloud webhook only. No
    /// _pendingTransfer is set here, so the selection goes on to the sync page. The page is shown
    /// first and filled while LoadAsync runs.
    /// </summary>
    private async void OpenUsers()
    {
        if (string.IsNullOrWhiteSpace(_settings.CloudWebhook) || string.IsNullOrWhiteSpace(_settings.BoxedWebhook))
        {
            MessageBox.Show(this, "Сначала настройте оба подключения (вебхуки).", "FENVIVEX Bitrix Data Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ShowPage(_usersCtl);
        _usersCtl.Configure(_settings.CloudWebhook, "Выбор пользователей",
            "Выберите пользователей облачного портала, данные которых нужно перенести.\nВебхук показывает только тех, кого видит привязанный пользователь.");
        await _usersCtl.LoadAsync(_demoMode);
    }

    /// <summary>
    /// Export first asks which users to include and defers the transfer through _pendingTransfer.
    /// Import goes straight to the transfer page with no users and with avatar transfer and task
    /// caching off.
    /// </summary>
    private async void OpenTransfer(PortalKind kind, TransferMode mode)
    {
        string webhook = kind == PortalKind.Cloud ? _settings.CloudWebhook : _settings.BoxedWebhook;
        if (string.IsNullOrWhiteSpace(webhook))
        {
            MessageBox.Show(this, "Сначала настройте подключение этого портала (вебхук).", "FENVIVEX Bitrix Data Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (mode == TransferMode.Export)
        {
            // выгрузка — по пользователям, выбранным в этом окне
            _pendingTransfer = (kind, mode);
            _usersCtl.Configure(webhook, kind == PortalKind.Cloud ? "Выбор пользователей для выгрузки (облако)" : "Выбор пользователей для выгрузки (коробка)",
                "Выберите пользователей, данные которых нужно выгрузить в папку.\nВебхук показывает только тех, кого видит привязанный пользователь.");
            ShowPage(_usersCtl);
            await _usersCtl.LoadAsync(_demoMode);
            return;
        }
        // загрузка — без выбора пользователей
        _transferCtl.Configure(kind, mode, null, false, false);
        ShowPage(_transferCtl);
    }

    /// <summary>
    /// Makes the given page the only visible one of the five; a control outside this list is left
    /// as it is.
    /// </summary>
    private void ShowPage(Control page)
    {
        foreach (Control control in new Control[] { _homePage, _settingsCtl, _usersCtl, _syncCtl, _transferCtl })
            control.Visible = ReferenceEquals(control, page);
    }

    /// <summary>
    /// Same rule OpenUsers enforces: both webhooks must be non-blank. Called after settings, demo
    /// and options changes.
    /// </summary>
    private void UpdateStates()
    {
        _syncButton.Enabled = !string.IsNullOrWhiteSpace(_settings.CloudWebhook)
            && !string.IsNullOrWhiteSpace(_settings.BoxedWebhook);
    }

    /// <summary>
    /// Example: with a real cloud webhook X, turning demo on stores X in _savedCloud and puts the
    /// demo URL into the settings; turning it off writes X back. Nothing is saved to disk here.
    /// </summary>
    private void ToggleDemo()
    {
        if (!_demoMode)
        {
            _savedCloud = _settings.CloudWebhook;
            _savedBoxed = _settings.BoxedWebhook;
            _settings.CloudWebhook = "https://demo.bitrix24.ru/rest/1/demo_demo_demo/";
            _settings.BoxedWebhook = "https://demo-box.b24.example/rest/1/demo_demo_demo/";
            _demoMode = true;
            _settingsCtl.DemoMode = true;
            _transferCtl.DemoMode = true;
            _demoButton.ForeColor = DemoGreen;
            _demoButton.FlatAppearance.BorderColor = DemoGreen;
            _demoButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 242, 230);
        }
        else
        {
            _settings.CloudWebhook = _savedCloud;
            _settings.BoxedWebhook = _savedBoxed;
            _demoMode = false;
            _settingsCtl.DemoMode = false;
            _transferCtl.DemoMode = false;
            _demoButton.ForeColor = DemoRed;
            _demoButton.FlatAppearance.BorderColor = DemoRed;
            _demoButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(246, 230, 230);
        }
        // Demo fills both webhooks, so the sync button turns on even without real ones; leaving
        // demo may turn it off again.
        UpdateStates();
    }

    /// <summary>
    /// Modal dialog; nothing changes unless it closes with OK.
    /// </summary>
    private void OpenOptions()
    {
        using var dialog = new OptionsForm();
        dialog.SetSettings(_settings);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // After clearing, the webhooks, webhook lists and flags are reset in memory to their
        // defaults; nothing is written here.
        if (dialog.DataCleared)
        {
            _settings.CloudWebhook = "";
            _settings.BoxedWebhook = "";
            _settings.CloudWebhooks = [];
            _settings.BoxedWebhooks = [];
            _settings.LogEnabled = true;
            _settings.TransferAvatar = false;
            _settings.CacheTasks = false;
            _settings.CacheUsers = false;
            // The real webhooks kept by demo mode are cleared too, so turning it off restores nothing.
            _savedCloud = "";
            _savedBoxed = "";
            Log.Enabled = true;
            UpdateStates();
            return;
        }
        // The log flag goes both to the running logger and into the settings saved below.
        Log.Enabled = dialog.LogEnabled;
        _settings.LogEnabled = dialog.LogEnabled;
        dialog.ApplyTo(_settings);
        // In demo mode the real webhooks are written to disk, not the demo ones.
        var (cloud, boxed) = (_settings.CloudWebhook, _settings.BoxedWebhook);
        if (_demoMode) (_settings.CloudWebhook, _settings.BoxedWebhook) = (_savedCloud, _savedBoxed);
        new SettingsStorage().Save(_settings);
        (_settings.CloudWebhook, _settings.BoxedWebhook) = (cloud, boxed);
    }

    private void OpenAbout()
    {
        var version = typeof(MainForm).Assembly.GetName().Version;
        MessageBox.Show(this,
            "Программа для работы с данными пользователей портала Битрикс24" +
            "\n\nВерсия: " + (version == null ? "0.0.1" : version.ToString(3)) +
            "\nСоздатель: Example Author",
            "О программе", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OpenHelp()
    {
        using var dialog = new HelpForm();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the address in the default browser.
    /// </summary>
    private static void OpenDonate()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://donate.example/page/donat") { UseShellExecute = true });
        }
        catch
        {
            // если браузер по умолчанию не открылся — молча пропускаем
        }
    }
}
