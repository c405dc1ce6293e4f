/*
 * Shows the program's name and version, read from its assembly; the caller sets Owner.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace InspectProcess.UI;

public sealed class AboutWindow : ShellWindow {
    public AboutWindow() : base("About", new StackPanel { Margin = new Thickness(16, 12, 16, 12) }, 380, 220, null) {
        AssemblyName assembly = typeof(AboutWindow).Assembly.GetName();
        // The cast expects the base window to wrap its content in a Border whose Grid holds the
        // passed panel as its second child; any other layout throws InvalidCastException here.
        StackPanel panel = (StackPanel)((Grid)((Border)Content).Child).Children[1];
        panel.Children.Add(new TextBlock { Text = assembly.Name, FontSize = 18, FontFamily = Res<System.Windows.Media.FontFamily>("UiLight") });
        // A missing assembly version leaves the text as just "Version ".
        panel.Children.Add(new TextBlock { Text = "Version " + assembly.Version, Margin = new Thickness(0, 6, 0, 0) });
        AddButton("OK", Close);
    }
}
