using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace AshCombatCore;

/// <summary>
/// Existence checks for the dev trigger files, called every poll. Each path is
/// probed on disk at most twice per second: a miss is cached for
/// <see cref="MissingS"/> seconds. A present file is never cached, so a real
/// request is never held back by a stale miss.
/// </summary>
internal static class DevFiles
{
    internal const double MissingS = 0.5;

    private static readonly Dictionary<string, long> MissingAt = new();

    internal static bool Exists(string path)
    {
        long now = Stopwatch.GetTimestamp();
        lock (MissingAt)
            if (MissingAt.TryGetValue(path, out long since)
                && now - since < MissingS * Stopwatch.Frequency)
                return false;
        bool present = File.Exists(path);
        lock (MissingAt)
        {
            if (present) MissingAt.Remove(path); else MissingAt[path] = now;
        }
        return present;
    }
}
