// Stand-in for the dec library's XML loader (stand-in-only API): reads dec XML from folders (the
// game's and each mod's Decs/) or from strings, creates each dec by reflection, adds it to
// Database<T> for its own type and every base type up to Dec.Dec, resolves references to other decs
// by name once everything is read, then runs PostLoad on each dec in load order.
//
// Format: root element <Decs>; each child element names the dec's class (short name, or full name
// with namespace) and carries decName="..."; its child elements set the dec's fields or properties
// (case-insensitive): numbers (invariant culture), strings, booleans, enums, references to other decs
// by decName, System.Type from a class name, lists and arrays as <li> children, and nested objects as
// child elements (class="..." picks a subclass).
using System;
using System.Collections;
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

        public DecLoader AddXml(string xml, string sourceName = "xml")
        {
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception ex) { reporter(sourceName + ": " + ex.Message); return this; }
            Read(doc, sourceName);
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

        // each child element sets the field or property of that name
        void Fill(object obj, XElement e, string where)
        {
            foreach (XElement child in e.Elements())
            {
                string field = child.Name.LocalName;
                MemberInfo m = FindMember(obj.GetType(), field);
                if (m == null) { reporter($"{where}: no field '{field}' on {obj.GetType().Name}"); continue; }
                Type type = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
                Action<object> set = v =>
                {
                    if (m is FieldInfo fi) fi.SetValue(obj, v);
                    else ((PropertyInfo)m).SetValue(obj, v);
                };
                try { Parse(child, type, set, $"{where}.{field}"); }
                catch (Exception ex) { reporter($"{where}.{field}: {ex.Message}"); }
            }
        }

        // reads the element as a value of the type and hands it to set (references: once resolved)
        void Parse(XElement e, Type type, Action<object> set, string where)
        {
            string text = e.HasElements ? null : e.Value.Trim();
            Type under = Nullable.GetUnderlyingType(type);
            if (under != null) { if (text == "") set(null); else Parse(e, under, set, where); return; }

            if (type == typeof(string)) set(text ?? "");
            else if (type == typeof(bool)) set(bool.Parse(text));
            else if (type.IsEnum) set(Enum.Parse(type, text, true));
            else if (type.IsPrimitive || type == typeof(decimal)) set(Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            else if (type == typeof(Type))
            {
                if (text == "") { set(null); return; }
                Type t = FindType(text);
                if (t == null) throw new Exception("no class named " + text);
                set(t);
            }
            else if (typeof(Dec).IsAssignableFrom(type))
            {
                if (string.IsNullOrEmpty(text)) set(null);
                else refs.Add((type, text, set, where));
            }
            else if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type item = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                XElement[] lis = e.Elements("li").ToArray();
                IList list = type.IsArray ? Array.CreateInstance(item, lis.Length) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < lis.Length; i++)
                {
                    int at = i;
                    if (!type.IsArray) list.Add(item.IsValueType ? Activator.CreateInstance(item) : null);
                    Parse(lis[i], item, v => list[at] = v, $"{where}[{i}]");
                }
                set(list);
            }
            else if (!type.IsPrimitive)
            {
                // a nested object: class="..." picks a subclass, child elements set its fields
                Type made = type;
                string cls = (string)e.Attribute("class");
                if (cls != null && (made = FindType(cls)) == null) throw new Exception("no class named " + cls);
                if (!type.IsAssignableFrom(made)) throw new Exception($"{cls} is not a {type.Name}");
                if (!e.HasElements && text != "") throw new Exception($"cannot read '{text}' as {type.Name}");
                object o = Activator.CreateInstance(made, true);
                Fill(o, e, where);
                set(o);
            }
        }

        static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetFields(all).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (f != null) return f;
                PropertyInfo p = t.GetProperties(all).FirstOrDefault(x => x.CanWrite && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (p != null) return p;
            }
            return null;
        }

        // a class by full name, or by short name when one class has it; the given assemblies first
        Type FindType(string name)
        {
            if (typeCache.TryGetValue(name, out Type cached)) return cached;
            Type found = null;
            index ??= new[] { Index(assemblies), Index(AppDomain.CurrentDomain.GetAssemblies()) };
            foreach (ILookup<string, Type> tier in index)
            {
                Type[] hits = tier[name].Distinct().ToArray();
                if (hits.Length == 0) continue;
                Type exact = hits.FirstOrDefault(t => t.FullName == name || t.FullName.Replace('+', '.') == name);
                if (exact == null && hits.Length > 1)
                    reporter($"class name '{name}' is ambiguous: {string.Join(", ", hits.Select(t => t.FullName))}; taking the first");
                found = exact ?? hits[0];
                break;
            }
            return typeCache[name] = found;
        }

        ILookup<string, Type>[] index;

        // each class under its short name and its full name (nested classes with '.' too)
        static ILookup<string, Type> Index(IEnumerable<Assembly> from) =>
            from.SelectMany(TypesOf).Where(t => t.FullName != null)
                .SelectMany(t => new[] { (t.Name, t), (t.FullName, t), (t.FullName.Replace('+', '.'), t) })
                .ToLookup(x => x.Item1, x => x.t);

        static IEnumerable<Type> TypesOf(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}
