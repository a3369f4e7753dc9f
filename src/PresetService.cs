using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Measura.Windows;

/// <summary>
/// Presets live in presets.json under the user's AppData folder. They load once in the constructor,
/// and every Add or Remove rewrites the whole file.
/// </summary>
public sealed class PresetService
{
    public ObservableCollection<Preset> Presets { get; } = new();
    private readonly string _path;

    public PresetService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Measura");
        _path = Path.Combine(dir, "presets.json");
        Load();
    }

    public IEnumerable<Preset> OfKind(PresetKind kind) => Presets.Where(p => p.Kind == kind);

    public void Add(Preset p)
    {
        Presets.Add(p);
        Save();
    }

    public void Remove(Preset p)
    {
        Presets.Remove(p);
        Save();
    }

    // The fixed highlight categories seed as presets.
    public void EnsureHighlightDefaults()
    {
        // Seeding runs only when no highlight preset exists. Deleting every highlight preset
        // therefore brings all four back on the next call.
        if (OfKind(PresetKind.Highlight).Any()) return;
        (string name, int idx)[] seed =
            [("Demo", 0), ("New", 3), ("Existing", 5), ("Reviewed", 2)];
        foreach (var (name, idx) in seed)
            Presets.Add(new Preset { Kind = PresetKind.Highlight, Name = name, ColorIndex = idx, Width = 24 });
        Save();
    }

    // Presets saved before width existed load as 0; a highlight with no width
    // would draw as an Acrobat *line* instead of the fat translucent band.
    // Default such highlights to the 24 px highlighter band. Returns
    // whether anything changed so the caller persists once.
    public static bool MigrateHighlightWidths(IList<Preset> presets)
    {
        var changed = false;
        foreach (var p in presets)
            if (p.Kind == PresetKind.Highlight && p.Width <= 0)
            {
                p.Width = 24;
                changed = true;
            }
        return changed;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The whole collection is written each time, and any failure is swallowed. Callers
            // never learn that a save was lost.
            File.WriteAllText(_path, JsonSerializer.Serialize(Presets, JsonOptions));
        }
        catch { /* best-effort persistence */ }
    }

    private void Load()
    {
        try
        {
            // A missing file leaves the list empty. Nothing is written until the first Save.
            if (!File.Exists(_path)) return;
            var list = JsonSerializer.Deserialize<List<Preset>>(File.ReadAllText(_path), JsonOptions);
            if (list == null) return;
            // Migration runs over Presets, not the raw list, so the fixed-up objects are the ones
            // shown and saved.
            foreach (var p in list) Presets.Add(p);
            // One-shot repair: pre-width highlights default to the band size.
            if (MigrateHighlightWidths(Presets)) Save();
        }
        catch
        {
            // Keep the unreadable file aside: the next save would overwrite the user's presets.
            try { File.Copy(_path, _path + ".bak", true); } catch { }
        }
    }
}
