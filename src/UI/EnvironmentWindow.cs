/*
 * Lists this process's environment variables as a name and value table, sorted by name.
 */
using System.Collections;
using System.Windows;
using InspectProcess.Core;

namespace InspectProcess.UI;

public sealed class EnvironmentWindow : ShellWindow {
    public EnvironmentWindow(Window owner)
        : base("Environment variables", PropertiesWindow.Table(
            Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                .Select(e => new Pair((string)e.Key, (string)e.Value))
                .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList(),
            "Key:NAME:260:TextCell", "Value:VALUE:*:MonoCell"), 760, 520, owner) {
        AddButton("CLOSE", Close);
    }
}
