// Stand-in for the dec library's XML loader (stand-in-only API): reads dec XML from folders (the
// game's and each mod's Decs/) or from strings, creates each dec by reflection, adds it to
// Database<T> for its own type and every base type up to Dec.Dec, resolves references to other decs
// by name once everything is read, then runs PostLoad on each dec in load order.
//
// Format: root element <Decs>; each child element names the dec's class (short name, or full name
// with namespace) and carries decName="..."; its child elements set the dec's fields
// (case-insensitive): numbers (invariant culture), strings, references to other decs by decName, and
// System.Type from a class name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    public sealed class DecLoader
    {
        readonly Action<string> reporter;
        readonly Assembly[] assemblies;
        readonly List<Dec> loaded = new List<Dec>();
        readonly List<(Type type, string name, Action<object> set, string where)> refs = new List<(Type, string, Action<object>, string)>();
        readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        /// <summary>
        /// A load of one or more sources that finishes together. Problems (and exceptions thrown by
        /// PostLoad) go to <paramref name="reporter"/>, or to Console.Error when it is null. Class
        /// names are looked up in <paramref name="assemblies"/> first, then in every loaded assembly.
        /// </summary>
        public DecLoader(Action<string> reporter = null, params Assembly[] assemblies)
        {
            this.reporter = reporter ?? (msg => Console.Error.WriteLine("dec loader: " + msg));
            this.assemblies = assemblies ?? Array.Empty<Assembly>();
        }

        /// <summary>Reads decs from one XML text in one go.</summary>
        public static void LoadXml(string xml, params Assembly[] assemblies) =>
            new DecLoader(null, assemblies).AddXml(xml).Finish();

        /// <summary>Reads every *.xml under the folder (subfolders too), in path order.</summary>
        public DecLoader AddFolder(string decsFolder)
        {
            if (!Directory.Exists(decsFolder)) { reporter("no dec folder " + decsFolder); return this; }
            foreach (string file in Directory.GetFiles(decsFolder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                XDocument doc;
                try { doc = XDocument.Load(file); }
                catch (Exception ex) { reporter(file + ": " + ex.Message); continue; }
                Read(doc, file);
            }
            return this;
        }

        public DecLoader AddXml(string xml)
        {
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception ex) { reporter("xml: " + ex.Message); return this; }
            Read(doc, "xml");
            return this;
        }

        /// <summary>Puts a dec into Database&lt;T&gt; of its own type and of every base type up to Dec.</summary>
        public static void Register(Dec dec)
        {
            for (Type t = dec.GetType(); t != typeof(object); t = t.BaseType)
                typeof(Database<>).MakeGenericType(t).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { dec });
        }

        /// <summary>Resolves the references read so far, then runs PostLoad on each dec read, in load order.</summary>
        public void Finish()
        {
            foreach (var r in refs)
            {
                object target = typeof(Database<>).MakeGenericType(r.type).GetMethod("Get").Invoke(null, new object[] { r.name });
                if (target == null) reporter($"{r.where}: no {r.type.Name} named '{r.name}'");
                else r.set(target);
            }
            refs.Clear();
            Dec[] decs = loaded.ToArray();
            loaded.Clear();
            foreach (Dec d in decs)
            {
                try { d.PostLoad(reporter); }
                catch (Exception ex) { reporter($"{d.GetType().Name} {d.DecName}: PostLoad threw {ex}"); }
            }
        }

        void Read(XDocument doc, string source)
        {
            if (doc.Root == null || doc.Root.Name.LocalName != "Decs") { reporter(source + ": the root element is not <Decs>"); return; }
            foreach (XElement e in doc.Root.Elements())
            {
                string where = $"{source}: <{e.Name.LocalName}>";
                Type type = FindType(e.Name.LocalName);
                if (type == null || !type.IsSubclassOf(typeof(Dec))) { reporter(where + ": no dec class of that name"); continue; }
                string name = (string)e.Attribute("decName");
                if (string.IsNullOrEmpty(name)) { reporter(where + ": no decName"); continue; }
                Dec dec;
                try { dec = (Dec)Activator.CreateInstance(type, true); }
                catch (Exception ex) { reporter(where + ": cannot create: " + (ex.InnerException ?? ex).Message); continue; }
                dec.DecName = name;
                Fill(dec, e, $"{source}: {type.Name} {name}");
                Register(dec);
                loaded.Add(dec);
            }
        }

        // each child element sets the field of that name
        void Fill(Dec dec, XElement e, string where)
        {
            foreach (XElement child in e.Elements())
            {
                string field = child.Name.LocalName;
                FieldInfo f = dec.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                if (f == null) { reporter($"{where}: no field '{field}' on {dec.GetType().Name}"); continue; }
                try { Parse(child.Value.Trim(), f.FieldType, v => f.SetValue(dec, v), $"{where}.{field}"); }
                catch (Exception ex) { reporter($"{where}.{field}: {ex.Message}"); }
            }
        }

        // reads the text as a value of the type and hands it to set (references: once resolved)
        void Parse(string text, Type type, Action<object> set, string where)
        {
            if (type == typeof(string)) set(text);
            else if (type.IsPrimitive) set(Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            else if (type == typeof(Type)) set(FindType(text) ?? throw new Exception("no class named " + text));
            else if (typeof(Dec).IsAssignableFrom(type)) refs.Add((type, text, set, where));
            else throw new Exception("cannot read a " + type.Name);
        }

        // a class by full name or short name; the given assemblies first
        Type FindType(string name) => typeCache.TryGetValue(name, out Type t) ? t : typeCache[name] =
            assemblies.Concat(AppDomain.CurrentDomain.GetAssemblies()).SelectMany(TypesOf).FirstOrDefault(x => x.FullName == name || x.Name == name);

        static IEnumerable<Type> TypesOf(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}
