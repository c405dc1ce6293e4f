/*
 * The process-start guard: a background loop diffs the process list, reads each new process's
 * command line and checks it against a fixed set of rules for common living-off-the-land abuse.
 * A match whose parent is not excluded is reported through Hit, after the process is killed when
 * BlockMode is on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace InspectProcess.Core;

public static class Guard
{
    /// <summary>
    /// Each pattern is a case-insensitive regular expression on the whole command line.
    /// </summary>
    public static readonly List<GuardRule> Rules = new()
    {
        new GuardRule { Name = "Encoded PowerShell", Pattern = @"(powershell|pwsh).*\s[-/]e(c|n\w*)?\s+[a-z0-9+/=]{16,}", Enabled = true },
        new GuardRule { Name = "PowerShell download cradle", Pattern = @"(powershell|pwsh).*(net\.webclient|downloadstring|downloadfile|invoke-webrequest|invoke-restmethod|\biwr\b|\birm\b)", Enabled = true },
        new GuardRule { Name = "certutil download", Pattern = @"certutil.*[-/](urlcache|verifyctl)", Enabled = true },
        new GuardRule { Name = "mshta or rundll32 script", Pattern = @"(mshta|rundll32).*(javascript:|vbscript:|runhtmlapplication)|mshta(\.exe)?""?\s+""?https?://", Enabled = true },
        new GuardRule { Name = "regsvr32 remote scriptlet", Pattern = @"regsvr32.*[-/]i:\s*""?(https?://|\\\\)", Enabled = true },
        new GuardRule { Name = "bitsadmin transfer", Pattern = @"bitsadmin.*[-/](transfer|addfile)", Enabled = true },
        new GuardRule { Name = "Shadow copy deletion", Pattern = @"vssadmin.*delete\s+shadows|wmic.*shadowcopy.*delete|wbadmin.*delete\s+catalog", Enabled = true },
    };

    public static event System.Action<GuardEntry> Hit;
    public static volatile bool Enabled, BlockMode;
    /// <summary>Parent image names, separated by commas, semicolons or new lines.</summary>
    public static string ExcludedParents = "";

    /// <summary>
    /// The first enabled rule that catches the command line, or null when none does or the parent
    /// is excluded (compared without case).
    /// </summary>
    public static GuardRule Match(string commandLine, string parentName)
    {
        if (string.IsNullOrEmpty(commandLine)) return null;
        if (parentName != null && ExcludedParents.Split(new[] { ',', ';', '\r', '\n' }, System.StringSplitOptions.TrimEntries)
                .Contains(parentName, System.StringComparer.OrdinalIgnoreCase)) return null;
        return Rules.FirstOrDefault(r => r.Enabled && Regex.IsMatch(commandLine, r.Pattern, RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Starts the watch loop on a background thread. Processes already running when the guard is
    /// enabled are never checked; only those that appear between two passes are.
    /// </summary>
    public static void Start() => new Thread(Watch) { IsBackground = true, Name = "Guard" }.Start();

    static void Watch()
    {
        var known = new HashSet<(int, long)>();
        var first = true;
        while (true)
        {
            var snapshot = Engine.Snapshot();
            var names = snapshot.GroupBy(s => s.Pid).ToDictionary(g => g.Key, g => g.First().Name);
            foreach (var sample in snapshot)
            {
                if (!known.Add((sample.Pid, sample.CreateTime)) || first || !Enabled) continue;
                string commandLine = null;
                var process = Native.OpenProcess(Native.ProcessQueryLimited, false, sample.Pid);
                if (process != 0) { commandLine = Native.CommandLine(process); Native.CloseHandle(process); }
                if (Match(commandLine, names.GetValueOrDefault(sample.ParentPid)) is not { } rule) continue;
                var action = !BlockMode ? "Logged" : Engine.Kill(sample.Pid) ? "Blocked" : "Failed";
                Hit?.Invoke(new GuardEntry { Time = System.DateTime.Now.ToString("HH:mm:ss"), Pid = sample.Pid, Image = sample.Name, Rule = rule.Name, CommandLine = commandLine, Action = action });
            }
            known.IntersectWith(snapshot.Select(s => (s.Pid, s.CreateTime)));
            first = false;
            Thread.Sleep(250);
        }
    }
}
