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

    public PropertiesWindow(Window owner, ProcRow row, string? parentName) : this(owner, row, parentName, new TabControl()) { }

    /// <summary>
    /// Fills the GENERAL and TOKEN lists from the row and one query handle, then loads the other
    /// tabs off the UI thread. LoadData inserts "Current directory" at 6 and "Started" at 7, right
    /// after User.
    /// </summary>
    PropertiesWindow(Window owner, ProcRow row, string? parentName, TabControl tabs)
        : base($"Properties: {row.Name} ({row.Pid})", tabs, 900, 640, owner) {
        _tabs = tabs;
        int pid = row.Pid;
        string architecture = "", priority = "", boost = "";
        List<Pair> token = [new Pair("User", row.User ?? "")];
        nint proc = Native.OpenProcess(Native.ProcessQueryLimited, false, pid);
        if (proc != 0) {
            if (Native.IsWow64Process(proc, out bool wow64)) architecture = wow64 ? "32-bit" : "64-bit";
            priority = Native.GetPriorityClass(proc) switch {
                0x40 => "Idle", 0x4000 => "Below normal", 0x20 => "Normal", 0x8000 => "Above normal", 0x80 => "High", 0x100 => "Realtime", _ => "" };
            if (Native.GetProcessPriorityBoost(proc, out bool disabled)) boost = disabled ? "Off" : "On";
            ReadToken(proc, token);
            Native.CloseHandle(proc);
        }
        List<Pair> general = [
            new Pair("Name", row.Name ?? ""),
            new Pair("PID", pid.ToString()),
            new Pair("Parent", parentName != null ? $"{parentName} ({row.ParentPid})" : $"{row.ParentPid} (not running)"),
            new Pair("Path", row.Path ?? ""),
            new Pair("Command line", row.CommandLine ?? ""),
            new Pair("User", row.User ?? ""),
            new Pair("Signed", Native.IsSigned(row.Path) ? "Yes" : "No"),
            new Pair("Architecture", architecture),
            new Pair("Priority class", priority),
            new Pair("Priority boost", boost),
            new Pair("Description", row.Description ?? "")
        ];
        DataGrid generalGrid = Table(general, "Key:PROPERTY:200:TextCell", "Value:VALUE:*:MonoCell");
        Add("GENERAL", generalGrid);
        AddButton("TERMINATE", () => Terminate(row, pid));
        AddButton("CLOSE", Close);
        Task.Run(() => LoadData(row, pid, general, generalGrid, token));
    }

    /// <summary>
    /// Adds the token's elevation (class 20) and the integrity level, the last sub-authority of the
    /// SID in class 25.
    /// </summary>
    static unsafe void ReadToken(nint proc, List<Pair> token) {
        if (!Native.OpenProcessToken(proc, 0x0008, out nint handle)) return;
        byte* buffer = stackalloc byte[256];
        if (Native.GetTokenInformation(handle, 20, buffer, 256, out _)) token.Add(new Pair("Elevated", *(int*)buffer != 0 ? "Yes" : "No"));
        if (Native.GetTokenInformation(handle, 25, buffer, 256, out _)) {
            byte* sid = (byte*)*(nint*)buffer;
            uint level = *(uint*)(sid + 8 + 4 * (sid[1] - 1));
            token.Add(new Pair("Integrity", level switch {
                0 => "Untrusted", 0x1000 => "Low", 0x2000 => "Medium", 0x2100 => "Medium plus", 0x3000 => "High", 0x4000 => "System", _ => "0x" + level.ToString("X") }));
        }
        Native.CloseHandle(handle);
    }

    void Add(string header, UIElement content) {
        _tabs.Items.Add(new TabItem { Header = header, Content = content });
    }

    internal static DataGrid Table(IEnumerable items, params string[] columns) {
        DataGrid g = new();
        g.Style = Res<Style>("DarkGrid");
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
