using System;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;

namespace AshCombatCore.Native
{
    public class Bootstrap : Dec.Dec
    {
        // The load hook must never take the game down: failures go to the mod's own log.
        public override void PostLoad(System.Action<string> reporter)
        {
            try
            {
                if (HarmonyHome.Ensure("Combat Core", "ashcombatcore.log")) Start();
            }
            catch (Exception ex) { HarmonyHome.Report("Combat Core", "ashcombatcore.log", "could not start: " + ex); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Start()
        {
            CombatCoreMod.ApplyAll("game mod loader");
        }
    }
}
