// Stand-in for the game: saving and loading. A save runs SaveData.Record with a recorder that writes
// each labelled value into the save; a load runs it again with one that reads them back. The save is
// a plain dictionary here (Save/Load are the stand-in's own entry points for the example and tests);
// values that are game objects stay the objects themselves.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Ascent.Worlds
{
    public class SaveData
    {
        /// <summary>The game's own part of the save: the world clock.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Record(Recorder recorder)
        {
            double seconds = World.Active?.Time.CurrentTime.TotalSeconds ?? 0;
            recorder.Record(ref seconds, "clock");
            if (recorder.Mode == Recorder.Direction.Read && World.Active != null) World.Active.Time.SetSeconds(seconds);
        }

        /// <summary>Saves the game into a new dictionary.</summary>
        public static Dictionary<string, object> Save()
        {
            var store = new Dictionary<string, object>();
            new SaveData().Record(new Recorder(Recorder.Purpose.Save, Recorder.Direction.Write, store));
            return store;
        }

        /// <summary>Loads a game saved by Save.</summary>
        public static void Load(Dictionary<string, object> store)
            => new SaveData().Record(new Recorder(Recorder.Purpose.Save, Recorder.Direction.Read, store));
    }

    public class Recorder
    {
        public enum Purpose { Save }
        public enum Direction { Write, Read }

        private readonly Dictionary<string, object> store;

        internal Recorder(Purpose intent, Direction mode, Dictionary<string, object> store)
        {
            Intent = intent;
            Mode = mode;
            this.store = store;
        }

        public Purpose Intent { get; }
        public Direction Mode { get; }

        /// <summary>The recorder for values that refer to shared game objects (agents, items): they are
        /// saved as references rather than copied.</summary>
        public Recorder Shared() => this;

        /// <summary>Writes the value under its label, or reads it back (a label the save lacks leaves it as it is).
        /// A list is saved as a copy, so later changes do not reach the save.</summary>
        public void Record<T>(ref T value, string label)
        {
            if (Mode == Direction.Write)
                store[label] = value is IList list ? CopyOf(list) : value;
            else if (store.TryGetValue(label, out object o))
                value = o is IList list ? (T)CopyOf(list) : (T)o;
        }

        private static object CopyOf(IList list)
        {
            if (list is System.Array array) return array.Clone();
            var copy = (IList)System.Activator.CreateInstance(list.GetType());
            foreach (object x in list) copy.Add(x);
            return copy;
        }
    }
}
