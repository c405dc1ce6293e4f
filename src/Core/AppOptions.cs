/*
 * Keeps the per-user settings in one shared AppOptions instance that is reached through Current.
 * Load replaces Current from the JSON file, or falls back to defaults on any read or parse error.
 * Save writes the instance as indented JSON.
 */
using System;
using System.IO;
using System.Text.Json;

namespace InspectProcess.Core;

// Settings persisted to %AppData%/InspectProcess/lite.json.
public sealed class AppOptions
{
    /// <summary>
    /// Load replaces this reference rather than filling the old object, so code holding the old
    /// instance keeps stale values.
    /// </summary>
    public static AppOptions Current { get; private set; } = new();

    public bool AlwaysOnTop { get; set; }
    public double UpdateSeconds { get; set; } = 1;
    public bool ConfirmTerminate { get; set; } = true;
    public bool ShowTree { get; set; } = true;
    public string SearchEngine { get; set; } = "https://duckduckgo.com/?q=\"%s\"";

    private static readonly string FilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "InspectProcess", "lite.json");

    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<AppOptions>(File.ReadAllText(FilePath))
                          ?? new AppOptions();
        }
        catch { Current = new AppOptions(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best effort */ }
    }
}
