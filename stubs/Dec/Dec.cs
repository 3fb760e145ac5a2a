// Stand-in for the game's dec library (data definitions loaded from XML): the Dec base class and
// the per-type database. The XML loader that fills it is in DecLoader.cs.
using System;
using System.Collections.Generic;

namespace Dec
{
    /// <summary>A named piece of game data; decs are made by the loader from XML.</summary>
    public class Dec
    {
        public string DecName { get; set; }

        /// <summary>Runs on each dec after all are loaded; problems go to the reporter.</summary>
        public virtual void PostLoad(Action<string> reporter) { }

        public override string ToString() => DecName;
    }

    /// <summary>All loaded decs of one type (and its subtypes), by name.</summary>
    public static class Database<T> where T : Dec
    {
        static readonly List<T> all = new List<T>();
        static T[] list = System.Array.Empty<T>();

        /// <summary>All of them, in load order.</summary>
        public static T[] List => list;

        /// <summary>The one of that name, or null.</summary>
        public static T Get(string name) => all.Find(d => d.DecName == name);

        // a dec of a name already taken replaces the earlier one
        internal static void Add(T dec) { all.Remove(Get(dec.DecName)); all.Add(dec); list = all.ToArray(); }
    }
}
