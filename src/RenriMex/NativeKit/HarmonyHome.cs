/*
 * Makes sure the Harmony this assembly was built against can be bound before any code that names
 * a Harmony type runs: a copy already loaded in the app domain, else the copy an "AshHarmony"
 * loader brought, else 0Harmony.dll beside this assembly, loaded by path. The chosen copy answers
 * the runtime's requests for that name from then on. Nothing here names a Harmony type, so with
 * no Harmony at all Ensure still runs, reports why and returns false.
 */
using System;
using System.IO;
using System.Reflection;

namespace RenriMex.NativeKit
{
    internal static class HarmonyHome
    {
        static Assembly _home;

        /// <summary>True when the Harmony this assembly references can be bound; else reports why.</summary>
        internal static bool Ensure(string name, string logFile)
        {
            Assembly self = typeof(HarmonyHome).Assembly;
            AssemblyName wanted = self.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "0Harmony");
            if (wanted == null || _home != null) return true;
            bool fits(Assembly a) => a.GetName().Version >= wanted.Version;

            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            Assembly home = loaded.FirstOrDefault(a => a.GetName().Name == wanted.Name && fits(a))
                         ?? loaded.FirstOrDefault(a => a.GetName().Name == "AshHarmony" && fits(a));
            string beside = self.Location.Length == 0 ? null : Path.Combine(Path.GetDirectoryName(self.Location), wanted.Name + ".dll");
            if (home == null && beside != null && File.Exists(beside))
            {
                try
                {
                    Assembly found = Assembly.LoadFrom(beside);
                    if (fits(found)) home = found;
                    else Report(name, logFile, "Harmony " + found.GetName().Version + " at " + beside + " is older than the " + wanted.Version + " it was built against");
                }
                catch (Exception ex) { Report(name, logFile, "Harmony at " + beside + " could not be loaded: " + ex.Message); }
            }
            if (home == null)
            {
                Report(name, logFile, "not started: Harmony " + wanted.Version + " is not loaded, no AshHarmony loader brought one, and "
                    + (beside == null ? "this assembly was not loaded from a file" : "there is none at " + beside));
                return false;
            }
            _home = home;
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) => new AssemblyName(e.Name).Name == wanted.Name ? _home : null;
            return true;
        }

        /// <summary>Appends a stamped line to the mod's log in the temp folder; never throws.</summary>
        internal static void Report(string name, string logFile, string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile),
                    DateTime.Now.ToString("HH:mm:ss") + "  " + name + ": " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
