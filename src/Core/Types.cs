/*
 * The small value types shared by the views and the engine: the threat flags and severity levels
 * the rows compute, the key/value pair the detail grids show, and the process and connection
 * samples that Engine reads and MainWindow merges into rows.
 */
namespace InspectProcess.Core;

/// <summary>
/// One bit per detection kind, so a process can carry several at once.
/// </summary>
[System.Flags]
public enum Threat
{
    None = 0,
    Hidden = 1,
    R77 = 2,
    Hollowed = 4,
    InjectedPe = 8,
    UnbackedThread = 16,
    Rwx = 32
}

/// <summary>
/// Rising order, so a descending sort puts High first.
/// </summary>
public enum Severity { Info, Low, High }

public sealed record Pair(string Key, string Value);

/// <summary>
/// One process of a snapshot. CpuTime is kernel plus user time in 100-ns units; Read, Write and
/// Other are the I/O byte counters.
/// </summary>
public sealed class ProcSample
{
    public int Pid, ParentPid, Threads, Handles;
    public string Name;
    public long PrivateBytes, CpuTime, Read, Write, Other, CreateTime;
}

/// <summary>
/// One connection. Local and Remote are "address:port" display text; the numeric fields keep the
/// table's values, addresses in network byte order.
/// </summary>
public sealed class NetSample
{
    public string Protocol, Local, Remote, State;
    public int Pid;
    public uint LocalAddress, LocalPort, RemoteAddress, RemotePort;
}
