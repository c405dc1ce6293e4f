/*
 * Reads the system-wide process list and connection tables, loads a process's display details, and
 * carries out every action the menus offer on a process or a connection. Each action opens the
 * process with the one right it needs through With, which closes the handle again; a failed open
 * or call gives false, never an exception.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace InspectProcess.Core;

public static unsafe class Engine
{
    static readonly string[] TcpStates = { "", "Closed", "Listen", "SynSent", "SynReceived", "Established",
        "FinWait1", "FinWait2", "CloseWait", "Closing", "LastAck", "TimeWait", "DeleteTcb" };

    /// <summary>
    /// Opens the process with the given right, runs the action on the handle and closes it. A
    /// failed open or a thrown exception gives false.
    /// </summary>
    static bool With(int pid, uint access, System.Func<nint, bool> action)
    {
        var process = Native.OpenProcess(access, false, pid);
        if (process == 0) return false;
        try { return action(process); }
        catch { return false; }
        finally { Native.CloseHandle(process); }
    }

    /// <summary>
    /// Walks the system process list (information class 5). Offsets follow the x64 record: next
    /// entry at 0, thread count at 4, creation, user and kernel time at 0x20, 0x28 and 0x30, the
    /// image name at 0x38, PID and parent PID at 0x50 and 0x58, handle count at 0x60, private
    /// bytes at 0xC8 and the read, write and other transfer counts from 0xE8.
    /// </summary>
    public static List<ProcSample> Snapshot()
    {
        var list = new List<ProcSample>();
        var buffer = new byte[1024 * 1024];
        for (var attempt = 0; attempt < 8; attempt++)
        {
            fixed (byte* p = buffer)
            {
                var status = Native.NtQuerySystemInformation(5, p, buffer.Length, out var returned);
                // Too small: retry with room for processes started in between.
                if (status == unchecked((int)0xC0000004))
                {
                    buffer = new byte[System.Math.Max(returned + 64 * 1024, buffer.Length * 2)];
                    continue;
                }
                if (status < 0) return list;
                for (var entry = p; ; )
                {
                    var name = (Native.UnicodeString*)(entry + 0x38);
                    list.Add(new ProcSample
                    {
                        Pid = (int)*(nint*)(entry + 0x50),
                        ParentPid = (int)*(nint*)(entry + 0x58),
                        Threads = *(int*)(entry + 4),
                        Handles = *(int*)(entry + 0x60),
                        Name = name->Buffer != 0 ? new string((char*)name->Buffer, 0, name->Length / 2) : "System Idle Process",
                        CreateTime = *(long*)(entry + 0x20),
                        CpuTime = *(long*)(entry + 0x28) + *(long*)(entry + 0x30),
                        PrivateBytes = *(long*)(entry + 0xC8),
                        Read = *(long*)(entry + 0xE8),
                        Write = *(long*)(entry + 0xF0),
                        Other = *(long*)(entry + 0xF8)
                    });
                    var next = *(uint*)entry;
                    if (next == 0) break;
                    entry += next;
                }
                return list;
            }
        }
        return list;
    }

    /// <summary>
    /// The IPv4 TCP and UDP tables with their owning PIDs (table classes 5 and 1). Addresses and
    /// ports are kept as the table holds them, in network byte order, so CloseConnection can hand
    /// them back.
    /// </summary>
    public static List<NetSample> Connections()
    {
        var list = new List<NetSample>();
        foreach (var tcp in new[] { true, false })
        {
            var size = 0;
            if (tcp) Native.GetExtendedTcpTable(null, ref size, true, 2, 5, 0);
            else Native.GetExtendedUdpTable(null, ref size, true, 2, 1, 0);
            if (size <= 0) continue;
            // Extra room for rows added between the two calls.
            var buffer = new byte[size + 4096];
            size = buffer.Length;
            fixed (byte* p = buffer)
            {
                if ((tcp ? Native.GetExtendedTcpTable(p, ref size, true, 2, 5, 0) : Native.GetExtendedUdpTable(p, ref size, true, 2, 1, 0)) != 0)
                    continue;
                var count = *(int*)p;
                // TCP rows are state, local address, local port, remote address, remote port and
                // PID; UDP rows are local address, local port and PID.
                var row = (uint*)(p + 4);
                for (var i = 0; i < count; i++, row += tcp ? 6 : 3)
                    list.Add(tcp
                        ? new NetSample { Protocol = "TCP", State = row[0] < TcpStates.Length ? TcpStates[row[0]] : row[0].ToString(),
                            LocalAddress = row[1], LocalPort = row[2], RemoteAddress = row[3], RemotePort = row[4], Pid = (int)row[5],
                            Local = Endpoint(row[1], row[2]), Remote = Endpoint(row[3], row[4]) }
                        : new NetSample { Protocol = "UDP", State = "", LocalAddress = row[0], LocalPort = row[1], Pid = (int)row[2],
                            Local = Endpoint(row[0], row[1]), Remote = "" });
            }
        }
        return list;
    }

    /// <summary>
    /// The port's two bytes are swapped from network order, so 0x5000 gives 80.
    /// </summary>
    static string Endpoint(uint address, uint port)
        => new IPAddress(address) + ":" + (((port & 0xFF) << 8) | ((port >> 8) & 0xFF));

    /// <summary>
    /// Fills path, command line, user, description and a frozen small icon; each part that fails
    /// stays null.
    /// </summary>
    public static void LoadDetails(ProcRow row)
    {
        With(row.Pid, Native.ProcessQueryLimited, process =>
        {
            row.Path = Native.ImagePath(process, false);
            row.CommandLine = Native.CommandLine(process);
            row.User = Native.UserName(process);
            return true;
        });
        if (row.Path == null) return;
        try { row.Description = FileVersionInfo.GetVersionInfo(row.Path).FileDescription; } catch { }
        var info = new Native.ShFileInfo();
        // SHGFI_ICON | SHGFI_SMALLICON
        if (Native.SHGetFileInfoW(row.Path, 0, ref info, sizeof(Native.ShFileInfo), 0x101) == 0 || info.Icon == 0) return;
        try
        {
            var icon = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            icon.Freeze();
            row.Icon = icon;
        }
        catch { }
        finally { Native.DestroyIcon(info.Icon); }
    }

    public static bool Kill(int pid) => With(pid, Native.ProcessTerminate, process => Native.TerminateProcess(process, 1));

    /// <summary>
    /// Children are killed before their parent, found through the snapshot's parent links; a PID
    /// already visited is skipped, so a parent loop ends.
    /// </summary>
    public static bool KillTree(int pid, List<ProcSample> snapshot) => Tree(pid, snapshot, new HashSet<int>(), Kill);

    public static bool Suspend(int pid, bool suspend) => With(pid, Native.ProcessSuspendResume,
        process => (suspend ? Native.NtSuspendProcess(process) : Native.NtResumeProcess(process)) >= 0);

    public static bool SuspendTree(int pid, bool suspend, List<ProcSample> snapshot)
        => Tree(pid, snapshot, new HashSet<int>(), p => Suspend(p, suspend));

    /// <summary>
    /// Applies the action to every descendant first, then to the process itself; true only when
    /// every call succeeded.
    /// </summary>
    static bool Tree(int pid, List<ProcSample> snapshot, HashSet<int> seen, System.Func<int, bool> action)
    {
        if (!seen.Add(pid)) return true;
        var ok = true;
        foreach (var child in snapshot)
            if (child.ParentPid == pid && child.Pid != pid && pid != 0) ok &= Tree(child.Pid, snapshot, seen, action);
        return action(pid) & ok;
    }

    /// <summary>
    /// Terminates the process and starts its image again with the arguments that followed the
    /// program name in its command line, quoted or not.
    /// </summary>
    public static bool Restart(ProcRow row)
    {
        if (row.Path == null || !Kill(row.Pid)) return false;
        var command = (row.CommandLine ?? "").TrimStart();
        var end = command.StartsWith('"') ? command.IndexOf('"', 1) : command.IndexOf(' ');
        var arguments = end < 0 ? "" : command[(end + 1)..].Trim();
        try
        {
            Process.Start(new ProcessStartInfo(row.Path, arguments) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(row.Path) })?.Dispose();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes a full-memory dump (type 2) or a minidump with handle data (type 4); a failed dump
    /// leaves no file behind.
    /// </summary>
    public static bool CreateDump(int pid, string file, bool full)
    {
        bool ok;
        try
        {
            using (var stream = File.Create(file))
                ok = With(pid, Native.ProcessQueryInformation | Native.ProcessVmRead | Native.ProcessDupHandle, process =>
                    Native.MiniDumpWriteDump(process, pid, stream.SafeFileHandle.DangerousGetHandle(), full ? 2 | 4 : 4, 0, 0, 0));
            if (!ok) File.Delete(file);
        }
        catch { return false; }
        return ok;
    }

    public static bool GetAffinity(int pid, out ulong mask, out ulong system)
    {
        nuint processMask = 0, systemMask = 0;
        var ok = With(pid, Native.ProcessQueryLimited, process => Native.GetProcessAffinityMask(process, out processMask, out systemMask));
        mask = processMask; system = systemMask;
        return ok;
    }

    public static bool SetAffinity(int pid, ulong mask) => With(pid, Native.ProcessSetInformation, process => Native.SetProcessAffinityMask(process, (nuint)mask));

    public static bool SetBoost(int pid, bool on) => With(pid, Native.ProcessSetInformation, process => Native.SetProcessPriorityBoost(process, !on));

    /// <summary>
    /// Efficiency mode is execution-speed power throttling (information class 4) together with the
    /// idle priority class; turning it off restores normal priority.
    /// </summary>
    public static bool SetEfficiency(int pid, bool on) => With(pid, Native.ProcessSetInformation, process =>
    {
        var state = new Native.PowerThrottlingState { Version = 1, ControlMask = 1, StateMask = on ? 1u : 0u };
        return Native.SetProcessInformation(process, 4, &state, sizeof(Native.PowerThrottlingState))
            && Native.SetPriorityClass(process, on ? 0x40u : 0x20u);
    });

    /// <summary>I/O priority 0 (very low) to 3 (high), information class 33.</summary>
    public static bool SetIoPriority(int pid, int priority) => SetInformation(pid, 33, priority);

    /// <summary>Memory page priority 1 (very low) to 5 (normal), information class 39.</summary>
    public static bool SetPagePriority(int pid, int priority) => SetInformation(pid, 39, priority);

    static bool SetInformation(int pid, int infoClass, int value) => With(pid, Native.ProcessSetInformation, process =>
    {
        var copy = value;
        return Native.NtSetInformationProcess(process, infoClass, &copy, sizeof(int)) >= 0;
    });

    public static bool TrimWorkingSet(int pid) => With(pid, Native.ProcessQueryLimited | Native.ProcessSetQuota, Native.EmptyWorkingSet);

    public static bool SetPriority(int pid, uint priorityClass) => With(pid, Native.ProcessSetInformation, process => Native.SetPriorityClass(process, priorityClass));

    /// <summary>
    /// Sets the row's TCP entry to the delete state (12), which the stack accepts only for
    /// established IPv4 connections and only from an administrator.
    /// </summary>
    public static bool CloseConnection(NetRow connection)
    {
        if (connection.Protocol != "TCP" || connection.State != "Established") return false;
        var row = stackalloc uint[] { 12, connection.LocalAddress, connection.LocalPort, connection.RemoteAddress, connection.RemotePort };
        return Native.SetTcpEntry(row) == 0;
    }

    /// <summary>
    /// Adds an inbound and an outbound Windows Firewall rule through netsh; true when both were
    /// added.
    /// </summary>
    public static bool BlockAddress(string address)
    {
        foreach (var direction in new[] { "in", "out" })
        {
            try
            {
                using var netsh = Process.Start(new ProcessStartInfo("netsh",
                    $"advfirewall firewall add rule name=\"InspectProcess block {address}\" dir={direction} action=block remoteip={address}")
                    { UseShellExecute = false, CreateNoWindow = true });
                netsh.WaitForExit();
                if (netsh.ExitCode != 0) return false;
            }
            catch { return false; }
        }
        return true;
    }

    /// <summary>
    /// The file's SHA-256 as lower-case hex, or null when it cannot be read.
    /// </summary>
    public static string Sha256(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return System.Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch { return null; }
    }
}
