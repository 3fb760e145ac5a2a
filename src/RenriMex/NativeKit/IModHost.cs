/*
 * What a native mod asks of the host it runs in: the route it was started through, per-frame
 * passes, passes on a cadence of frames, dev menu commands and capability lookups. IModHost2
 * (NativeKit.cs) adds save data and events.
 */
using System;

namespace RenriMex.NativeKit
{
    public interface IModHost
    {
        /// <summary>How the mod was started, e.g. "game mod loader"; used in log lines.</summary>
        string Route { get; }

        /// <summary>Runs the pass once every frame, in the order passes were given.</summary>
        void OnGameTick(Action pass);

        /// <summary>Runs the action once every <paramref name="frames"/> frames.</summary>
        void ScheduleEvery(int frames, Action action);

        /// <summary>Puts a command under the heading in the game's dev menu.</summary>
        void AddDevCommand(string heading, string label, Action run);

        /// <summary>The capability another mod published as owner/name@version, when it is there and a T.</summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    /// <summary>Handed to a save data loader; nothing in the mod registers save data yet.</summary>
    public class SaveLoad { }
}
