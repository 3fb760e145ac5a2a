// Stand-in for Godot's collections and Variant (GodotSharp Godot.Collections.Array<T>,
// Godot.Collections.Dictionary, Variant): plain managed lists and maps.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Godot
{
    /// <summary>Any value a Godot collection holds; equal when the held values are equal.</summary>
    public readonly struct Variant : IEquatable<Variant>
    {
        public object Obj { get; }

        Variant(object o) { Obj = o; }

        public static implicit operator Variant(string v) => new Variant(v);
        public static implicit operator Variant(long v) => new Variant(v);
        public static implicit operator Variant(Vector3 v) => new Variant(v);
        public static implicit operator Variant(Rid v) => new Variant(v);
        public static implicit operator Variant(GodotObject v) => new Variant(v);

        public string AsString() => Obj?.ToString() ?? "";
        public Vector3 AsVector3() => Obj is Vector3 v ? v : throw Wrong("Vector3");

        InvalidCastException Wrong(string to) => new InvalidCastException($"Variant holds {Obj?.GetType().Name ?? "nil"}, not {to}");

        public bool Equals(Variant o) => Equals(Obj, o.Obj);
        public override bool Equals(object obj) => obj is Variant v && Equals(v);
        public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
        public override string ToString() => AsString();
    }

    namespace Collections
    {
        public class Array<T> : IList<T>, IReadOnlyList<T>
        {
            readonly List<T> items;

            public Array() { items = new List<T>(); }
            public Array(IEnumerable<T> collection) { items = new List<T>(collection); }

            public T this[int index] { get => items[index]; set => items[index] = value; }
            public int Count => items.Count;
            public bool IsReadOnly => false;

            public void Add(T item) => items.Add(item);
            public void AddRange(IEnumerable<T> collection) => items.AddRange(collection);
            public void Clear() => items.Clear();
            public bool Contains(T item) => items.Contains(item);
            public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
            public int IndexOf(T item) => items.IndexOf(item);
            public void Insert(int index, T item) => items.Insert(index, item);
            public bool Remove(T item) => items.Remove(item);
            public void RemoveAt(int index) => items.RemoveAt(index);
            public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        }

        public class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
        {
            readonly Dictionary<Variant, Variant> map = new Dictionary<Variant, Variant>();

            public Variant this[Variant key]
            {
                get => map.TryGetValue(key, out Variant v) ? v : throw new KeyNotFoundException(key.ToString());
                set => map[key] = value;
            }

            public bool ContainsKey(Variant key) => map.ContainsKey(key);
            public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => map.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => map.GetEnumerator();
        }
    }
}
