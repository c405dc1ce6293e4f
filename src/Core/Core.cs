/*
 * Holds the bindable row models for the process, connection and guard views, the byte-formatting
 * and severity-colour helpers, and the Win32 and native declarations the inspector calls. Row
 * gives each model change notification: setters go through Set, which raises PropertyChanged only
 * on a real change. Derived text and severity properties are raised next to the field they are
 * computed from. The Severity of ProcRow, NetRow and GuardEntry feeds SeverityBrushConverter,
 * which maps it to one of the frozen Palette brushes. The helper methods in Native turn failed
 * native calls into a null or false result instead of throwing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace InspectProcess.Core;

// ---------- rows ----------

public abstract class Row : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// With no argument, CallerMemberName supplies the calling property's name. Derived properties
    /// pass nameof explicitly so that bindings to computed text refresh too.
    /// </summary>
    protected void Raise([CallerMemberName] string n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Returns true only when the value really changes, so callers can chain extra Raise calls on
    /// that result. Equals(object, object) boxes value types and treats two nulls as equal, so
    /// assigning null over null raises nothing.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>
/// One process in the list. Only the Set-backed properties notify the view; the public fields hold
/// plain data alongside them.
/// </summary>
public sealed class ProcRow : Row
{
    private string _name;
    private double _cpu;
    private long _privateBytes, _ioRate, _readRate, _writeRate;
    private int _threads, _handles;
    private string _user, _path, _commandLine, _description;
    private Threat _threats;
    private string _hiddenEvidence;
    private bool _suspended;
    private ImageSource _icon;

    /// <summary>
    /// These plain fields raise no PropertyChanged, so updating them never refreshes a bound view.
    /// </summary>
    public long LastCpuTime;
    public long LastRead, LastWrite, LastOther;
    public bool DetailsLoaded;
    public long LastScanTick;
    public int MissingCount;

    /// <summary>
    /// Pid is fixed at creation. ParentPid and CreateTime can be reassigned but raise no
    /// notification.
    /// </summary>
    public int Pid { get; init; }
    public int ParentPid { get; set; }
    public long CreateTime { get; set; }

    private int _depth, _treeOrder;
    /// <summary>
    /// Indent is computed from Depth, so a depth change also raises Indent for the tree layout.
    /// </summary>
    public int Depth { get => _depth; set { if (Set(ref _depth, value)) Raise(nameof(Indent)); } }
    public int TreeOrder { get => _treeOrder; set => Set(ref _treeOrder, value); }
    /// <summary>
    /// The left margin starts at 8 and grows by 18 per tree level: depth 0 gives 8 and depth 2
    /// gives 44.
    /// </summary>
    public Thickness Indent => new(8 + _depth * 18, 0, 0, 0);

    /// <summary>
    /// A plain Threat flag set, kept apart from Threats; changing it affects neither the severity
    /// nor the threat text.
    /// </summary>
    public Threat Handled;

    public ImageSource Icon { get => _icon; set => Set(ref _icon, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    /// <summary>
    /// Each numeric setter also raises its formatted text property. Without that, bindings to
    /// CpuText and the other text properties would keep showing the old string.
    /// </summary>
    public double Cpu { get => _cpu; set { if (Set(ref _cpu, value)) Raise(nameof(CpuText)); } }
    public long PrivateBytes { get => _privateBytes; set { if (Set(ref _privateBytes, value)) Raise(nameof(PrivateText)); } }
    public long IoRate { get => _ioRate; set { if (Set(ref _ioRate, value)) Raise(nameof(IoText)); } }
    public long ReadRate { get => _readRate; set { if (Set(ref _readRate, value)) Raise(nameof(ReadText)); } }
    public long WriteRate { get => _writeRate; set { if (Set(ref _writeRate, value)) Raise(nameof(WriteText)); } }
    public int Threads { get => _threads; set => Set(ref _threads, value); }
    public int Handles { get => _handles; set => Set(ref _handles, value); }
    public string User { get => _user; set => Set(ref _user, value); }
    public string Path { get => _path; set => Set(ref _path, value); }
    public string CommandLine { get => _commandLine; set => Set(ref _commandLine, value); }
    public string Description { get => _description; set => Set(ref _description, value); }
    /// <summary>
    /// State is derived from Suspended, so it is raised with it.
    /// </summary>
    public bool Suspended { get => _suspended; set { if (Set(ref _suspended, value)) Raise(nameof(State)); } }
    /// <summary>
    /// The evidence appears inside the Hidden entry of ThreatText, so changing it raises
    /// ThreatText.
    /// </summary>
    public string HiddenEvidence { get => _hiddenEvidence; set { if (Set(ref _hiddenEvidence, value)) Raise(nameof(ThreatText)); } }

    /// <summary>
    /// ThreatText, Severity and SeverityText are all computed from these flags, so a change raises
    /// all three.
    /// </summary>
    public Threat Threats
    {
        get => _threats;
        set
        {
            if (Set(ref _threats, value))
            {
                Raise(nameof(ThreatText));
                Raise(nameof(Severity));
                Raise(nameof(SeverityText));
            }
        }
    }

    /// <summary>
    /// Values under 0.01 show as blank, so 0.004 gives an empty cell and 1.5 gives "1.50".
    /// Invariant culture keeps the dot as the decimal separator.
    /// </summary>
    public string CpuText => _cpu < 0.01 ? "" : _cpu.ToString("0.00", CultureInfo.InvariantCulture);
    public string PrivateText => Format.Bytes(_privateBytes);
    /// <summary>
    /// Zero or negative rates show blank. Otherwise the byte text gets a per-second suffix, so 2048
    /// gives "2.0 kB/s".
    /// </summary>
    public string IoText => _ioRate <= 0 ? "" : Format.Bytes(_ioRate) + "/s";
    public string ReadText => _readRate <= 0 ? "" : Format.Bytes(_readRate) + "/s";
    public string WriteText => _writeRate <= 0 ? "" : Format.Bytes(_writeRate) + "/s";
    public string State => _suspended ? "Suspended" : "Running";

    /// <summary>
    /// Any one of Hollowed, InjectedPe, UnbackedThread, R77 or Hidden makes the row High. Rwx
    /// without any of those gives Low. No flag, or only flags outside these six, gives Info.
    /// </summary>
    public Severity Severity => (_threats & (Threat.Hollowed | Threat.InjectedPe
        | Threat.UnbackedThread | Threat.R77 | Threat.Hidden)) != 0 ? Severity.High
        : (_threats & Threat.Rwx) != 0 ? Severity.Low : Severity.Info;

    /// <summary>
    /// High shows THREAT, Low shows NOTE and Info shows nothing.
    /// </summary>
    public string SeverityText => Severity == Severity.High ? "THREAT"
        : Severity == Severity.Low ? "NOTE" : "";

    /// <summary>
    /// Lists the set flags in a fixed order, Hidden first, joined by commas. For example, Hidden
    /// with evidence "x" plus Rwx gives "Hidden process (x), RWX memory".
    /// </summary>
    public string ThreatText
    {
        get
        {
            if (_threats == Threat.None) return "";
            var parts = new List<string>();
            // The evidence is added in parentheses only when it is neither null nor empty.
            if (_threats.HasFlag(Threat.Hidden))
                parts.Add("Hidden process" + (string.IsNullOrEmpty(_hiddenEvidence) ? "" : " (" + _hiddenEvidence + ")"));
            if (_threats.HasFlag(Threat.R77)) parts.Add("r77 rootkit");
            if (_threats.HasFlag(Threat.Hollowed)) parts.Add("Hollowed");
            if (_threats.HasFlag(Threat.InjectedPe)) parts.Add("Injected PE");
            if (_threats.HasFlag(Threat.UnbackedThread)) parts.Add("Unbacked thread");
            if (_threats.HasFlag(Threat.Rwx)) parts.Add("RWX memory");
            return string.Join(", ", parts);
        }
    }
}

/// <summary>
/// One connection row. Addresses, ports, protocol, display strings and owner Pid are fixed at
/// creation through init. Country, Flag, State, Process and Unknown notify the view when changed.
/// RawState and CountryCode have plain setters and raise nothing.
/// </summary>
public sealed class NetRow : Row
{
    private string _state, _process, _country;
    private bool _unknown;
    private ImageSource _flag;

    public string Key { get; init; }
    public uint RawState { get; set; }
    public uint LocalAddress { get; init; }
    public uint LocalPort { get; init; }
    public uint RemoteAddress { get; init; }
    public uint RemotePort { get; init; }
    public string Protocol { get; init; }
    public string Local { get; init; }
    public string Remote { get; init; }
    public string CountryCode { get; set; }
    public string Country { get => _country; set => Set(ref _country, value); }
    public ImageSource Flag { get => _flag; set => Set(ref _flag, value); }
    public int Pid { get; init; }
    public string State { get => _state; set => Set(ref _state, value); }
    public string Process { get => _process; set => Set(ref _process, value); }
    /// <summary>
    /// Unknown drives both severity properties, so a change raises them. An unknown connection is
    /// High with the text UNKNOWN; otherwise the row is Info with blank text.
    /// </summary>
    public bool Unknown { get => _unknown; set { if (Set(ref _unknown, value)) { Raise(nameof(Severity)); Raise(nameof(SeverityText)); } } }
    public Severity Severity => _unknown ? Severity.High : Severity.Info;
    public string SeverityText => _unknown ? "UNKNOWN" : "";
}

/// <summary>
/// A guard log record whose data is all init-only. It does not derive from Row, so it raises no
/// property changes.
/// </summary>
public sealed class GuardEntry
{
    public string Time { get; init; }
    public int Pid { get; init; }
    public string Image { get; init; }
    public string Rule { get; init; }
    public string Action { get; init; }
    public string CommandLine { get; init; }
    /// <summary>
    /// Only the exact, case-sensitive Action "Blocked" is High; any other action is Low.
    /// SeverityText is the action text upper-cased.
    /// </summary>
    public Severity Severity => Action == "Blocked" ? Severity.High : Severity.Low;
    public string SeverityText => Action.ToUpperInvariant();
}

/// <summary>
/// Name and Pattern are fixed at creation; only Enabled notifies, so toggling a rule updates its
/// bindings.
/// </summary>
public sealed class GuardRule : Row
{
    public string Name { get; init; }
    public string Pattern { get; init; }
    private bool _enabled;
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
}

public static class Format
{
    /// <summary>
    /// Zero or negative gives an empty string. Below 1024 the value shows as whole bytes; kB and MB
    /// get one decimal and GB gets two, each dividing by a power of 1024. For example, 1536 gives
    /// "1.5 kB" and 3221225472 gives "3.00 GB".
    /// </summary>
    public static string Bytes(long value)
    {
        if (value <= 0) return "";
        const double k = 1024;
        if (value < 1024) return value + " B";
        if (value < 1024 * 1024) return (value / k).ToString("0.0", CultureInfo.InvariantCulture) + " kB";
        if (value < 1024L * 1024 * 1024) return (value / (k * k)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return (value / (k * k * k)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
    }
}

public static class Palette
{
    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it across threads without tracking
    /// changes.
    /// </summary>
    static Brush Frozen(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    public static readonly Brush Info = Frozen("#8D919B");
    public static readonly Brush Low = Frozen("#E0B25C");
    public static readonly Brush High = Frozen("#FF5C6C");
}

public sealed class SeverityBrushConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a Severity, including null, falls back to the Info brush.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is Severity s ? s switch { Severity.High => Palette.High, Severity.Low => Palette.Low, _ => Palette.Info } : Palette.Info;
    /// <summary>
    /// The converter is one-way only; binding back throws.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) => throw new System.NotSupportedException();
}

// ---------- native interop ----------

internal static class Native
{
    // access rights
    public const uint ProcessQueryLimited = 0x1000, ProcessQueryInformation = 0x0400,
        ProcessVmRead = 0x0010, ProcessTerminate = 0x0001, ProcessSuspendResume = 0x0800,
        ProcessSetInformation = 0x0200, ThreadQueryInformation = 0x0040,
        ProcessSetQuota = 0x0100;
    /// <summary>
    /// Memory state, type and page-protection values in the form the Win32 memory query reports
    /// them.
    /// </summary>
    public const uint MemCommit = 0x1000, MemImage = 0x1000000, MemPrivate = 0x20000,
        PageNoAccess = 0x01, PageExecute = 0x10, PageExecuteRead = 0x20,
        PageExecuteReadWrite = 0x40, PageExecuteWriteCopy = 0x80, PageGuard = 0x100;
    public const uint ProcessDupHandle = 0x0040;
    public const uint MemFree = 0x10000, MemMapped = 0x40000;
    public const int SystemHandleInformationEx = 64;
    public const uint DuplicateSameAccess = 0x2;
    /// <summary>
    /// Service manager right, service type and state values for the service enumeration.
    /// </summary>
    public const uint ScManagerEnumerateService = 0x0004, ServiceWin32 = 0x30, ServiceStateAll = 0x3,
        ServiceStopped = 1, ServiceRunning = 4, ServicePaused = 7;

    /// <summary>
    /// Sequential layout with nint fields follows the native region record at the pointer size of
    /// the running process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryBasicInformation
    {
        public nint BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nint RegionSize;
        public uint State, Protect, Type;
    }

    // ntdll
    [DllImport("ntdll.dll")]
    public static extern unsafe int NtQuerySystemInformation(int infoClass, byte* buffer, int length, out int returnLength);
    [DllImport("ntdll.dll")]
    public static extern unsafe int NtQueryInformationProcess(nint process, int infoClass, void* buffer, int length, out int returnLength);
    [DllImport("ntdll.dll")]
    public static extern unsafe int NtQueryInformationThread(nint thread, int infoClass, void* buffer, int length, nint returnLength);
    [DllImport("ntdll.dll")]
    public static extern int NtGetNextThread(nint process, nint thread, uint access, uint attributes, uint flags, out nint next);
    [DllImport("ntdll.dll")]
    public static extern int NtSuspendProcess(nint process);
    [DllImport("ntdll.dll")]
    public static extern int NtResumeProcess(nint process);
    [DllImport("ntdll.dll")]
    public static extern unsafe int NtOpenSection(out nint section, uint access, ObjectAttributes* attributes);
    [DllImport("ntdll.dll")]
    public static extern int NtMapViewOfSection(nint section, nint process, ref nint baseAddress,
        nint zeroBits, nint commitSize, nint sectionOffset, ref nint viewSize,
        int inherit, uint allocationType, uint protect);
    [DllImport("ntdll.dll")]
    public static extern int NtUnmapViewOfSection(nint process, nint baseAddress);

    /// <summary>
    /// Length and MaximumLength count bytes, not characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UnicodeString { public ushort Length, MaximumLength; public nint Buffer; }
    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectAttributes
    {
        /// <summary>
        /// ObjectName points to a UnicodeString, so the struct is only usable from unsafe code.
        /// </summary>
        public int Length; public nint RootDirectory; public unsafe UnicodeString* ObjectName;
        public uint Attributes; public nint SecurityDescriptor, SecurityQualityOfService;
    }

    // kernel32
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")]
    public static extern bool TerminateProcess(nint process, uint exitCode);
    [DllImport("kernel32.dll")]
    public static extern bool GetExitCodeProcess(nint process, out uint exitCode);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern unsafe bool QueryFullProcessImageNameW(nint process, uint flags, char* buffer, ref int size);
    [DllImport("kernel32.dll")]
    public static extern nint VirtualQueryEx(nint process, nint address, out MemoryBasicInformation info, nint length);
    [DllImport("kernel32.dll")]
    public static extern unsafe bool ReadProcessMemory(nint process, nint address, void* buffer, nint size, out nint read);
    [DllImport("kernel32.dll")]
    public static extern bool VirtualProtect(nint address, nint size, uint protect, out uint oldProtect);
    [DllImport("kernel32.dll")]
    public static extern bool FlushInstructionCache(nint process, nint address, nint size);
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    public static extern nint GetProcAddress(nint module, string name);

    // psapi / user32 / iphlpapi
    [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
    public static extern unsafe int GetMappedFileNameW(nint process, nint address, char* buffer, int size);
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    public delegate bool EnumWindowsProc(nint window, nint param);
    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("iphlpapi.dll")]
    public static extern unsafe int GetExtendedTcpTable(byte* table, ref int size, bool order,
        int family, int tableClass, int reserved);
    [DllImport("iphlpapi.dll")]
    public static extern unsafe int GetExtendedUdpTable(byte* table, ref int size, bool order,
        int family, int tableClass, int reserved);

    // advapi32 / shell32
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern unsafe bool GetTokenInformation(nint token, int infoClass, byte* buffer, int length, out int returnLength);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern unsafe bool LookupAccountSidW(string system, nint sid,
        char* name, ref int nameLength, char* domain, ref int domainLength, out int use);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegOpenKeyExW(nint root, string subKey, int options, int access, out nint key);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern unsafe int RegEnumValueW(nint key, int index, char* name, ref int nameLength,
        nint reserved, out int type, byte* data, ref int dataLength);
    [DllImport("advapi32.dll")]
    public static extern int RegCloseKey(nint key);

    /// <summary>
    /// Fixed char arrays keep 260 and 80 characters inline, so the struct stays blittable for the
    /// shell call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        public fixed char DisplayName[260];
        public fixed char TypeName[80];
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SHGetFileInfoW(string path, uint attributes, ref ShFileInfo info, int size, uint flags);
    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("psapi.dll")]
    public static extern bool EmptyWorkingSet(nint process);
    [DllImport("iphlpapi.dll")]
    public static extern unsafe int SetTcpEntry(uint* row);

    [DllImport("kernel32.dll")]
    public static extern bool DuplicateHandle(nint sourceProcess, nint sourceHandle, nint targetProcess,
        out nint targetHandle, uint access, bool inherit, uint options);
    [DllImport("ntdll.dll")]
    public static extern unsafe int NtQueryObject(nint handle, int infoClass, byte* buffer, int length, out int returnLength);
    [DllImport("kernel32.dll")]
    public static extern unsafe bool GetProcessIoCounters(nint process, ulong* counters);

    // service control manager
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern nint OpenSCManagerW(string machine, string database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern unsafe bool EnumServicesStatusExW(nint manager, int infoLevel, uint serviceType,
        uint serviceState, byte* buffer, int size, out int needed, out int returned,
        ref int resume, string group);

    [DllImport("advapi32.dll")]
    public static extern bool CloseServiceHandle(nint handle);

    // Extended process details
    [DllImport("kernel32.dll")]
    public static extern bool IsWow64Process(nint process, out bool wow64);
    [DllImport("kernel32.dll")]
    public static extern bool GetProcessPriorityBoost(nint process, out bool disabled);
    [StructLayout(LayoutKind.Sequential)]
    public struct WintrustFileInfo
    {
        public uint StructSize;
        public nint FilePath, FileHandle, KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WintrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData, Url;
        public uint ProvFlags, UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    public static extern int WinVerifyTrust(nint window, ref System.Guid action, ref WintrustData data);

    /// <summary>Authenticode check of a file.</summary>
    public static unsafe bool IsSigned(string path)
    {
        // A null, empty or missing path returns false before any native call.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;
        // Pinning the string keeps the pointer stored in FilePath valid across both WinVerifyTrust
        // calls.
        fixed (char* pointer = path)
        {
            var info = new WintrustFileInfo { StructSize = (uint)sizeof(WintrustFileInfo), FilePath = (nint)pointer };
            // GCHandle.Alloc boxes a copy of the file-info struct and pins it, so its address can
            // go in FileInfo. The finally block frees the pin even if verification throws.
            var pinned = GCHandle.Alloc(info, GCHandleType.Pinned);
            try
            {
                var data = new WintrustData
                {
                    StructSize = (uint)sizeof(WintrustData), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1,
                    FileInfo = pinned.AddrOfPinnedObject(), StateAction = 1,
                    ProvFlags = 0x1000 | 0x10
                };
                var action = new System.Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Only a zero result counts as signed; any other return code gives false.
                int result = WinVerifyTrust(0, ref action, ref data);
                data.StateAction = 2; // close the verification state
                // The result of the first call is already saved, so the return value of this
                // state-closing call is ignored.
                WinVerifyTrust(0, ref action, ref data);
                return result == 0;
            }
            finally { pinned.Free(); }
        }
    }

    [DllImport("kernel32.dll")]
    public static extern bool SetPriorityClass(nint process, uint priorityClass);
    [DllImport("kernel32.dll")]
    public static extern uint GetPriorityClass(nint process);
    [DllImport("kernel32.dll")]
    public static extern bool GetProcessAffinityMask(nint process, out nuint processMask, out nuint systemMask);
    [DllImport("kernel32.dll")]
    public static extern bool SetProcessAffinityMask(nint process, nuint mask);
    [DllImport("kernel32.dll")]
    public static extern bool SetProcessPriorityBoost(nint process, bool disable);
    [DllImport("kernel32.dll")]
    public static extern unsafe bool SetProcessInformation(nint process, int infoClass, void* info, int size);
    [DllImport("ntdll.dll")]
    public static extern unsafe int NtSetInformationProcess(nint process, int infoClass, void* info, int length);
    [DllImport("dbghelp.dll", SetLastError = true)]
    public static extern bool MiniDumpWriteDump(nint process, int pid, nint file, int dumpType,
        nint exception, nint userStream, nint callback);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern bool ShellExecuteExW(ref ShellExecuteInfo info);
    [StructLayout(LayoutKind.Sequential)]
    public struct PowerThrottlingState { public uint Version, ControlMask, StateMask; }
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessBasicInformation
    {
        public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ShellExecuteInfo
    {
        public int Size;
        public uint Mask;
        public nint Window;
        public string Verb, File, Parameters, Directory;
        public int Show;
        public nint Instance, IdList;
        public string Class;
        public nint ClassKey;
        public uint HotKey;
        public nint Icon, Process;
    }

    /// <summary>
    /// The size argument carries the 1024-character capacity into the call. On success the API
    /// overwrites it with the number of characters written, and that becomes the string length. The
    /// native argument picks the flag passed, 1 or 0. Failure gives null.
    /// </summary>
    public static unsafe string ImagePath(nint process, bool native)
    {
        char* buffer = stackalloc char[1024];
        int size = 1024;
        return QueryFullProcessImageNameW(process, native ? 1u : 0u, buffer, ref size)
            ? new string(buffer, 0, size) : null;
    }

    /// <summary>
    /// The return value is the number of characters copied. Zero means failure and gives null.
    /// </summary>
    public static unsafe string MappedName(nint process, nint address)
    {
        char* buffer = stackalloc char[1024];
        int length = GetMappedFileNameW(process, address, buffer, 1024);
        return length > 0 ? new string(buffer, 0, length) : null;
    }

    /// <summary>
    /// The first call passes no buffer and only reads the required length. Lengths of zero or over
    /// 1 MB give null.
    /// </summary>
    public static unsafe string CommandLine(nint process)
    {
        int length;
        NtQueryInformationProcess(process, 60, null, 0, out length);
        if (length <= 0 || length > 1024 * 1024) return null;
        fixed (byte* buffer = new byte[length])
        {
            if (NtQueryInformationProcess(process, 60, buffer, length, out _) < 0) return null;
            // The result is read as a UnicodeString at the start of the buffer. Its Length is in
            // bytes, so halving gives characters: 24 bytes give 12. The text is copied while the
            // array is still pinned.
            var value = (UnicodeString*)buffer;
            return value->Buffer != 0
                ? new string((char*)value->Buffer, 0, value->Length / 2) : null;
        }
    }

    /// <summary>
    /// Opens the process token, reads the first pointer in the token-information buffer as a SID,
    /// and resolves it to domain and account name. Any failing step returns null. The token is
    /// closed in finally on every path after a successful open.
    /// </summary>
    public static unsafe string UserName(nint process)
    {
        if (!OpenProcessToken(process, 0x0008, out nint token)) return null;
        try
        {
            byte* user = stackalloc byte[256];
            if (!GetTokenInformation(token, 1, user, 256, out _)) return null;
            nint sid = *(nint*)user;
            char* name = stackalloc char[256], domain = stackalloc char[256];
            int nameLength = 256, domainLength = 256;
            // On success the lengths hold the number of characters written, so exactly that text
            // is appended, giving "domain\name".
            return LookupAccountSidW(null, sid, name, ref nameLength, domain, ref domainLength, out _)
                ? new System.Text.StringBuilder().Append(domain, domainLength)
                    .Append('\\').Append(name, nameLength).ToString()
                : null;
        }
        finally { CloseHandle(token); }
    }

}
