/*
 * Host-side contracts: an extended mod host with versioned save data and named events, plus a
 * setting read as typed values.
 */
using System;

namespace RenriMex.NativeKit
{
    internal enum GamePatchKind { Method, Getter, Setter, Constructor }

    public interface IModHost2 : IModHost
    {
        /// <summary>
        /// Each key pairs a current version with a save callback returning a string and a load
        /// callback.
        /// </summary>
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);
        void Subscribe(string eventName, Action<object> handler);
        void Emit(string eventName, object data = null);
    }

    public interface ISetting
    {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }
}
