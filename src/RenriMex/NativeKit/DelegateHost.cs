/*
 * The host a native mod gets from a mod loader that hands in a dictionary of plain delegates, one
 * per host member under the member's own name: "Route" (string), "OnGameTick" (Action<Action>),
 * "ScheduleEvery" (Action<int, Action>), "AddDevCommand" (Action<string, string, Action>),
 * "TryQuery" (Func<string, string, int, object>), "Subscribe" (Action<string, Action<object>>),
 * "Emit" (Action<string, object>) and "RegisterSaveData"
 * (Action<string, int, Func<string>, Action<SaveLoad>>). A member the spec lacks, or gives in
 * another shape, does nothing and TryQuery answers false; the constructor logs which ones. A
 * missing Route reads "mod loader".
 */
using System;

namespace RenriMex.NativeKit
{
    public sealed class DelegateHost : IModHost2
    {
        readonly Action<Action> _onGameTick;
        readonly Action<int, Action> _scheduleEvery;
        readonly Action<string, string, Action> _addDevCommand;
        readonly Func<string, string, int, object> _tryQuery;
        readonly Action<string, Action<object>> _subscribe;
        readonly Action<string, object> _emit;
        readonly Action<string, int, Func<string>, Action<SaveLoad>> _registerSaveData;

        public DelegateHost(Dictionary<string, object> spec, Action<string> log)
        {
            spec = spec ?? new Dictionary<string, object>();
            var missing = new List<string>();
            T Get<T>(string name) where T : class
            {
                T member = spec.TryGetValue(name, out object v) ? v as T : null;
                if (member == null) missing.Add(name);
                return member;
            }
            Route = spec.TryGetValue("Route", out object route) && route is string r ? r : "mod loader";
            _onGameTick = Get<Action<Action>>("OnGameTick");
            _scheduleEvery = Get<Action<int, Action>>("ScheduleEvery");
            _addDevCommand = Get<Action<string, string, Action>>("AddDevCommand");
            _tryQuery = Get<Func<string, string, int, object>>("TryQuery");
            _subscribe = Get<Action<string, Action<object>>>("Subscribe");
            _emit = Get<Action<string, object>>("Emit");
            _registerSaveData = Get<Action<string, int, Func<string>, Action<SaveLoad>>>("RegisterSaveData");
            if (missing.Count > 0 && log != null)
                log("the loader's host spec lacks " + string.Join(", ", missing) + ": those do nothing");
        }

        public string Route { get; }

        public void OnGameTick(Action pass) => _onGameTick?.Invoke(pass);

        public void ScheduleEvery(int frames, Action action) => _scheduleEvery?.Invoke(frames, action);

        public void AddDevCommand(string heading, string label, Action run) => _addDevCommand?.Invoke(heading, label, run);

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            value = default(T);
            if (_tryQuery == null || !(_tryQuery(owner, name, version) is T answer)) return false;
            value = answer;
            return true;
        }

        public void Subscribe(string eventName, Action<object> handler) => _subscribe?.Invoke(eventName, handler);

        public void Emit(string eventName, object data = null) => _emit?.Invoke(eventName, data);

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
            => _registerSaveData?.Invoke(key, currentVersion, save, load);
    }
}
