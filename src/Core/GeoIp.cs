/*
 * Maps a connection's remote IPv4 address to a country through the range file geoip.csv beside the
 * program: one range a line, "first address,last address,code,name". Load sorts the ranges once;
 * Lookup answers by binary search, CountryName from the same file, and RequestFlag hands out the
 * flag picture flags/<code>.png when one is there. The WPF image work stays in Flags, so the
 * lookup members load without WPF.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InspectProcess.Core;

public static class GeoIp
{
    /// <summary>
    /// Range starts and ends in host byte order with their codes, sorted by start; null until Load
    /// has run.
    /// </summary>
    static uint[] _starts, _ends;
    static string[] _codes;
    static Dictionary<string, string> _names = new();

    public static void Load()
    {
        try
        {
            var ranges = new List<(uint Start, uint End, string Code)>();
            var names = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(Path.Combine(System.AppContext.BaseDirectory, "geoip.csv")))
            {
                var parts = line.Split(',', 4);
                if (parts.Length < 4 || !IPAddress.TryParse(parts[0].Trim(), out var first) || !IPAddress.TryParse(parts[1].Trim(), out var last)) continue;
                ranges.Add((HostOrder(first), HostOrder(last), parts[2].Trim()));
                names[parts[2].Trim()] = parts[3].Trim();
            }
            ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
            _names = names;
            _ends = ranges.Select(r => r.End).ToArray();
            _codes = ranges.Select(r => r.Code).ToArray();
            _starts = ranges.Select(r => r.Start).ToArray();
        }
        catch { }
    }

    static uint HostOrder(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 ? (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]) : 0;
    }

    /// <summary>
    /// The address is in network byte order, as the TCP table holds it. Loopback, private and
    /// link-local ranges give "LOCAL"; otherwise the code of the range holding the address, or null.
    /// </summary>
    public static string Lookup(uint address)
    {
        var host = (uint)IPAddress.NetworkToHostOrder((int)address);
        if (host >> 24 == 127 || host >> 24 == 10 || host >> 20 == 0xAC1 || host >> 16 == 0xC0A8 || host >> 16 == 0xA9FE) return "LOCAL";
        var starts = _starts;
        if (starts == null) return null;
        var index = System.Array.BinarySearch(starts, host);
        // A miss gives the complement of the next larger start, so the range before it is tried.
        if (index < 0) index = ~index - 1;
        return index >= 0 && host <= _ends[index] ? _codes[index] : null;
    }

    public static string CountryName(string code)
        => code == null ? null : code == "LOCAL" ? "Local network" : _names.GetValueOrDefault(code);

    /// <summary>
    /// Loads the code's flag once and hands it to the callback on the UI thread; no file, no call.
    /// </summary>
    public static void RequestFlag(string code, System.Action<ImageSource> callback) => Flags.Request(code, callback);

    static class Flags
    {
        static readonly ConcurrentDictionary<string, ImageSource> Cache = new();

        public static void Request(string code, System.Action<ImageSource> callback)
        {
            var image = Cache.GetOrAdd(code, c =>
            {
                var file = Path.Combine(System.AppContext.BaseDirectory, "flags", c + ".png");
                if (!File.Exists(file)) return null;
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new System.Uri(file);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch { return null; }
            });
            if (image != null) Application.Current.Dispatcher.BeginInvoke(callback, image);
        }
    }
}
