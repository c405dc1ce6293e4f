/*
 * Reads details of another process by PID for display: memory regions, environment and working
 * folder, open handles, hosted services and counters. Each result is a list of preformatted
 * strings. Memory, EnvironmentOf and Handles open their own process handle and close it in a
 * finally block, so calls share no state. The native readers walk structures through raw pointers
 * and fixed offsets, while Statistics uses System.Diagnostics.Process. Failed native calls yield
 * an empty or partial list rather than an exception.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace InspectProcess.Core;

/// <summary>
/// All three records hold display-ready strings: addresses, sizes and access masks are formatted by
/// the method that produces them.
/// </summary>
public sealed record MemoryItem(string Base, string Size, string State, string Type, string Protection, string Use);
public sealed record HandleItem(string Type, string Name, string Handle, string Access);
public sealed record ServiceItem(string Name, string DisplayName, string State);

public static class Inspector
{
    /// <summary>
    /// Maps the low byte of a page protection value to a short label and appends "+G" for the 0x100
    /// bit. For example, 0x104 gives "RW+G", while an unlisted low byte gives "" (or just "+G").
    /// Other high bits are ignored.
    /// </summary>
    private static string Protection(uint protect)
    {
        var s = (protect & 0xFF) switch
        {
            0x01 => "NA",
            0x02 => "R",
            0x04 => "RW",
            0x08 => "WC",
            0x10 => "X",
            0x20 => "RX",
            0x40 => "RWX",
            0x80 => "WCX",
            _ => ""
        };
        if ((protect & Native.PageGuard) != 0) s += "+G";
        return s;
    }

    public static unsafe List<MemoryItem> Memory(int pid)
    {
        var items = new List<MemoryItem>();
        var proc = Native.OpenProcess(Native.ProcessQueryInformation | Native.ProcessVmRead, false, pid);
        if (proc == 0) return items;
        try
        {
            nint address = 0;
            // Walks the address space region by region from zero, capped at 20000 iterations;
            // VirtualQueryEx returning 0 marks the end or a failure.
            for (var i = 0; i < 20000; i++)
            {
                if (Native.VirtualQueryEx(proc, address, out var info, sizeof(Native.MemoryBasicInformation)) == 0)
                    break;
                // Free regions are left out of the output but still advance the walk.
                if (info.State != Native.MemFree)
                {
                    var type = info.Type == Native.MemImage ? "Image" :
                               info.Type == Native.MemMapped ? "Mapped" :
                               info.Type == Native.MemPrivate ? "Private" : "";
                    // Only image and mapped regions are asked for a backing file name.
                    var mappedName = (info.Type == Native.MemImage || info.Type == Native.MemMapped)
                        ? Native.MappedName(proc, info.BaseAddress) ?? ""
                        : "";
                    var mapped = Path.GetFileName(mappedName);
                    // Protection is reported only for committed regions; reserved ones show an
                    // empty string.
                    items.Add(new MemoryItem(
                        "0x" + info.BaseAddress.ToString("X"),
                        Format.Bytes(info.RegionSize),
                        info.State == Native.MemCommit ? "Commit" : "Reserve",
                        type,
                        info.State == Native.MemCommit ? Protection(info.Protect) : "",
                        mapped));
                }
                // The next region starts right after this one: base 0x10000 with size 0x3000 gives
                // 0x13000. If the sum does not move forward, as on wrap-around at the top of the
                // address space, the loop stops.
                var next = info.BaseAddress + info.RegionSize;
                if (next <= address) break;
                address = next;
            }
        }
        finally
        {
            Native.CloseHandle(proc);
        }
        return items;
    }

    public static unsafe List<Pair> EnvironmentOf(int pid, out string currentDirectory)
    {
        var result = new List<Pair>();
        currentDirectory = "";
        var proc = Native.OpenProcess(Native.ProcessQueryInformation | Native.ProcessVmRead, false, pid);
        if (proc == 0) return result;
        try
        {
            var pbi = new Native.ProcessBasicInformation();
            // Information class 0 fills the basic information record, whose PEB address is the
            // root of every read below. A negative NTSTATUS or a zero PEB address ends with an
            // empty list.
            if (Native.NtQueryInformationProcess(proc, 0, &pbi, sizeof(Native.ProcessBasicInformation), out _) < 0
                || pbi.PebBaseAddress == 0)
                return result;
            nint paramsPtr = 0;
            // The pointer at PEB + 0x20 is used as the parameters block for the directory and
            // environment reads, with the same x64 layout as the offsets below.
            if (!Native.ReadProcessMemory(proc, pbi.PebBaseAddress + 0x20, &paramsPtr, sizeof(nint), out _) || paramsPtr == 0)
                return result;

            // RTL_USER_PROCESS_PARAMETERS.CurrentDirectory at offset 0x38 (x64).
            {
                var curDir = new Native.UnicodeString();
                // Length is in bytes, so the 4096 cap limits the path to 2047 chars. A failed or
                // out-of-range read leaves currentDirectory empty but does not stop the
                // environment read.
                if (Native.ReadProcessMemory(proc, paramsPtr + 0x38, &curDir, sizeof(Native.UnicodeString), out _)
                    && curDir.Buffer != 0 && curDir.Length > 0 && curDir.Length < 4096)
                {
                    var chars = new char[curDir.Length / 2];
                    fixed (char* dest = chars)
                    {
                        if (Native.ReadProcessMemory(proc, curDir.Buffer, dest, curDir.Length, out _))
                            currentDirectory = new string(chars);
                    }
                }
            }
            nint envPtr = 0;
            // The environment block pointer sits at +0x80; a zero pointer ends with an empty list
            // while currentDirectory may already be set.
            if (!Native.ReadProcessMemory(proc, paramsPtr + 0x80, &envPtr, sizeof(nint), out _) || envPtr == 0)
                return result;
            nint envSize = 0;
            Native.ReadProcessMemory(proc, paramsPtr + 0x3F0, &envSize, sizeof(nint), out _); // RTL_USER_PROCESS_PARAMETERS.EnvironmentSize
            // A failed size read leaves envSize at 0, so it also falls back to 65536 bytes, as
            // does any size above 1 MiB.
            if (envSize <= 0 || envSize > 1024 * 1024) envSize = 65536;

            // Bytes are halved to UTF-16 chars; for example, 65536 bytes give 32768 chars.
            var buffer = new char[(int)envSize / 2];
            fixed (char* p = buffer)
            {
                // On a failed read the list stays empty, yet currentDirectory may already be
                // filled.
                if (!Native.ReadProcessMemory(proc, envPtr, p, envSize, out var read) || read == 0)
                    return result;
            }
            var text = new string(buffer);
            // The block is a run of NUL-terminated "name=value" strings. For example,
            // "A=1\0B=2\0\0" yields A and B, and anything after the first empty entry, including
            // unused zero chars, is ignored.
            foreach (var entry in text.Split('\0'))
            {
                if (entry.Length == 0) break; // empty string terminates the environment block
                var index = entry.IndexOf('=', 1); // a leading "=" (drive-letter variables) stays part of the name
                // "=C:=C:\dir" splits into name "=C:" and value "C:\dir"; entries with no '='
                // after the first char are dropped.
                if (index > 0)
                    result.Add(new Pair(entry[..index], entry[(index + 1)..]));
            }
        }
        finally
        {
            Native.CloseHandle(proc);
        }
        // Sorted by name with an ordinal, case-insensitive comparison.
        return result.OrderBy(p => p.Key, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Queries object information into the caller's buffer, which starts with a UNICODE_STRING
    /// header, and reads the text through its Buffer pointer. Callers pass 2 for the type name and
    /// 1 for the object name. Any failure status or an empty string gives "".
    /// </summary>
    private static unsafe string ObjectText(nint handle, int infoClass, byte[] buffer)
    {
        fixed (byte* p = buffer)
        {
            if (Native.NtQueryObject(handle, infoClass, p, buffer.Length, out _) < 0) return "";
            var header = (Native.UnicodeString*)p;
            if (header->Buffer == 0 || header->Length == 0) return "";
            return new string((char*)header->Buffer, 0, header->Length / 2);
        }
    }

    public static unsafe List<HandleItem> Handles(int pid)
    {
        var items = new List<HandleItem>();
        // System-wide handle snapshot, starting with a 4 MiB buffer.
        var buffer = new byte[4 * 1024 * 1024];
        for (var attempt = 0; attempt < 8; attempt++)
        {
            int status, returned;
            fixed (byte* p = buffer)
                status = Native.NtQuerySystemInformation(Native.SystemHandleInformationEx, p, buffer.Length, out returned);
            // This status is treated as "buffer too small". The next try uses the larger of
            // returned + 1 MiB or double the size, for example 4 MiB then 8 MiB. After 8 such
            // tries the method returns an empty list.
            if (status == unchecked((int)0xC0000004))
            {
                buffer = new byte[System.Math.Max(returned + 1024 * 1024, buffer.Length * 2)];
                continue;
            }
            if (status < 0) return items;

            fixed (byte* p = buffer)
            {
                // Duplicating needs a handle to the target. If OpenProcess fails, the handles are
                // still listed with no name and "Type N" as the type.
                var proc = Native.OpenProcess(Native.ProcessDupHandle, false, pid);
                try
                {
                    // Layout: the count is at offset 0 and entries start at offset 16, 40 bytes
                    // each. Owner PID is at +8, handle value at +16, access mask at +24 and type
                    // index at +30. Output stops at 4000 handles.
                    var count = *(long*)p;
                    var names = new byte[4096];
                    var typeNames = new Dictionary<ushort, string>();
                    for (var i = 0L; i < count && items.Count < 4000; i++)
                    {
                        var entry = p + 16 + i * 40; // SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX
                        // Only the low 32 bits of the owner PID are compared.
                        if ((int)*(long*)(entry + 8) != pid) continue;
                        var handleValue = *(nint*)(entry + 16);
                        var access = *(uint*)(entry + 24);
                        var typeIndex = *(ushort*)(entry + 30);
                        typeNames.TryGetValue(typeIndex, out var typeName);
                        var name = "";
                        if (proc != 0 && Native.DuplicateHandle(proc, handleValue, Native.GetCurrentProcess(), out var dup, 0, false, Native.DuplicateSameAccess))
                        {
                            // The first successfully duplicated handle of each type index fixes
                            // its cached name, even "" after a failed query. Earlier rows of that
                            // index keep "Type N".
                            if (typeName == null) typeNames[typeIndex] = typeName = ObjectText(dup, 2, names);
                            // File handles with one of these five access masks are listed without
                            // a name query.
                            var skipName = typeName == "File" && (access == 0x0012019F || access == 0x001A019F || access == 0x00120089 || access == 0x00100000 || access == 0x00120189);
                            if (!skipName) name = ObjectText(dup, 1, names);
                            Native.CloseHandle(dup);
                        }
                        items.Add(new HandleItem(typeName ?? "Type " + typeIndex, name, "0x" + handleValue.ToString("X"), "0x" + access.ToString("X8")));
                    }
                }
                finally
                {
                    if (proc != 0) Native.CloseHandle(proc);
                }
            }
            // Sorted by type, then name, using the default string comparer.
            return items.OrderBy(h => h.Type).ThenBy(h => h.Name).ToList();
        }
        return items;
    }

    public static unsafe List<ServiceItem> Services(int pid)
    {
        var items = new List<ServiceItem>();
        // Only enumeration rights on the local service manager are requested.
        var scm = Native.OpenSCManagerW(null, null, Native.ScManagerEnumerateService);
        if (scm == 0) return items;
        try
        {
            int resume = 0, needed = 0, count = 0;
            // Probe the required buffer size.
            Native.EnumServicesStatusExW(scm, 0, Native.ServiceWin32,
                Native.ServiceStateAll, null, 0, out needed, out count, ref resume, null);
            // The first call, with a null buffer, only reports the needed byte count. The 4 KiB
            // extra allows for growth before the second call; if the list grew more, that call
            // fails and an empty list is returned.
            if (needed <= 0) return items;
            var buffer = new byte[needed + 4 * 1024];
            fixed (byte* p = buffer)
            {
                // Resume is reset so the real enumeration starts from the first service.
                resume = 0;
                if (!Native.EnumServicesStatusExW(scm, 0, Native.ServiceWin32, Native.ServiceStateAll,
                        p, buffer.Length, out needed, out count, ref resume, null))
                    return items;
                for (var i = 0; i < count; i++)
                {
                    // Each record is 56 bytes: name pointer at +0, display name pointer at +8,
                    // current state at +20 and process ID at +44. The string pointers are read
                    // while the buffer is still pinned.
                    var entry = p + i * 56; // sizeof(ENUM_SERVICE_STATUS_PROCESSW)
                    var servicePid = *(int*)(entry + 44);
                    if (servicePid != pid) continue;
                    var name = new string((char*)*(nint*)(entry + 0));
                    var display = new string((char*)*(nint*)(entry + 8));
                    // Any state other than these three, such as start or stop pending, shows as
                    // "Pending".
                    var state = *(uint*)(entry + 20) switch
                    {
                        Native.ServiceRunning => "Running",
                        Native.ServiceStopped => "Stopped",
                        Native.ServicePaused => "Paused",
                        _ => "Pending"
                    };
                    items.Add(new ServiceItem(name, display, state));
                }
            }
        }
        finally
        {
            Native.CloseServiceHandle(scm);
        }
        return items;
    }

    public static unsafe List<Pair> Statistics(int pid)
    {
        var items = new List<Pair>();
        try
        {
            using var process = Process.GetProcessById(pid);
            // The format shows 1 day, 2 h, 3 min and 4 s as "1.02:03:04".
            items.Add(new Pair("CPU: total time", process.TotalProcessorTime.ToString(@"d\.hh\:mm\:ss")));
            items.Add(new Pair("CPU: kernel time", process.PrivilegedProcessorTime.ToString(@"d\.hh\:mm\:ss")));
            items.Add(new Pair("CPU: user time", process.UserProcessorTime.ToString(@"d\.hh\:mm\:ss")));
            items.Add(new Pair("CPU: base priority", process.BasePriority.ToString()));
            items.Add(new Pair("Memory: private bytes", Format.Bytes(process.PrivateMemorySize64)));
            items.Add(new Pair("Memory: working set", Format.Bytes(process.WorkingSet64)));
            items.Add(new Pair("Memory: peak working set", Format.Bytes(process.PeakWorkingSet64)));
            items.Add(new Pair("Memory: virtual size", Format.Bytes(process.VirtualMemorySize64)));
            items.Add(new Pair("Memory: peak virtual size", Format.Bytes(process.PeakVirtualMemorySize64)));
            items.Add(new Pair("Memory: paged pool", Format.Bytes(process.PagedSystemMemorySize64)));
            items.Add(new Pair("Memory: non-paged pool", Format.Bytes(process.NonpagedSystemMemorySize64)));
            items.Add(new Pair("Memory: peak page file", Format.Bytes(process.PeakPagedMemorySize64)));
            items.Add(new Pair("Other: handles", process.HandleCount.ToString()));
            items.Add(new Pair("Other: threads", process.Threads.Count.ToString()));
            // IO_COUNTERS holds three operation counts followed by three byte counts, each in
            // read, write, other order, so [0] pairs with [3].
            ulong* io = stackalloc ulong[6]; // IO_COUNTERS
            if (Native.GetProcessIoCounters(process.Handle, io))
            {
                items.Add(new Pair("I/O: reads", io[0].ToString("N0")));
                items.Add(new Pair("I/O: read bytes", Format.Bytes((long)io[3])));
                items.Add(new Pair("I/O: writes", io[1].ToString("N0")));
                items.Add(new Pair("I/O: write bytes", Format.Bytes((long)io[4])));
                items.Add(new Pair("I/O: other", io[2].ToString("N0")));
                items.Add(new Pair("I/O: other bytes", Format.Bytes((long)io[5])));
            }
        }
        catch
        {
        }
        // The empty catch turns any failure, such as an exited process or denied access, into the
        // rows added before it.
        return items;
    }
}
