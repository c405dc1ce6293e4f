/*
 * Looks for the signs of code that hides or injects itself: a per-process memory and thread scan,
 * the removal of inline hooks from this process's own ntdll, the r77 rootkit's configuration key,
 * and a cross view that finds live processes the system process list leaves out. Scan and
 * FindHidden read other processes through handles they close themselves; RemoveHooks patches only
 * this process.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace InspectProcess.Core;

public static unsafe class Shield
{
    /// <summary>Hooked ntdll functions restored so far, over every pass.</summary>
    public static int HooksRemoved { get; private set; }
    public static string LastHookedFunction { get; private set; }
    public static bool R77ConfigPresent { get; private set; }

    /// <summary>
    /// The PIDs and process names the r77 configuration lists; each refresh replaces the sets
    /// whole, so a scan on another thread sees either the old or the new ones.
    /// </summary>
    static HashSet<int> _r77Pids = new();
    static HashSet<string> _r77Names = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks the process's regions and threads. A process that cannot be opened for reading gives
    /// Threat.None.
    /// </summary>
    public static Threat Scan(int pid, string name)
    {
        var process = Native.OpenProcess(Native.ProcessQueryInformation | Native.ProcessVmRead, false, pid);
        if (process == 0) return Threat.None;
        var found = Threat.None;
        try
        {
            if ((name != null && (name.StartsWith("$77", System.StringComparison.OrdinalIgnoreCase) || _r77Names.Contains(name))) || _r77Pids.Contains(pid)) found |= Threat.R77;

            var images = new List<(nint Start, nint End)>();
            nint address = 0;
            for (var i = 0; i < 20000; i++)
            {
                if (Native.VirtualQueryEx(process, address, out var info, sizeof(Native.MemoryBasicInformation)) == 0) break;
                if (info.Type == Native.MemImage) images.Add((info.BaseAddress, info.BaseAddress + info.RegionSize));
                var executable = (info.Protect & (Native.PageExecute | Native.PageExecuteRead | Native.PageExecuteReadWrite | Native.PageExecuteWriteCopy)) != 0
                    && (info.Protect & Native.PageGuard) == 0;
                if (info.State == Native.MemCommit && info.Type == Native.MemPrivate && executable)
                {
                    if ((info.Protect & (Native.PageExecuteReadWrite | Native.PageExecuteWriteCopy)) != 0) found |= Threat.Rwx;
                    ushort magic = 0;
                    if (Native.ReadProcessMemory(process, info.BaseAddress, &magic, 2, out _) && magic == 0x5A4D) found |= Threat.InjectedPe;
                }
                var next = info.BaseAddress + info.RegionSize;
                if (next <= address) break;
                address = next;
            }

            // The image base sits at PEB + 0x10; its mapped file must be the process's own image,
            // both in the native device form.
            var basic = new Native.ProcessBasicInformation();
            nint imageBase = 0;
            if (Native.NtQueryInformationProcess(process, 0, &basic, sizeof(Native.ProcessBasicInformation), out _) >= 0 && basic.PebBaseAddress != 0
                && Native.ReadProcessMemory(process, basic.PebBaseAddress + 0x10, &imageBase, sizeof(nint), out _) && imageBase != 0
                && Native.ImagePath(process, true) is { } path
                && !string.Equals(Native.MappedName(process, imageBase), path, System.StringComparison.OrdinalIgnoreCase))
                found |= Threat.Hollowed;

            // Start addresses come from information class 9 of each thread.
            nint thread = 0;
            for (var i = 0; i < 4096 && Native.NtGetNextThread(process, thread, Native.ThreadQueryInformation, 0, 0, out var nextThread) >= 0; i++)
            {
                if (thread != 0) Native.CloseHandle(thread);
                thread = nextThread;
                nint start = 0;
                if (Native.NtQueryInformationThread(thread, 9, &start, sizeof(nint), 0) < 0 || start == 0) continue;
                var backed = false;
                foreach (var (begin, end) in images) backed |= start >= begin && start < end;
                if (!backed) found |= Threat.UnbackedThread;
            }
            if (thread != 0) Native.CloseHandle(thread);
        }
        finally { Native.CloseHandle(process); }
        return found;
    }

    /// <summary>
    /// Maps the clean ntdll from \KnownDlls and compares the first 16 bytes of every exported
    /// function in an executable section with the loaded copy; any that differ are copied back.
    /// </summary>
    public static void RemoveHooks()
    {
        var sectionName = "\\KnownDlls\\ntdll.dll";
        nint section;
        fixed (char* text = sectionName)
        {
            var name = new Native.UnicodeString { Length = (ushort)(sectionName.Length * 2), MaximumLength = (ushort)(sectionName.Length * 2), Buffer = (nint)text };
            // OBJ_CASE_INSENSITIVE; SECTION_QUERY | SECTION_MAP_READ
            var attributes = new Native.ObjectAttributes { Length = sizeof(Native.ObjectAttributes), ObjectName = &name, Attributes = 0x40 };
            if (Native.NtOpenSection(out section, 0x5, &attributes) < 0) return;
        }
        nint clean = 0, viewSize = 0;
        try
        {
            // ViewUnmap (2), read-only pages.
            if (Native.NtMapViewOfSection(section, Native.GetCurrentProcess(), ref clean, 0, 0, 0, ref viewSize, 2, 0, 0x02) < 0) return;
            var loaded = Native.GetModuleHandleW("ntdll.dll");
            if (loaded == 0) return;
            var b = (byte*)clean;
            var headers = b + *(int*)(b + 0x3C);
            var sections = headers + 24 + *(ushort*)(headers + 20);
            int sectionCount = *(ushort*)(headers + 6);
            // The export directory is data directory 0 of the PE32+ optional header.
            var exports = b + *(uint*)(headers + 24 + 112);
            var functions = (uint*)(b + *(uint*)(exports + 28));
            var names = (uint*)(b + *(uint*)(exports + 32));
            var ordinals = (ushort*)(b + *(uint*)(exports + 36));
            for (var i = 0; i < *(int*)(exports + 24); i++)
            {
                var rva = functions[ordinals[i]];
                var code = false;
                for (var s = 0; s < sectionCount; s++)
                {
                    var header = sections + s * 40;
                    if (rva >= *(uint*)(header + 12) && rva < *(uint*)(header + 12) + *(uint*)(header + 8))
                        code = (*(uint*)(header + 36) & 0x20000000) != 0;
                }
                if (!code || rva + 16 > (ulong)viewSize) continue;
                var source = b + rva;
                var target = (byte*)(loaded + (nint)rva);
                if (new System.ReadOnlySpan<byte>(source, 16).SequenceEqual(new System.ReadOnlySpan<byte>(target, 16))) continue;
                if (!Native.VirtualProtect((nint)target, 16, Native.PageExecuteReadWrite, out var old)) continue;
                System.Buffer.MemoryCopy(source, target, 16, 16);
                Native.VirtualProtect((nint)target, 16, old, out _);
                Native.FlushInstructionCache(Native.GetCurrentProcess(), (nint)target, 16);
                HooksRemoved++;
                LastHookedFunction = Marshal.PtrToStringAnsi((nint)(b + names[i]));
            }
        }
        finally
        {
            if (clean != 0) Native.NtUnmapViewOfSection(Native.GetCurrentProcess(), clean);
            Native.CloseHandle(section);
        }
    }

    /// <summary>
    /// Reads HKLM\SOFTWARE\$77config: its presence, the DWORD values under "pid" and the string
    /// values under "process_names".
    /// </summary>
    public static void RefreshR77Config()
    {
        var pids = new HashSet<int>();
        var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        R77ConfigPresent = ReadValues("SOFTWARE\\$77config", pids, names);
        ReadValues("SOFTWARE\\$77config\\pid", pids, names);
        ReadValues("SOFTWARE\\$77config\\process_names", pids, names);
        _r77Pids = pids;
        _r77Names = names;
    }

    /// <summary>
    /// Adds each DWORD value of the HKLM key to numbers and each string value to texts; false when
    /// the key cannot be opened.
    /// </summary>
    static bool ReadValues(string subKey, HashSet<int> numbers, HashSet<string> texts)
    {
        // HKEY_LOCAL_MACHINE, KEY_READ | KEY_WOW64_64KEY
        if (Native.RegOpenKeyExW(unchecked((int)0x80000002), subKey, 0, 0x20119, out var key) != 0) return false;
        try
        {
            var name = stackalloc char[256];
            var data = stackalloc byte[2048];
            // 259 is ERROR_NO_MORE_ITEMS; a value that fails on its own, such as one too long, is
            // skipped.
            for (var i = 0; i < 10000; i++)
            {
                int nameLength = 256, dataLength = 2046;
                var result = Native.RegEnumValueW(key, i, name, ref nameLength, 0, out var type, data, ref dataLength);
                if (result == 259) break;
                if (result != 0) continue;
                if (type == 4 && dataLength >= 4) numbers.Add(*(int*)data);
                else if (type == 1 && dataLength >= 2) texts.Add(new string((char*)data, 0, dataLength / 2).TrimEnd('\0'));
            }
        }
        finally { Native.RegCloseKey(key); }
        return true;
    }

    /// <summary>
    /// Live PIDs missing from the listed set, with the first view that revealed each: probing every
    /// PID with OpenProcess, the owners of top-level windows, then the owners of connections.
    /// </summary>
    public static Dictionary<int, string> FindHidden(HashSet<int> listed, List<NetSample> connections)
    {
        var hidden = new Dictionary<int, string>();
        for (var pid = 8; pid < 0x40000; pid += 4)
        {
            if (listed.Contains(pid)) continue;
            var process = Native.OpenProcess(Native.ProcessQueryLimited, false, pid);
            if (process == 0) continue;
            // 259 is STILL_ACTIVE; an exited process kept open by a handle does not count.
            if (Native.GetExitCodeProcess(process, out var code) && code == 259) hidden[pid] = "PID scan";
            Native.CloseHandle(process);
        }
        Native.EnumWindows((window, _) =>
        {
            Native.GetWindowThreadProcessId(window, out var owner);
            if (owner != 0 && !listed.Contains((int)owner)) hidden.TryAdd((int)owner, "window owner");
            return true;
        }, 0);
        foreach (var connection in connections)
            if (connection.Pid != 0 && !listed.Contains(connection.Pid)) hidden.TryAdd(connection.Pid, "connection owner");
        return hidden;
    }
}
