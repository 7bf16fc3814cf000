using RelayClient.Logger;
using RelayClient.Settings.Interfaces;
using System;
using System.IO;
using System.Text.Json;

namespace RelayClient.Settings;

/// <summary>
/// Keeps the settings in settings.json, in the same folder as printers.json.
/// </summary>
public class SettingsService : ISettingsService
{
    private readonly string _folderPath;
    private readonly string _path;
    private readonly object _lock = new();

    public SettingsService()
    {
        var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _folderPath = Path.Combine(documentsFolder, assemblyName!);
        _path = Path.Combine(_folderPath, "settings.json");
    }

    /// <summary>
    /// Creates the folder and a default settings file when they are missing.
    /// </summary>
    public void Initialize()
    {
        if (!Directory.Exists(_folderPath))
        {
            Directory.CreateDirectory(_folderPath);
        }

        if (!File.Exists(_path))
        {
            Save(new AppSettings());
        }
    }

    /// <summary>
    /// Reads the settings file; the defaults are returned when it cannot be read.
    /// </summary>
    public AppSettings Load()
    {
        lock (_lock)
        {
            try
            {
                var json = File.ReadAllText(_path);
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, $"[CONFIG] Paramètres illisibles, valeurs par défaut utilisées : {_path}");
                return new AppSettings();
            }
        }
    }

    public void Save(AppSettings settings)
    {
        lock (_lock)
        {
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_path, json);
            AppLogger.Console($"Paramètres enregistrés à l'emplacement : {_path}");
        }
    }
}
