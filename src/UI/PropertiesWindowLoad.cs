/*
 * Gathers everything the property tabs show for one process id and then fills the window. Module,
 * thread and start-time data come from System.Diagnostics, the rest from Inspector; each read is
 * wrapped so that a process that exits or denies access leaves empty lists or blank text rather
 * than failing the load. The results are posted to the window's dispatcher, which adds two General
 * rows and builds the remaining tabs in a fixed order.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using InspectProcess.Core;

namespace InspectProcess.UI;

public sealed partial class PropertiesWindow {
    void LoadData(ProcRow row, int pid, List<Pair> general, DataGrid generalGrid, List<Pair> token) {
        List<Pair> statistics = Inspector.Statistics(pid);
        List<ModuleItem> modules = [];
        List<ThreadItem> threads = [];
        string started = "";
        try {
            using Process proc = Process.GetProcessById(pid);
            try { started = proc.StartTime.ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
            try { foreach (ProcessModule m in proc.Modules) modules.Add(new ModuleItem(m.ModuleName, "0x" + m.BaseAddress.ToString("X"), Format.Bytes(m.ModuleMemorySize), m.FileName)); } catch { }
            try { foreach (ProcessThread t in proc.Threads) {
                string state = "", cpu = "", priority = "", start = "";
                // A waiting thread shows its reason, such as "Wait: UserRequest"; if these reads
                // fail the thread is still listed with blank start address, state, priority and CPU time.
                try { start = "0x" + t.StartAddress.ToString("X"); } catch { }
                try { state = t.ThreadState == System.Diagnostics.ThreadState.Wait ? "Wait: " + t.WaitReason : t.ThreadState.ToString();
                    priority = t.CurrentPriority.ToString(); cpu = t.TotalProcessorTime.ToString(@"hh\:mm\:ss\.ff"); } catch { }
                threads.Add(new ThreadItem(t.Id, start, state, priority, cpu));
            } } catch { }
        } catch { }
        List<Pair> environment = Inspector.EnvironmentOf(pid, out string directory);
        List<MemoryItem> memory = Inspector.Memory(pid);
        List<HandleItem> handles = Inspector.Handles(pid);
        List<ServiceItem> services = Inspector.Services(pid);
        Dispatcher.BeginInvoke(() => {
            // The window may have been closed while the data was gathered; then nothing is added.
            if (!IsLoaded) return;
            // Clamping keeps the index in range: with only four General rows, both new rows are
            // appended at the end.
            general.Insert(Math.Min(6, general.Count), new Pair("Current directory", directory));
            general.Insert(Math.Min(7, general.Count), new Pair("Started", started));
            // A new list is assigned because the grid is not notified of inserts into the list it
            // already shows.
            generalGrid.ItemsSource = general.ToList();
            Add("STATISTICS", Table(statistics, "Key:COUNTER:260:TextCell", "Value:VALUE:*:MonoCell"));
            Add($"THREADS ({threads.Count})", Table(threads, "Id:TID:80:MonoCell", "Start:START ADDRESS:170:MonoCell", "State:STATE:220:TextCell", "Priority:PRIORITY:90:MonoCell", "Cpu:CPU TIME:*:MonoCell"));
            Add("TOKEN", Table(token, "Key:PROPERTY:200:TextCell", "Value:VALUE:*:MonoCell"));
            Add($"MODULES ({modules.Count})", Table(modules, "Name:NAME:220:TextCell", "Base:BASE:150:MonoCell", "Size:SIZE:90:MonoCell", "Path:PATH:*:MonoCell"));
            Add($"MEMORY ({memory.Count})", Table(memory, "Base:BASE:160:MonoCell", "Size:SIZE:100:MonoCell", "State:STATE:90:TextCell", "Type:TYPE:90:TextCell", "Protection:PROTECTION:110:MonoCell", "Use:USE:*:TextCell"));
            Add($"ENVIRONMENT ({environment.Count})", Table(environment, "Key:NAME:260:TextCell", "Value:VALUE:*:MonoCell"));
            Add($"HANDLES ({handles.Count})", Table(handles, "Type:TYPE:150:TextCell", "Name:NAME:*:MonoCell", "Handle:HANDLE:100:MonoCell", "Access:ACCESS:110:MonoCell"));
            Add($"SERVICES ({services.Count})", Table(services, "Name:NAME:220:TextCell", "DisplayName:DISPLAY NAME:*:TextCell", "State:STATE:110:TextCell"));
        });
    }
}
