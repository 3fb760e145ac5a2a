/*
 * The host a native mod gets when the game's own mod loader starts it. On first use it hooks the
 * engine's process-frame signal; every frame it raises "WorldClosed" if the active world has just
 * gone, then runs the passes in the order they were given, a ScheduleEvery action only on every
 * n-th frame. Each pass runs in its own try/catch, so one failing pass never stops the others or
 * reaches the engine; a failure is logged when its message differs from that pass's last one.
 */
using System;

namespace RenriMex.NativeKit
{
    public sealed class NativeHost : IModHost2
    {
        sealed class Pass
        {
            public Action Run;
            public int Every;
            public string LastError;
        }

        readonly string _displayName;
        readonly Action<string> _log;
        readonly List<Pass> _passes = new List<Pass>();
        readonly Dictionary<string, List<Action<object>>> _handlers = new Dictionary<string, List<Action<object>>>();
        bool _hooked, _hadWorld;
        long _frame;

        public NativeHost(string modId, string route, Action<string> log, string displayName)
        {
            Route = route;
            _log = log ?? (_ => { });
            _displayName = displayName ?? modId;
        }

        public string Route { get; }

        public void OnGameTick(Action pass) => Add(pass, 1);

        public void ScheduleEvery(int frames, Action action) => Add(action, Math.Max(1, frames));

        public void AddDevCommand(string heading, string label, Action run) => Ascent.DevTools.DevMenu.Add(heading, label, run);

        public bool TryQuery<T>(string owner, string name, int version, out T value) => Shared.TryQuery(owner, name, version, out value);

        public void Subscribe(string eventName, Action<object> handler)
        {
            Hook();
            if (!_handlers.TryGetValue(eventName, out var list)) _handlers[eventName] = list = new List<Action<object>>();
            list.Add(handler);
        }

        public void Emit(string eventName, object data = null)
        {
            if (!_handlers.TryGetValue(eventName, out var list)) return;
            foreach (var handler in list.ToArray())
            {
                try { handler(data); }
                catch (Exception ex) { _log(_displayName + ": " + eventName + " handler failed: " + ex.Message); }
            }
        }

        /// <summary>This host has no hook into the game's saves: the data is not kept, and the log says so.</summary>
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
            => _log(_displayName + ": save data '" + key + "' is not kept through the " + Route);

        void Add(Action run, int every)
        {
            Hook();
            _passes.Add(new Pass { Run = run, Every = every });
        }

        void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            _hadWorld = Ascent.Worlds.World.Active != null;
            ((Godot.SceneTree)Godot.Engine.GetMainLoop()).ProcessFrame += Frame;
        }

        void Frame()
        {
            _frame++;
            bool hasWorld = Ascent.Worlds.World.Active != null;
            if (_hadWorld && !hasWorld) Emit("WorldClosed");
            _hadWorld = hasWorld;
            // By index: a pass may add passes, which then run from the next frame on.
            for (int i = 0, n = _passes.Count; i < n; i++)
            {
                Pass p = _passes[i];
                if (_frame % p.Every != 0) continue;
                try { p.Run(); }
                catch (Exception ex)
                {
                    if (ex.Message == p.LastError) continue;
                    p.LastError = ex.Message;
                    _log(_displayName + ": a frame pass failed: " + ex);
                }
            }
        }
    }
}
