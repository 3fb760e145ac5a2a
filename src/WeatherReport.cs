/*
 * Reads a weather dictionary published by another mod through a function stored under a shared key
 * in the app domain's data, and caches the result for half a second. Severe and Sight pull single
 * values out of that dictionary with fallbacks, so callers get a usable value even when no weather
 * source is present.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace AshCombatCore;

/// The shared weather reader — the weather capability looked up in the native mods' capability
/// registry in the app domain. No typed reference to the weather mod's types: the entry is a
/// function returning a dictionary of values.
internal static class WeatherReport
{
    private static IDictionary<string, object> _last;
    private static long _readAt;
    private static bool _read;

    /// Rereads the registry at most every 500 ms; null when nothing could be read.
    public static IDictionary<string, object> Now()
    {
        long t = Environment.TickCount64;
        // _read forces a real read on the first call. After that, a result, null included, is
        // reused for 500 ms: read at 1000, reused at 1400, reread at 1500.
        if (_read && t - _readAt < 500) return _last;
        _read = true;
        _readAt = t;
        try { _last = ReadRegistry(); }
        catch { _last = null; }
        return _last;
    }

    /// The severe value as written, or empty when missing or not a string.
    public static string Severe(IDictionary<string, object> r)
    {
        if (r != null && r.TryGetValue("Severe", out object o) && o is string s) return s;
        return "";
    }

    /// Sight clamped into 0..1; missing, unreadable or NaN reads as 1 (sight untouched).
    /// Converted with the invariant culture, independent of the thread's culture.
    public static double Sight(IDictionary<string, object> r)
    {
        if (r == null || !r.TryGetValue("Sight", out object o) || o == null) return 1.0;
        try
        {
            double v = Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture);
            if (double.IsNaN(v)) return 1.0;
            // Example: 1.7 reads as 1, -2 as 0, and the string "0.4" as 0.4.
            return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
        }
        catch { return 1.0; }
    }

    // The capability registry's exact spelling, shared with the weather mod.
    public const string RegistryKey = RenriMex.NativeKit.Shared.RegistryKey;
    public const string CapabilityKey = "renrimex.world/weather@1";

    public static IDictionary<string, object> ReadRegistry()
    {
        if (!(AppDomain.CurrentDomain.GetData(RegistryKey) is IDictionary reg)) return null;
        Func<object> call = null;
        // Only the lookup runs under the dictionary's lock; the function itself is called after
        // the lock is released. An entry that is not a Func<object> reads as null.
        lock (reg) call = reg.Contains(CapabilityKey) ? reg[CapabilityKey] as Func<object> : null;
        return (call != null ? call() : null) as IDictionary<string, object>;
    }
}
