/*
 * The application entry: App.xaml holds the shared theme resources and starts the main window.
 */
using System.Windows;

namespace InspectProcess;

/// <summary>
/// Nothing is done in code; startup and resources are declared in App.xaml.
/// </summary>
public partial class App : Application
{
}
