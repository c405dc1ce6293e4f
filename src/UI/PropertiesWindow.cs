/*
 * Holds the properties window's tabs and builds their data grids from compact column specs; the
 * two records hold the rows of the module and thread tabs.
 */
using System.Collections;
using InspectProcess.Core;
using System.Windows;
using System.Windows.Controls;

namespace InspectProcess.UI;

public sealed partial class PropertiesWindow : ShellWindow {
    readonly TabControl _tabs;

    void Add(string header, UIElement content) {
        _tabs.Items.Add(new TabItem { Header = header, Content = content });
    }

    static DataGrid Table(IEnumerable items, params string[] columns) {
        DataGrid g = new();
        g.Style = Res<Style>("D7Grid");
        g.ItemsSource = items;
        foreach (string col in columns) {
            // Each spec is binding path, header, width and cell style joined by colons, as in
            // "Key:COUNTER:260:TextCell"; a width of * takes the remaining space, anything else is
            // parsed as pixels.
            string[] p = col.Split(':');
            g.Columns.Add(new DataGridTextColumn {
                Header = p[1], Binding = new System.Windows.Data.Binding(p[0]),
                Width = p[2] == "*" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(double.Parse(p[2])),
                ElementStyle = Res<Style>(p[3])
            });
        }
        return g;
    }

    private sealed record ModuleItem(string Name, string Base, string Size, string Path);
    private sealed record ThreadItem(int Id, string Start, string State, string Priority, string Cpu);
}
