/*
 * Holds the settings shared across the program and stores them as indented JSON in settings.json
 * under the user's application data folder. Load never throws: a missing, unreadable or corrupt
 * file, or one holding JSON null, yields fresh defaults, while Save lets write errors reach the
 * caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FENVIVEX.BitrixDataSync;

public sealed class CloudBoxSettings
{
    public string CloudWebhook { get; set; } = "";
    public string CloudPortalUrl { get; set; } = "";
    public string BoxedWebhook { get; set; } = "";
    public string BoxedPortalUrl { get; set; } = "";
    public System.Collections.Generic.List<string> CloudWebhooks { get; set; } = [];
    public System.Collections.Generic.List<string> BoxedWebhooks { get; set; } = [];

    // Текущий активный вебхук
    public string ActiveCloudWebhook { get => CloudWebhook; set => CloudWebhook = value; }
    /// <summary>
    /// Alias of BoxedWebhook, like the cloud one above; both names are serialized and set the same
    /// value.
    /// </summary>
    public string ActiveBoxedWebhook { get => BoxedWebhook; set => BoxedWebhook = value; }

    /// <summary>
    /// Off by default; changed through OptionsForm.
    /// </summary>
    public bool TransferAvatar { get; set; }
    public bool CacheTasks { get; set; }
    public bool CacheUsers { get; set; }

    // Журналирование по умолчанию включено; меняется в окне «Опции».
    public bool LogEnabled { get; set; } = true;
}

public sealed class SettingsStorage
{
    private readonly string _path;

    public SettingsStorage()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENVIVEX Bitrix Data Sync");
        // Runs on every construction, so the folder reappears after OptionsForm deletes it.
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "settings.json");
    }

    public CloudBoxSettings Load()
    {
        try
        {
            // A JSON literal null deserializes to null and also falls through to the defaults.
            if (File.Exists(_path) && JsonSerializer.Deserialize<CloudBoxSettings>(File.ReadAllText(_path)) is { } settings)
                return settings;
        }
        catch
        {
            // повреждённый файл настроек не должен мешать запуску
        }
        return new CloudBoxSettings();
    }

    public void Save(CloudBoxSettings settings)
    {
        // Overwrites the whole file; IO and serialization errors propagate.
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
