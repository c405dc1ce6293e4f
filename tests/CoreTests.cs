/*
 * Tests for the parts of InspectProcess.Core that run without WPF: file hashing, the country
 * lookup, the guard's rule matching, byte formatting and guard log severity.
 */
using System.Net;
using InspectProcess.Core;
using Xunit;

namespace InspectProcess.Tests;

public class CoreTests
{
    /// <summary>The address as the TCP table holds it, in network byte order.</summary>
    static uint Address(string text) => BitConverter.ToUInt32(IPAddress.Parse(text).GetAddressBytes());

    [Fact]
    public void Sha256HashesAFileAndGivesNullForAMissingOne()
    {
        // GetTempFileName creates the file. It is deleted after the first hash, so the second call
        // reads a missing file.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "abc");
        // File.WriteAllText writes UTF-8 without a byte-order mark, so the hash covers exactly the
        // three bytes of "abc".
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Engine.Sha256(file));
        File.Delete(file);
        Assert.Null(Engine.Sha256(file));
    }

    [Fact]
    public void GeoIpFindsTheCountryOfPublicAndLocalAddresses()
    {
        // These expectations need geoip.csv beside the test binaries. Without it, Load fails
        // silently and every public lookup gives null.
        GeoIp.Load();
        Assert.Equal("US", GeoIp.Lookup(Address("8.8.8.8")));
        Assert.Equal("JP", GeoIp.Lookup(Address("133.255.255.255")));
        Assert.Equal("LOCAL", GeoIp.Lookup(Address("192.168.1.20")));
        Assert.Equal("LOCAL", GeoIp.Lookup(Address("172.31.0.1")));
        Assert.Null(GeoIp.Lookup(Address("172.32.0.1")));
        Assert.Null(GeoIp.Lookup(Address("8.8.9.1")));
        Assert.Equal("United States", GeoIp.CountryName("US"));
        Assert.Equal("Local network", GeoIp.CountryName("LOCAL"));
        Assert.Null(GeoIp.CountryName(null));
    }

    [Fact]
    public void GuardMatchesEnabledRulesUnlessTheParentIsExcluded()
    {
        const string cradle = "powershell.exe -nop -c \"IEX (New-Object Net.WebClient).DownloadString('http://x/a')\"";
        Assert.Equal("PowerShell download cradle", Guard.Match(cradle, "explorer.exe")?.Name);
        Assert.Equal("Encoded PowerShell", Guard.Match("powershell -NoProfile -enc SQBFAFgAIAAoAE4AZQB3AC0A", "cmd.exe")?.Name);
        // -ExecutionPolicy is not taken for -e, because the pattern needs whitespace right after
        // the e, c or n option.
        Assert.Null(Guard.Match("powershell -ExecutionPolicy Bypass -File build.ps1", "cmd.exe"));
        Assert.Null(Guard.Match("notepad.exe C:\\notes.txt", "explorer.exe"));

        var rule = Guard.Rules.Single(r => r.Name == "Shadow copy deletion");
        // Rules is shared static state, so the finally block re-enables the rule for later tests.
        rule.Enabled = false;
        try { Assert.Null(Guard.Match("vssadmin.exe delete shadows /all /quiet", "cmd.exe")); }
        finally { rule.Enabled = true; }
        Assert.NotNull(Guard.Match("vssadmin.exe delete shadows /all /quiet", "cmd.exe"));

        // The list mixes separators and case. TrimEntries and the case-insensitive compare still
        // match explorer.exe.
        Guard.ExcludedParents = "svchost.exe;\nEXPLORER.EXE, wmiprvse.exe";
        try
        {
            Assert.Null(Guard.Match(cradle, "explorer.exe"));
            Assert.NotNull(Guard.Match(cradle, "winword.exe"));
        }
        finally { Guard.ExcludedParents = ""; }
    }

    [Fact]
    public void BytesPicksTheUnitByPowersOf1024()
    {
        // The asserts pin the decimals per unit: zero gives empty text, bytes have none, kB and MB
        // have one, GB has two.
        Assert.Equal("", Format.Bytes(0));
        Assert.Equal("1023 B", Format.Bytes(1023));
        Assert.Equal("1.5 kB", Format.Bytes(1536));
        Assert.Equal("1.0 MB", Format.Bytes(1024 * 1024));
        Assert.Equal("3.00 GB", Format.Bytes(3221225472));
    }

    [Fact]
    public void OnlyABlockedGuardEntryIsHigh()
    {
        Assert.Equal(Severity.High, new GuardEntry { Action = "Blocked" }.Severity);
        // The Action check is case-sensitive, so "blocked" is Low, not High.
        Assert.Equal(Severity.Low, new GuardEntry { Action = "blocked" }.Severity);
        Assert.Equal("FAILED", new GuardEntry { Action = "Failed" }.SeverityText);
    }
}
