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

        /// <summary>
        /// Only strings, Vector3 and GodotObject convert to a Variant in this stub, unlike
        /// GodotSharp, whose Variant converts implicitly from most built-in types, such as bool,
        /// int, float and the other vector types.
        /// </summary>
        public static implicit operator Variant(string v) => new Variant(v);
        public static implicit operator Variant(Vector3 v) => new Variant(v);
        public static implicit operator Variant(GodotObject v) => new Variant(v);

        public Vector3 AsVector3() => Obj is Vector3 v ? v : throw Wrong("Vector3");

        InvalidCastException Wrong(string to) => new InvalidCastException($"Variant holds {Obj?.GetType().Name ?? "nil"}, not {to}");

        public bool Equals(Variant o) => Equals(Obj, o.Obj);
        public override bool Equals(object obj) => obj is Variant v && Equals(v);
        public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
        public override string ToString() => Obj?.ToString() ?? "";
    }

    namespace Collections
    {
        public class Array<T> : IEnumerable<T>
        {
            readonly List<T> items;

            public Array() { items = new List<T>(); }
            public Array(IEnumerable<T> collection) { items = new List<T>(collection); }

            public void AddRange(IEnumerable<T> collection) => items.AddRange(collection);
            public bool Contains(T item) => items.Contains(item);
            public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        }

        public class Dictionary
        {
            readonly Dictionary<Variant, Variant> map = new Dictionary<Variant, Variant>();

            public Variant this[Variant key]
            {
                get => map.TryGetValue(key, out Variant v) ? v : throw new KeyNotFoundException(key.ToString());
                set => map[key] = value;
            }

            public bool ContainsKey(Variant key) => map.ContainsKey(key);
        }
    }
}
