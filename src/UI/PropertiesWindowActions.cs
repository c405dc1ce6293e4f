/*
 * Asks for confirmation before killing the process, and closes the window only when Engine.Kill
 * reports success.
 */
using System.Windows;
using InspectProcess.Core;

namespace InspectProcess.UI;

public sealed partial class PropertiesWindow {
    void Terminate(ProcRow row, int pid) {
        if (MessageBox.Show(this, $"Terminate {row.Name} ({pid})?", "InspectProcess", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (Engine.Kill(pid)) Close();
    }
}
