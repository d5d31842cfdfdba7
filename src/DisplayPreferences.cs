/*
 * The saved choice of monitors to share, used on macOS: a JSON list of the monitors' Guids in one
 * file. Load reads it, Save writes it, and Resolve maps the saved Guids to the monitors present now,
 * in saved order. A --smoke run keeps its file in the temp folder and deletes it at the end.
 */
using System.Text.Json;

internal sealed class DisplayPreferences
{
    private readonly string path;

    public DisplayPreferences(string path) => this.path = path;

    /// <summary>
    /// The saved Guids; null when nothing is saved or the file could not be read.
    /// </summary>
    public Guid[] Selected;
    /// <summary>
    /// Set by Load when the file exists but is not a JSON list of Guids.
    /// </summary>
    public bool Invalid;

    /// <summary>
    /// A missing file leaves Selected null and Invalid false.
    /// </summary>
    public void Load()
    {
        Selected = null;
        Invalid = false;
        if (!File.Exists(path)) return;
        try { Selected = JsonSerializer.Deserialize<Guid[]>(File.ReadAllText(path)); }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException) { }
        Invalid = Selected == null;
    }

    public void Save(Guid[] ids)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(ids));
        Selected = ids;
    }

    /// <summary>
    /// The saved monitors that are present, id to name, in saved order; a Guid saved twice counts
    /// once.
    /// </summary>
    public Dictionary<uint, string> Resolve(Dictionary<uint, Guid> ids, Dictionary<uint, string> screens)
    {
        Dictionary<uint, string> found = [];
        foreach (Guid saved in Selected ?? [])
        {
            foreach (var (id, guid) in ids)
            {
                if (guid == saved && screens.TryGetValue(id, out string name)) found.TryAdd(id, name);
            }
        }
        return found;
    }

    /// <summary>
    /// Deletes the file only in a --smoke run, whose file is a temporary one.
    /// </summary>
    public void DeleteTestFile()
    {
        if (Program.Smoke) File.Delete(path);
    }
}
