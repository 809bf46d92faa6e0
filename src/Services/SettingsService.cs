/*
 * Keeps the last scan choices in one in-memory SettingsFile, loaded once in the constructor and
 * rewritten whole as JSON by every property setter. Each getter and setter takes the same lock, so
 * a setter's change and its save happen together and no two saves overlap.
 */
using System.Text.Json;

namespace FenbeTia.Services;

/// <summary>
/// Last scan choices, kept as JSON in the settings file. Every choice is written back as soon as
/// it is set.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private readonly string _path;
    private SettingsFile _file;
    private readonly object _gate = new();

    public SettingsService()
    {
        AppPaths.EnsureDirectories();
        _path = AppPaths.SettingsFile;
        AppLog.For(nameof(SettingsService)).Information("Réglages chargés depuis {Path}", _path);
        _file = Load();
    }

    public string? LastFormatId
    {
        get
        {
            lock (_gate) return _file.LastFormatId;
        }

        set
        {
            lock (_gate)
            {
                _file.LastFormatId = value;
                Save();
            }
        }
    }

    public int? LastDpiX
    {
        get
        {
            lock (_gate) return _file.LastDpiX;
        }

        set
        {
            lock (_gate)
            {
                _file.LastDpiX = value;
                Save();
            }
        }
    }

    public int? LastDpiY
    {
        get
        {
            lock (_gate) return _file.LastDpiY;
        }

        set
        {
            lock (_gate)
            {
                _file.LastDpiY = value;
                Save();
            }
        }
    }

    public int? LastColorMode
    {
        get
        {
            lock (_gate) return _file.LastColorMode;
        }

        set
        {
            lock (_gate)
            {
                _file.LastColorMode = value;
                Save();
            }
        }
    }

    public string? LastDeviceId
    {
        get
        {
            lock (_gate) return _file.LastDeviceId;
        }

        set
        {
            lock (_gate)
            {
                _file.LastDeviceId = value;
                Save();
            }
        }
    }

    private SettingsFile Load()
    {
        try
        {
            if (!File.Exists(_path)) return new SettingsFile();
            // JSON holding only null deserializes to null, which the fallback turns into empty
            // settings; keys absent from the file stay null.
            return JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(_path)) ?? new SettingsFile();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing or broken file only means losing the last choices.
            return new SettingsFile();
        }
    }

    private void Save()
    {
        var json = JsonSerializer.Serialize(_file, new JsonSerializerOptions { WriteIndented = true });
        // Writing a temporary file and then moving it over the settings path means a write cut
        // short leaves the previous file intact. Exceptions here are not caught: a failed save
        // escapes the setter after the value in memory has already changed.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>
    /// Property names become the JSON keys. Every property is nullable, so a missing key means no
    /// remembered choice.
    /// </summary>
    private sealed class SettingsFile
    {
        public string? LastDeviceId { get; set; }
        public string? LastFormatId { get; set; }
        public int? LastDpiX { get; set; }
        public int? LastDpiY { get; set; }
        public int? LastColorMode { get; set; }
    }
}
