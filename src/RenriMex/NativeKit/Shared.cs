/*
 * The capability registry native mods share in one process: AppDomain data
 * "renrimex.native.capabilities", a dictionary keyed "owner/name@version" holding a Func<object>
 * per capability. It lives in AppDomain data, not a static field, so every mod and every copy of
 * this assembly sees the same one. Only the write and the lookup run under the dictionary's lock;
 * a factory is called after the lock is released.
 */
using System;
using System.Collections;

namespace RenriMex.NativeKit
{
    public static class Shared
    {
        public const string RegistryKey = "renrimex.native.capabilities";

        /// <summary>Publishes the factory under owner/name@version, replacing an earlier entry.</summary>
        public static void Publish(string owner, string name, int version, Func<object> factory)
        {
            IDictionary reg = Registry();
            lock (reg) reg[Key(owner, name, version)] = factory;
        }

        /// <summary>Calls the published factory; false when nothing is published there or its answer is no T.</summary>
        internal static bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            value = default(T);
            if (!(AppDomain.CurrentDomain.GetData(RegistryKey) is IDictionary reg)) return false;
            string key = Key(owner, name, version);
            Func<object> call;
            lock (reg) call = reg.Contains(key) ? reg[key] as Func<object> : null;
            if (call == null || !(call() is T answer)) return false;
            value = answer;
            return true;
        }

        static string Key(string owner, string name, int version) => owner + "/" + name + "@" + version;

        /// <summary>The registry, made on first use. Another mod may have made it first, as any IDictionary.</summary>
        static IDictionary Registry()
        {
            // Every copy of this assembly locks the same object, so two never make a registry each.
            lock (AppDomain.CurrentDomain)
            {
                object data = AppDomain.CurrentDomain.GetData(RegistryKey);
                if (data is IDictionary reg) return reg;
                if (data != null)
                    throw new InvalidOperationException("AppDomain data " + RegistryKey + " holds a " + data.GetType().FullName + ", not a dictionary");
                var made = new Dictionary<string, object>();
                AppDomain.CurrentDomain.SetData(RegistryKey, made);
                return made;
            }
        }
    }
}
