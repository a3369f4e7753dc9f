/*
 * Loads preferences once, at construction, from a JSON file under the user's application-data
 * folder or a given path, and writes them back only when Save is called. Settings is the one
 * AppSettings instance: callers change its properties and then call Save. Read and write failures
 * are swallowed, so an absent or unreadable file yields defaults and a failed write is silent.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Measura.Windows.Services;

/// Window, sidebar, tool and update preferences, saved as JSON beside the presets.
public sealed class SettingsService
{
    // NaN marks "never set" for the split and the strip, and must survive the file.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Full path of the JSON file; Save creates its folder when it is missing.
    /// </summary>
    private readonly string _path;

    public AppSettings Settings { get; }

    public SettingsService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Measura", "settings.json"))
    {
    }

    /// <summary>
    /// Reads the file immediately, so Settings is filled as soon as the constructor returns.
    /// </summary>
    public SettingsService(string path)
    {
        _path = path;
        Settings = Load();
    }

    public void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Settings, JsonOptions));
        }
        catch { /* best-effort persistence */ }
    }

    private AppSettings Load()
    {
        try
        {
            // A file holding the literal null deserializes to null, which also falls back to
            // defaults.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
        }
        catch { /* a damaged file falls back to the defaults */ }
        return new AppSettings();
    }
}

/// <summary>
/// System.Text.Json builds this with the parameterless constructor and then sets only the
/// properties present in the file, so any property missing from an older file keeps the initializer
/// below.
/// </summary>
public sealed class AppSettings
{
    public double SidebarWidth { get; set; } = 300;
    public bool SidebarCollapsed { get; set; }
    /// <summary>
    /// Written to the file as the string "NaN", which JsonOptions allows.
    /// </summary>
    public double SidebarSplit { get; set; } = double.NaN;
    public double ThumbStripHeight { get; set; } = double.NaN;

    /// <summary>
    /// These four stay null until a window position is stored.
    /// </summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    public bool ShowMeasureNamesOnCanvas { get; set; }
    public bool HighlightPresetsSeeded { get; set; }
    public uint HighlightColorArgb { get; set; } = 0xFFFFEB3B;
    public double HighlightWidth { get; set; } = 24;
    public uint LastCustomColorArgb { get; set; } = 0xFF2196F3;

    public uint TextColorArgb { get; set; } = 0xFFD81B60;
    public double TextFontSize { get; set; } = 20;
    public bool TextBold { get; set; }
    public bool TextBackground { get; set; } = true;

    public string LastPresetTab { get; set; } = "Area";

    public bool SplitOn { get; set; }
    public double SplitRatio { get; set; } = 0.5;
    public int RightPage { get; set; } = 1;

    public bool AutoCheck { get; set; } = true;
    /// <summary>
    /// Null until a check time is stored.
    /// </summary>
    public DateTime? LastUpdateCheck { get; set; }
    public string? SkippedVersion { get; set; }
    // The manifest's address; empty means no update check.
    public string UpdateUrl { get; set; } = "";
}
