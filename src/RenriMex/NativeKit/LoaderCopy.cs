/*
 * Finds a loaded assembly named AshHarmony, creates a Harmony instance from it through reflection,
 * and applies patches by calling that copy's Patch with each patch method wrapped in the copy's
 * HarmonyMethod. TryCreate must succeed before Patch is used, and the instance holds the reflected
 * members for later calls. TouchesOwnHarmony separately checks whether a patch method's signature
 * uses this build's Harmony types.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Applies patches through the separate AshHarmony copy of Harmony loaded in the
    /// current app domain, when one is present.
    /// </summary>
    internal sealed class LoaderCopy
    {
        private readonly object _harmony;
        private readonly Type _harmonyMethod; // HarmonyLib.HarmonyMethod
        private readonly MethodInfo _patch; // Harmony.Patch(MethodBase, HarmonyMethod... x4)

        private LoaderCopy(object harmony, Type method, MethodInfo patch)
        {
            _harmony = harmony;
            _harmonyMethod = method;
            _patch = patch;
        }

        /// <summary>null when no separate AshHarmony copy is loaded or it cannot be used.</summary>
        internal static LoaderCopy TryCreate(string id)
        {
            try
            {
                Assembly ash = AppDomain.CurrentDomain.GetAssemblies()
                                        .FirstOrDefault(a => a.GetName().Name == "AshHarmony");
                Type harmony = ash?.GetType("HarmonyLib.Harmony", throwOnError: false);
                Type method = ash?.GetType("HarmonyLib.HarmonyMethod", throwOnError: false);
                // If AshHarmony resolves to this build's own Harmony type, no separate copy
                // exists, so null is returned.
                if (harmony == null || method == null || harmony == typeof(HarmonyLib.Harmony)) return null;

                // The overload is chosen by shape: the first public Patch with at least five
                // parameters whose first is MethodBase.
                MethodInfo patch = harmony.GetMethods()
                    .FirstOrDefault(m => m.Name == "Patch" && m.GetParameters().Length >= 5
                                         && m.GetParameters()[0].ParameterType == typeof(MethodBase));
                if (patch == null) return null;

                object h = Activator.CreateInstance(harmony, new object[] { id });
                return new LoaderCopy(h, method, patch);
            }
            catch { return null; } // a copy that cannot be built is simply not used
        }

        /// <summary>methods: the four patch methods in Harmony.Patch's order; a null entry is left out.</summary>
        internal void Patch(MethodBase original, MethodInfo[] methods)
        {
            // Sized to the overload's full parameter count so any parameters after the four patch
            // slots stay null.
            object[] args = new object[_patch.GetParameters().Length];
            args[0] = original;
            for (int i = 0; i < 4; i++)
                args[i + 1] = methods[i] == null ? null : Activator.CreateInstance(_harmonyMethod, new object[] { methods[i] });
            try { _patch.Invoke(_harmony, args); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        /// <summary>
        /// True when the method's return type or a parameter type (including element and
        /// generic argument types) comes from this build's own Harmony assembly.
        /// </summary>
        internal static bool TouchesOwnHarmony(MethodInfo m)
        {
            if (m == null) return false;
            Assembly own = typeof(HarmonyLib.Harmony).Assembly;
            bool FromOwn(Type t)
            {
                if (t == null) return false;
                // Arrays, pointers and by-ref types are judged by their element type, so a ref
                // parameter of this build's Harmony counts.
                if (t.HasElementType) return FromOwn(t.GetElementType());
                // A generic type counts if any argument does, such as a List of this build's
                // HarmonyMethod, though List itself comes from the core library.
                if (t.IsGenericType && t.GetGenericArguments().Any(FromOwn)) return true;
                return t.Assembly == own;
            }
            return FromOwn(m.ReturnType) || m.GetParameters().Any(p => FromOwn(p.ParameterType));
        }
    }
}
