/*
 * Runs the main window: a timer-driven refresh gathers a process snapshot and the connection
 * table, plus a hidden-process cross check on every fifth pass, on a background thread. The
 * results are merged on the UI thread into keyed row collections, so existing rows are updated in
 * place. One process collection feeds three filtered views: the process tree, disk activity and
 * threats. Threat scans run in background batches and return through the dispatcher to ApplyScan.
 * ApplyScan masks the result with the protection settings, and Protect then flags, suspends or
 * terminates on new detections. Menu and key handlers act on the selection of the grid for the
 * current tab.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using InspectProcess.Core;
using InspectProcess.UI;

namespace InspectProcess;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decided once in the constructor; it gates debug mode and sets the status text.
    /// </summary>
    readonly bool _elevated;
    /// <summary>
    /// Single source for the process, disk and threat views; every add or remove here is mirrored
    /// in _byPid.
    /// </summary>
    readonly ObservableCollection<ProcRow> _rows = new();
    readonly Dictionary<int, ProcRow> _byPid = new();
    readonly ObservableCollection<NetRow> _net = new();
    /// <summary>
    /// Keyed by "protocol|local|remote|pid", the same key ApplyConnections builds, so a connection
    /// keeps its row across passes.
    /// </summary>
    readonly Dictionary<string, NetRow> _netByKey = new();
    /// <summary>
    /// Newest first; Guard hits are trimmed to 500 entries, and Protect also inserts its actions
    /// here.
    /// </summary>
    readonly ObservableCollection<GuardEntry> _guardLog = new();
    readonly Dictionary<int, int> _hiddenStreak = new();      // pid -> passes in a row reported as hidden
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Monotonic clock: Elapsed.Ticks gives the CPU and I/O intervals, and ElapsedMilliseconds
    /// gives the scan ages.
    /// </summary>
    readonly Stopwatch _clock = Stopwatch.StartNew();
    ListCollectionView _processView = null!;
    /// <summary>
    /// Kept for the tree actions, which need the latest parent links to find children.
    /// </summary>
    List<ProcSample> _lastSnapshot = new();
    string _filter = "";
    /// <summary>
    /// Only threat kinds in this mask survive a scan; Protection_Changed rebuilds it from the
    /// checkboxes.
    /// </summary>
    Threat _mask = Threat.Hidden | Threat.Hollowed | Threat.InjectedPe | Threat.Rwx | Threat.UnbackedThread | Threat.R77;
    /// <summary>
    /// Zero until the first snapshot, so rate computation waits for a previous sample time.
    /// </summary>
    long _lastTick;
    /// <summary>
    /// Counts completed refreshes; "_tick % 5 == 0" picks the hidden and configuration passes, and
    /// DeepScan resets it to 0 so the next pass is one of them.
    /// </summary>
    int _tick;
    /// <summary>
    /// _busy drops timer ticks while a refresh is still awaiting, _scanning allows one scan batch
    /// at a time, and _rootkitWarned makes the tab switch one-shot.
    /// </summary>
    bool _busy, _scanning, _rootkitWarned;
    int _action;                                              // 0 flag, 1 suspend, 2 terminate

    public MainWindow()
    {
        InitializeComponent();

        // The identity is disposed when the constructor returns; only the elevation result is
        // kept.
        using var identity = WindowsIdentity.GetCurrent();
        _elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        // A failure to enable debug mode is ignored, and the window runs without it.
        if (_elevated)
            try { Process.EnterDebugMode(); } catch { }

        AppOptions.Load();
        Topmost = AppOptions.Current.AlwaysOnTop;
        // Clamped to between half a second and ten seconds, whatever the stored option holds.
        _timer.Interval = TimeSpan.FromSeconds(Math.Clamp(AppOptions.Current.UpdateSeconds, .5, 10));
        _ = Task.Run(GeoIp.Load);

        // Live sorting on TreeOrder lets RebuildTree reorder the grid just by renumbering rows;
        // filtering is not live, so Search_TextChanged calls Refresh.
        _processView = new ListCollectionView(_rows) { Filter = FilterProcess, IsLiveSorting = true };
        _processView.LiveSortingProperties.Add(nameof(ProcRow.TreeOrder));
        _processView.SortDescriptions.Add(new SortDescription(nameof(ProcRow.TreeOrder), ListSortDirection.Ascending));
        ProcessGrid.ItemsSource = _processView;

        // Shows only rows whose read plus write rate is above zero, re-filtered live as those
        // rates change, busiest first by IoRate (which also counts other I/O).
        var disk = new ListCollectionView(_rows) { Filter = o => o is ProcRow r && r.ReadRate + r.WriteRate > 0, IsLiveFiltering = true, IsLiveSorting = true };
        disk.LiveFilteringProperties.Add(nameof(ProcRow.ReadRate));
        disk.LiveFilteringProperties.Add(nameof(ProcRow.WriteRate));
        disk.LiveSortingProperties.Add(nameof(ProcRow.IoRate));
        disk.SortDescriptions.Add(new SortDescription(nameof(ProcRow.IoRate), ListSortDirection.Descending));
        DiskGrid.ItemsSource = disk;

        // Shows only rows with some threat bit set, highest severity first, updated live as
        // Threats and Severity change.
        var threats = new ListCollectionView(_rows) { Filter = o => o is ProcRow r && r.Threats != 0, IsLiveFiltering = true, IsLiveSorting = true };
        threats.LiveFilteringProperties.Add(nameof(ProcRow.Threats));
        threats.LiveSortingProperties.Add(nameof(ProcRow.Severity));
        threats.SortDescriptions.Add(new SortDescription(nameof(ProcRow.Severity), ListSortDirection.Descending));
        ThreatGrid.ItemsSource = threats;

        NetworkGrid.ItemsSource = _net;
        GuardGrid.ItemsSource = _guardLog;
        GuardRules.ItemsSource = Guard.Rules;
        // The handler marshals each hit to the UI thread before touching the bound collection,
        // then trims the oldest entries past 500.
        Guard.Hit += entry => Dispatcher.BeginInvoke(new Action(() =>
        {
            _guardLog.Insert(0, entry);
            while (_guardLog.Count > 500) _guardLog.RemoveAt(_guardLog.Count - 1);
        }));
        Guard.Start();

        // Ticks that arrive while a refresh is still running return at once because of the _busy
        // check.
        _timer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) =>
        {
            // The first pass completes before the timer starts, so the grids are filled when the
            // window appears.
            await RefreshAsync();
            _timer.Start();
        };
    }

    /// <summary>
    /// An empty filter shows every row; otherwise name, path and command line match
    /// case-insensitively and the PID as a substring, so "12" matches PIDs 1234 and 312.
    /// </summary>
    bool FilterProcess(object item)
    {
        if (_filter.Length == 0 || item is not ProcRow r) return true;
        return r.Name?.Contains(_filter, StringComparison.OrdinalIgnoreCase) == true ||
               r.Pid.ToString().Contains(_filter) ||
               r.Path?.Contains(_filter, StringComparison.OrdinalIgnoreCase) == true ||
               r.CommandLine?.Contains(_filter, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Data is gathered on a worker thread, then applied on the UI thread in a fixed order:
    /// snapshot, hidden list, connections, scans, status. Hidden rows are unflagged by the snapshot
    /// before the hidden list re-adds them, and connections look up owners in the updated rows. If
    /// any step throws, _tick is not advanced and _busy is still cleared.
    /// </summary>
    async Task RefreshAsync()
    {
        // The await below yields to the dispatcher, so without this check a slow pass could
        // overlap the next timer tick.
        if (_busy) return;
        _busy = true;
        try
        {
            // The cross-view check for hidden processes runs on every fifth pass only
            var hiddenPass = _tick % 5 == 0 && _mask.HasFlag(Threat.Hidden);
            // The r77 configuration is refreshed on the same cadence
            var configPass = _tick % 5 == 0;
            // Read here so the worker uses the mask as it stood at the start of the pass.
            var rootkit = _mask.HasFlag(Threat.R77);

            var (snapshot, connections, hidden) = await Task.Run(() =>
            {
                // Hooks are removed on every pass, on a background thread so the UI stays free
                if (rootkit) Shield.RemoveHooks();
                if (configPass) Shield.RefreshR77Config();
                var snap = Engine.Snapshot();
                var conns = Engine.Connections();
                Dictionary<int, string>? hiddenPids = null;
                // The PID set comes from this same snapshot; on other passes the result stays null
                // and ApplyHidden is skipped, leaving the streak counts untouched.
                if (hiddenPass) hiddenPids = Shield.FindHidden(snap.Select(s => s.Pid).ToHashSet(), conns);
                return (snap, conns, hiddenPids);
            });

            ApplySnapshot(snapshot);
            if (hidden != null) ApplyHidden(hidden);
            ApplyConnections(connections);
            QueueScans(false);
            UpdateStatus();
            _tick++;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Rates are deltas between this snapshot and the values stored on each row last pass, divided
    /// by the elapsed time.
    /// </summary>
    void ApplySnapshot(List<ProcSample> snapshot)
    {
        var now = _clock.Elapsed.Ticks;
        // Math.Max keeps the divisor nonzero if two passes read the same clock value.
        var dt = Math.Max(1, now - _lastTick);                // 100-ns ticks
        var seconds = dt / 1e7;
        var cpus = Environment.ProcessorCount;
        var alive = new HashSet<int>(snapshot.Count);
        var fresh = new List<ProcRow>();

        foreach (var s in snapshot)
        {
            alive.Add(s.Pid);
            if (!_byPid.TryGetValue(s.Pid, out var row))
            {
                // A new row is seeded with the current counters, so its first rates are measured
                // from now rather than from zero.
                row = new ProcRow { Pid = s.Pid, CreateTime = s.CreateTime, LastCpuTime = s.CpuTime, LastRead = s.Read, LastWrite = s.Write, LastOther = s.Other };
                _byPid[s.Pid] = row; _rows.Add(row);
                fresh.Add(row);
            }
            else
            {
                // A changed creation time means the PID was reused, so the row is replaced and the
                // old process's details and threats are dropped; a row flagged Hidden is kept and
                // unflagged below instead.
                if (row.CreateTime != s.CreateTime && !row.Threats.HasFlag(Threat.Hidden))
                {
                    _rows.Remove(row); _byPid.Remove(s.Pid);
                    row = new ProcRow { Pid = s.Pid, CreateTime = s.CreateTime, LastCpuTime = s.CpuTime, LastRead = s.Read, LastWrite = s.Write, LastOther = s.Other };
                    _byPid[s.Pid] = row; _rows.Add(row); fresh.Add(row);
                }
                else if (_lastTick != 0)
                {
                    // CPU time is compared with dt in the same units across all processors: with 8
                    // CPUs, dt = 1e7 and 4e6 more CPU time gives 4e6 / 8e7 × 100 = 5%. The result
                    // is capped at 100, and PID 0 always shows 0.
                    row.Cpu = s.Pid == 0 ? 0 : Math.Min(100, (s.CpuTime - row.LastCpuTime) / (double)(dt * cpus) * 100.0);
                    // Bytes per second: 2,000,000 more bytes read over 0.5 s gives 4,000,000.
                    row.ReadRate = (long)((s.Read - row.LastRead) / seconds);
                    row.WriteRate = (long)((s.Write - row.LastWrite) / seconds);
                    // IoRate also counts other I/O, so a row can have a nonzero IoRate while the
                    // disk view, which filters on read plus write, leaves it out.
                    row.IoRate = row.ReadRate + row.WriteRate + (long)((s.Other - row.LastOther) / seconds);
                }
            }
            // A process seen again in the snapshot was not hidden after all
            if (row.Threats.HasFlag(Threat.Hidden))
            {
                row.Threats &= ~Threat.Hidden;
                row.HiddenEvidence = null;
                _hiddenStreak.Remove(s.Pid);
            }
            // The stored counters become the baseline for the next pass's deltas.
            row.Name = s.Name; row.ParentPid = s.ParentPid; row.Threads = s.Threads; row.Handles = s.Handles; row.PrivateBytes = s.PrivateBytes;
            row.LastCpuTime = s.CpuTime; row.LastRead = s.Read; row.LastWrite = s.Write; row.LastOther = s.Other;
        }

        // A copy is iterated because rows are removed inside the loop; rows flagged Hidden survive
        // their absence here, and only ApplyHidden or Protection_Changed removes them.
        foreach (var stale in _rows.ToList())
            if (!alive.Contains(stale.Pid) && !stale.Threats.HasFlag(Threat.Hidden)) { _rows.Remove(stale); _byPid.Remove(stale.Pid); }

        // Only rows added on this pass load their details, off the UI thread, and each is marked
        // once its load finishes.
        if (fresh.Count > 0)
            _ = Task.Run(() => { foreach (var r in fresh) { Engine.LoadDetails(r); r.DetailsLoaded = true; } });

        _lastSnapshot = snapshot;
        _lastTick = now;
        // Runs every pass so new and replaced rows get their place and depth in the tree.
        RebuildTree();
    }

    void ApplyHidden(Dictionary<int, string> hidden)
    {
        // A hidden PID is reported only once it has been found on two passes in a row
        foreach (var pid in _hiddenStreak.Keys.Where(p => !hidden.ContainsKey(p)).ToList())
        {
            _hiddenStreak.Remove(pid);
            if (_byPid.TryGetValue(pid, out var gone) && gone.Threats.HasFlag(Threat.Hidden)) { _rows.Remove(gone); _byPid.Remove(pid); }
        }
        foreach (var (pid, evidence) in hidden)
        {
            var seen = _hiddenStreak.TryGetValue(pid, out var c) ? c + 1 : 1;
            _hiddenStreak[pid] = seen;
            if (seen < 2) continue;
            // A PID with no row gets a placeholder whose name becomes the executable's file name
            // once the background detail load finds a path.
            if (!_byPid.TryGetValue(pid, out var row))
            {
                row = new ProcRow { Pid = pid, Name = "Hidden process" };
                _byPid[pid] = row; _rows.Add(row);
                var captured = row;
                _ = Task.Run(() => { Engine.LoadDetails(captured); if (!string.IsNullOrEmpty(captured.Path)) captured.Name = Path.GetFileName(captured.Path); });
            }
            row.HiddenEvidence = evidence;
            row.Threats |= Threat.Hidden;
            // Protect acts only on threat bits not yet handled, so reporting the same hidden PID
            // on later passes triggers no new action.
            Protect(row);
        }
    }

    void ApplyConnections(List<NetSample> connections)
    {
        var seen = new HashSet<string>();
        foreach (var c in connections)
        {
            // Duplicate entries in one result share a key and are handled only once by the check
            // below.
            var key = c.Protocol + "|" + c.Local + "|" + c.Remote + "|" + c.Pid;
            if (!seen.Add(key)) continue;
            if (!_netByKey.TryGetValue(key, out var row))
            {
                row = new NetRow { Key = key, Protocol = c.Protocol, Local = c.Local, Remote = c.Remote, Pid = c.Pid, LocalAddress = c.LocalAddress, LocalPort = c.LocalPort, RemoteAddress = c.RemoteAddress, RemotePort = c.RemotePort };
                _netByKey[key] = row; _net.Add(row);
            }
            // A hidden row does not count as an owner, so its connections are marked Unknown and
            // labelled with "(hidden)".
            var owner = _byPid.TryGetValue(c.Pid, out var p) && !p.Threats.HasFlag(Threat.Hidden);
            // Only TCP rows with a remote address are looked up; the lookup repeats on later
            // passes while CountryCode stays null.
            if (row.CountryCode == null && row.Protocol == "TCP" && row.RemoteAddress != 0 && !string.IsNullOrEmpty(row.Remote))
            {
                row.CountryCode = GeoIp.Lookup(row.RemoteAddress);
                row.Country = GeoIp.CountryName(row.CountryCode);
            }
            if (row.Flag == null && row.CountryCode != null && row.CountryCode != "LOCAL")
            {
                // The row is captured so the callback sets the flag on this connection even after
                // the loop has moved on.
                var target = row;
                GeoIp.RequestFlag(row.CountryCode, image => target.Flag = image);
            }
            row.State = c.State;
            // Listening entries under PID 0 are never counted as without a visible process.
            row.Unknown = !owner && c.Pid != 0;
            row.Process = owner ? p!.Name : c.Pid == 0 ? "Waiting connections" : p != null ? p.Name + " (hidden)" : "Unknown process";
        }
        // Rows for connections absent from this pass are removed from both the grid collection and
        // the key index.
        foreach (var dead in _net.Where(r => !seen.Contains(r.Key)).ToList()) { _net.Remove(dead); _netByKey.Remove(dead.Key); }
        NetworkCount.Text = $"{_net.Count} CONNECTIONS   {_net.Count(r => r.Unknown)} WITHOUT A VISIBLE PROCESS";
    }

    /// <summary>
    /// Without "all", the batch holds rows never scanned or scanned more than 30 s ago, oldest
    /// first, at most 16. With 200 new rows that takes at least 13 batches. With "all", every row
    /// is queued.
    /// </summary>
    void QueueScans(bool all)
    {
        if (_scanning) return;
        var now = _clock.ElapsedMilliseconds;
        var batch = _rows.Where(r => all || r.LastScanTick == 0 || now - r.LastScanTick > 30_000).OrderBy(r => r.LastScanTick).Take(all ? int.MaxValue : 16).ToList();
        if (batch.Count == 0) return;
        // Set before the worker starts and cleared after its last row, so any call in between,
        // including a deep scan, queues nothing.
        _scanning = true;
        _ = Task.Run(() =>
        {
            foreach (var row in batch)
            {
                var found = Shield.Scan(row.Pid, row.Name);
                row.LastScanTick = _clock.ElapsedMilliseconds;
                // ApplyScan changes bound row state and may write to the guard log, so it runs on
                // the UI thread.
                Dispatcher.BeginInvoke(new Action(() => ApplyScan(row, found)));
            }
            _scanning = false;
        });
    }

    void UpdateStatus()
    {
        var high = _rows.Count(r => r.Severity == Severity.High);
        var hidden = _rows.Count(r => r.Threats.HasFlag(Threat.Hidden));
        // PID 0 is left out of the total CPU figure.
        var cpu = _rows.Where(r => r.Pid != 0).Sum(r => r.Cpu);
        ProcessCount.Text = $"{_rows.Count} PROCESSES   {high} FLAGGED";
        StatusLeft.Text = $"processes {_rows.Count}   cpu {cpu:0.0}%   threats {high}   hidden {hidden}";
        StatusRight.Text = (_elevated ? "administrator" : "limited user: run as administrator for full scans") + "   guard " + (Guard.Enabled ? (Guard.BlockMode ? "blocking" : "logging") : "off");
        RootkitStatus.Text = $"ntdll hooks removed from this process: {Shield.HooksRemoved}" + (Shield.LastHookedFunction != null ? $" (last: {Shield.LastHookedFunction})" : "") +
            $"\nr77 configuration key ($77config): {(Shield.R77ConfigPresent ? "PRESENT" : "not found")}" +
            $"\nhidden processes found by cross view (PID scan, window owners): {hidden}";
        // The threats tab is brought forward once, the first time something is detected
        if (!_rootkitWarned && (Shield.HooksRemoved > 0 || Shield.R77ConfigPresent || hidden > 0))
        {
            _rootkitWarned = true;
            // Index 3 is the Threats tab.
            Tabs.SelectedIndex = 3;
        }
    }

    /// <summary>
    /// Tab 2 is Disk and tab 3 is Threats; on any other tab the process grid's selection is used.
    /// </summary>
    ProcRow? Selected() => Tabs.SelectedIndex switch { 2 => DiskGrid.SelectedItem as ProcRow, 3 => ThreatGrid.SelectedItem as ProcRow, _ => ProcessGrid.SelectedItem as ProcRow };

    void Terminate_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        // The prompt is skipped when the ConfirmTerminate option is off; this path also serves the
        // Delete key.
        if (AppOptions.Current.ConfirmTerminate &&
            MessageBox.Show(this, $"Terminate {row.Name} ({row.Pid})?", "InspectProcess", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!Engine.Kill(row.Pid)) MessageBox.Show(this, "Unable to terminate the process. Access denied or it is protected.", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    void TerminateTree_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        if (MessageBox.Show(this, $"Terminate {row.Name} ({row.Pid}) and every child process?", "InspectProcess", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Children are found from the last snapshot, not from a new listing.
        Engine.KillTree(row.Pid, _lastSnapshot);
    }

    /// <summary>
    /// The Suspended mark changes only when the call succeeds.
    /// </summary>
    void Suspend_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r && Engine.Suspend(r.Pid, true)) r.Suspended = true; }
    void Resume_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r && Engine.Suspend(r.Pid, false)) r.Suspended = false; }

    /// <summary>
    /// The Tag string is parsed as an integer; a missing Tag counts as 0.
    /// </summary>
    static int TagOf(object sender) => int.Parse((sender as MenuItem)?.Tag as string ?? "0");

    /// <summary>
    /// Shows an error only on failure; success stays silent.
    /// </summary>
    void Report(bool ok, string action)
    {
        if (!ok) MessageBox.Show(this, $"Unable to {action}. Access denied or the process is protected.", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    void SuspendTree_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r) Engine.SuspendTree(r.Pid, true, _lastSnapshot); }
    void ResumeTree_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r) Engine.SuspendTree(r.Pid, false, _lastSnapshot); }

    void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        if (MessageBox.Show(this, $"Restart {row.Name} ({row.Pid})? It will be terminated and started again with the same command line.", "InspectProcess", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Report(Engine.Restart(row), "restart the process");
    }

    void Dump_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = $"{row.Name}_{row.Pid}.dmp", Filter = "Dump files (*.dmp)|*.dmp" };
        if (dialog.ShowDialog(this) != true) return;
        // Tag 1 selects a full dump, and any other value a minidump.
        var full = TagOf(sender) == 1;
        var pid = row.Pid;
        var file = dialog.FileName;
        _ = Task.Run(() => Engine.CreateDump(pid, file, full)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The fault check comes first, so Result is never read from a faulted task.
            if (t.IsFaulted || !t.Result) Report(false, "create the dump file");
            else MessageBox.Show(this, $"Dump saved to:\n{file}", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Information);
        })));
    }

    void Affinity_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        // The current and system masks are read first; the dialog opens only if both reads
        // succeed.
        if (!Engine.GetAffinity(row.Pid, out var mask, out var system)) { Report(false, "read the affinity"); return; }
        var window = new AffinityWindow(this, row.Name, mask, system);
        // The new mask is applied only when the dialog closes with OK.
        if (window.ShowDialog() == true) Report(Engine.SetAffinity(row.Pid, window.Mask), "change the affinity");
    }

    void Boost_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r) Report(Engine.SetBoost(r.Pid, TagOf(sender) == 1), "change priority boost"); }
    void Efficiency_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r) Report(Engine.SetEfficiency(r.Pid, TagOf(sender) == 1), "change efficiency mode"); }
    void IoPriority_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r) Report(Engine.SetIoPriority(r.Pid, TagOf(sender)), "change I/O priority"); }
    void PagePriority_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r) Report(Engine.SetPagePriority(r.Pid, TagOf(sender)), "change page priority"); }
    void TrimWorkingSet_Click(object sender, RoutedEventArgs e) { if (Selected() is { } r) Report(Engine.TrimWorkingSet(r.Pid), "reduce the working set"); }

    void SearchOnline_Click(object sender, RoutedEventArgs e)
    {
        // The "%s" in the configured search template is replaced with the URL-escaped process
        // name.
        if (Selected() is { Name: { } name })
            Process.Start(new ProcessStartInfo(AppOptions.Current.SearchEngine.Replace("%s", Uri.EscapeDataString(name))) { UseShellExecute = true });
    }

    void Properties_Click(object sender, RoutedEventArgs e)
    {
        // The parent's name is passed only when the parent row started no later than this one, so
        // a recycled parent PID is not shown as the parent.
        if (Selected() is { } row)
            new PropertiesWindow(this, row, _byPid.TryGetValue(row.ParentPid, out var parent) && parent.CreateTime <= row.CreateTime ? parent.Name : null).Show();
    }

    void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks inside a data row open properties; headers and empty space are
        // ignored.
        if (e.OriginalSource is DependencyObject d &&
            ItemsControl.ContainerFromElement((DataGrid)sender, d) is DataGridRow)
            Properties_Click(sender, null!);
    }

    void CopyRow_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } r)
            Clipboard.SetText(string.Join('\t', [r.Name, r.Pid, r.CpuText, r.PrivateText, r.User, r.Path, r.CommandLine]));
    }

    void Priority_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        if (sender is not MenuItem { Tag: string tag }) return;
        // The Tag string is passed to SetPriority as an unsigned number, unchanged.
        if (!Engine.SetPriority(row.Pid, uint.Parse(tag)))
            MessageBox.Show(this, "Unable to change priority. Access denied or the process is protected.", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    void Rescan_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        // A single rescan skips the _scanning gate, so it can run alongside a batch.
        _ = Task.Run(() =>
        {
            var found = Shield.Scan(row.Pid, row.Name);
            row.LastScanTick = _clock.ElapsedMilliseconds;
            Dispatcher.BeginInvoke(new Action(() => ApplyScan(row, found)));
        });
    }

    void OpenLocation_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { Path: { } path }) Process.Start("explorer.exe", "/select,\"" + path + "\"");
    }

    void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { Path: { } path }) Clipboard.SetText(path);
    }

    void CopyCommandLine_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { CommandLine: { } cmd }) Clipboard.SetText(cmd);
    }

    void ProcessGrid_KeyDown(object sender, KeyEventArgs e)
    {
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Handled on PreviewKeyDown and marked Handled, so the grid's own Delete, Enter and Ctrl+C
        // handling does not also run; the handlers ignore their event argument, so null is passed.
        if (e.Key == Key.Delete) { (shift ? (RoutedEventHandler)TerminateTree_Click : Terminate_Click)(sender, null!); e.Handled = true; return; }
        if (e.Key == Key.Enter) { (ctrl ? (RoutedEventHandler)OpenLocation_Click : Properties_Click)(sender, null!); e.Handled = true; return; }
        if (ctrl && e.Key == Key.M) { SearchOnline_Click(sender, null!); e.Handled = true; return; }
        if (ctrl && e.Key == Key.C) { CopyRow_Click(sender, null!); e.Handled = true; }
    }

    void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The process view has no live filtering, so it is refreshed after each change.
        _filter = SearchBox.Text.Trim();
        _processView.Refresh();
    }

    void Guard_Changed(object sender, RoutedEventArgs e)
    {
        Guard.BlockMode = GuardBlock.IsChecked == true;
        // Both checkboxes are read on every click, so either one updates both settings.
        Guard.Enabled = GuardEnabled.IsChecked == true;
        UpdateStatus();
    }

    void GuardExclusions_Changed(object sender, TextChangedEventArgs e) => Guard.ExcludedParents = GuardExclusions.Text;

    void DeepScan_Click(object sender, RoutedEventArgs e)
    {
        // The next refresh becomes a hidden and configuration pass; the full scan queues nothing
        // if a batch is still running.
        _tick = 0;
        QueueScans(true);
        Tabs.SelectedIndex = 3;
    }

    void Classic_Click(object sender, RoutedEventArgs e)
    {
        // The classic executable is looked for one folder above this program's base directory.
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "InspectProcess.exe"));
        if (!File.Exists(exe)) { MessageBox.Show(this, "The classic engine was not found next to this folder.", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
    }

    void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    // Children sorted under their parents; when a PID has been recycled the late process keeps its parent as an ordinary root
    void RebuildTree()
    {
        var tree = AppOptions.Current.ShowTree;
        var children = new Dictionary<int, List<ProcRow>>();
        var roots = new List<ProcRow>();
        foreach (var r in _rows)
        {
            // A row nests only in tree mode, under an existing parent row that started no earlier
            // than it, or when its own creation time is 0, as for hidden placeholders. PID 0 and
            // self-parented rows stay roots. If PID 500 names parent 300 but 300 started later,
            // 500 becomes a root.
            if (tree && r.ParentPid != r.Pid && _byPid.TryGetValue(r.ParentPid, out var p) && (p.CreateTime <= r.CreateTime || r.CreateTime == 0) && r.Pid != 0)
            {
                if (!children.TryGetValue(r.ParentPid, out var list)) children[r.ParentPid] = list = new List<ProcRow>();
                list.Add(r);
            }
            else roots.Add(r);
        }
        // One counter spans the whole walk, so TreeOrder is each row's position in a depth-first
        // listing.
        var order = 0;
        void Visit(ProcRow row, int depth)
        {
            // Corrupt data (a PID that is its own parent and a parent loop) must not be able to turn this into a stack overflow
            if (depth > 64) return;
            row.Depth = depth; row.TreeOrder = order++;
            if (!children.TryGetValue(row.Pid, out var kids)) return;
            foreach (var c in kids.OrderBy(k => k.CreateTime).ThenBy(k => k.Pid)) Visit(c, depth + 1);
        }
        // In flat mode every row is a root at depth 0, sorted by name, then PID.
        foreach (var r in tree ? roots.OrderBy(r => r.CreateTime).ThenBy(r => r.Pid) : roots.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Pid))
            Visit(r, 0);
    }

    void ApplyScan(ProcRow row, Threat found)
    {
        // Keep detections that need the whole-system snapshot (hidden), drop the rest and merge the new ones
        row.Threats = (row.Threats & Threat.Hidden) | found;
        // The mask is applied after merging, so a kind that is switched off is dropped even when
        // the scan found it.
        row.Threats &= _mask;
        Protect(row);
    }

    void Protect(ProcRow row)
    {
        // Only the five action-worthy kinds count, so Rwx on its own is flagged but never acted
        // on. Bits are marked handled before the action is checked, so a detection seen under Flag
        // is not acted on after a later switch to Suspend.
        var news = row.Threats & ~row.Handled & (Threat.UnbackedThread | Threat.Hollowed | Threat.InjectedPe | Threat.R77 | Threat.Hidden);
        if (news == 0) return;
        row.Handled |= news;
        // The lowest PIDs and this process itself are never acted on, nor are the core system
        // processes named below.
        if (_action == 0 || row.Pid <= 4 || row.Pid == Environment.ProcessId) return;
        var name = row.Name ?? "";
        if (name.Equals("csrss.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("smss.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("wininit.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("services.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("lsass.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("winlogon.exe", StringComparison.OrdinalIgnoreCase)) return;
        var ok = _action == 2 ? Engine.Kill(row.Pid) : Engine.Suspend(row.Pid, true);
        if (ok && _action == 1) row.Suspended = true;
        // Logged only when an action was attempted; a terminate is recorded as "Blocked", and any
        // failed call as "Failed".
        _guardLog.Insert(0, new GuardEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Pid = row.Pid, Image = row.Name, Rule = row.ThreatText, Action = !ok ? "Failed" : (_action == 2 ? "Blocked" : "Suspended"), CommandLine = row.CommandLine ?? row.Path ?? "" });
    }

    void Protection_Changed(object sender, RoutedEventArgs e)
    {
        var mask = Threat.None;
        if (ProtRootkit.IsChecked == true) mask |= Threat.R77;
        // The Injection checkbox covers both Rwx and UnbackedThread.
        if (ProtInjection.IsChecked == true) mask |= Threat.Rwx | Threat.UnbackedThread;
        if (ProtHollowing.IsChecked == true) mask |= Threat.Hollowed;
        if (ProtReflection.IsChecked == true) mask |= Threat.InjectedPe;
        if (ProtHidden.IsChecked == true) mask |= Threat.Hidden;
        _mask = mask;
        _action = ActTerminate.IsChecked == true ? 2 : ActSuspend.IsChecked == true ? 1 : 0;
        // Every row is rescanned on the next pass, and a hidden process that is no longer checked for leaves the list at once
        foreach (var row in _rows.ToList())
        {
            if (row.Threats.HasFlag(Threat.Hidden) && !mask.HasFlag(Threat.Hidden)) { _rows.Remove(row); _byPid.Remove(row.Pid); }
            else { row.Threats &= mask; row.LastScanTick = 0; }
        }
    }

    void Tools_Click(object sender, RoutedEventArgs e)
    {
        // Left-clicking the button opens its context menu just below it.
        ToolsButton.ContextMenu!.PlacementTarget = ToolsButton;
        ToolsButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        ToolsButton.ContextMenu.IsOpen = true;
    }

    void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string verb })
            try { Process.Start(new ProcessStartInfo(verb) { UseShellExecute = true }); } catch { }
    }

    void Environment_Click(object sender, RoutedEventArgs e) => new EnvironmentWindow(this).Show();

    void VirusTotal_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { Path: { } path })
        {
            MessageBox.Show(this, "Select a process first.", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The file is hashed off the UI thread, and the report page opens only when a hash comes
        // back.
        _ = Task.Run(() => Engine.Sha256(path)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (t.Result != null)
                Process.Start(new ProcessStartInfo("https://www.virustotal.com/gui/file/" + t.Result) { UseShellExecute = true });
        })));
    }

    void Options_Click(object sender, RoutedEventArgs e)
    {
        // Changes apply only when the dialog returns true; the tree is rebuilt so the ShowTree
        // setting takes effect.
        if (!new OptionsWindow(this).ShowDialog().GetValueOrDefault()) return;
        Topmost = AppOptions.Current.AlwaysOnTop;
        _timer.Interval = TimeSpan.FromSeconds(AppOptions.Current.UpdateSeconds);
        RebuildTree();
    }

    NetRow? SelectedConnection() => NetworkGrid.SelectedItem as NetRow;

    // Strip the ":port" (and the brackets around IPv6) so the result can go to a lookup service or the firewall
    static string? AddressOf(string? endpoint)
    {
        if (string.IsNullOrEmpty(endpoint)) return null;
        if (endpoint.StartsWith('[')) return endpoint.Substring(1, endpoint.IndexOf(']') - 1);
        var c = endpoint.LastIndexOf(':');
        return c <= 0 ? endpoint : endpoint.Substring(0, c);
    }

    void NetJump_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection() is not { } c || !_byPid.TryGetValue(c.Pid, out var row)) return;
        // The search box is cleared first so the filter cannot hide the row that is about to be
        // selected.
        SearchBox.Text = "";
        Tabs.SelectedIndex = 0;
        ProcessGrid.SelectedItem = row;
        ProcessGrid.ScrollIntoView(row);
        ProcessGrid.Focus();
    }

    void NetOpenLocation_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection() is { Pid: var pid } && _byPid.TryGetValue(pid, out var row) && row.Path != null)
            Process.Start("explorer.exe", "/select,\"" + row.Path + "\"");
    }

    void NetWhois_Click(object sender, RoutedEventArgs e)
    {
        if (AddressOf(SelectedConnection()?.Remote) is { Length: > 0 } address)
            Process.Start(new ProcessStartInfo("https://www.whois.com/whois/" + Uri.EscapeDataString(address)) { UseShellExecute = true });
    }

    void NetClose_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection() is not { } c) return;
        if (!Engine.CloseConnection(c))
            MessageBox.Show(this, "Unable to close the connection. Only established IPv4 TCP connections can be closed, and administrator rights are required.", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    void NetBlock_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection() is not { } c || AddressOf(c.Remote) is not { Length: > 0 } address) return;
        if (MessageBox.Show(this, $"Add Windows Firewall rules that block all traffic to and from {address}?\n\nThe rules are named \"InspectProcess block {address}\" and stay until you delete them in Windows Firewall.",
            "InspectProcess", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _ = Task.Run(() => Engine.BlockAddress(address)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (t.IsFaulted || !t.Result)
                MessageBox.Show(this, "Unable to add the firewall rules. Administrator rights are required.", "InspectProcess", MessageBoxButton.OK, MessageBoxImage.Error);
            else Engine.CloseConnection(c);
        })));
    }

    void NetCopy_Click(object sender, RoutedEventArgs e)
    {
        if (AddressOf(SelectedConnection()?.Remote) is { Length: > 0 } address) Clipboard.SetText(address);
    }

    void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Max_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
