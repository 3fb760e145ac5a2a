// Stand-in for another mod, "Mental States" (owner renrimex.mind), which is not to be had. That mod
// puts pawns into mental states of its own and lets other mods ask for them through the capability
// renrimex.mind/mental-state@1 in the capability registry native mods share (AppDomain data
// "renrimex.native.capabilities", keyed "owner/name@version", holding a Func<object>). Its answer is a
// dictionary of the members Combat Core calls:
//   SetNearSource  Action<Func<object, float, IEnumerable<object>>>: who is near a pawn, for panic spread
//   TryEnter       Func<object, string, string, object, bool>: pawn, state, why, source; false when refused
//   Exit           Func<object, string, bool>: pawn, why; false when it was in no state
// Its states are its own MentalStateDecs AshMind_<State> (Surrendered, Panicked), read through the dec
// loader as a mod's Decs are; a game state (Fleeing) is taken by its own name. A pawn in a state keeps
// it until the state runs out or Exit; another state is refused meanwhile. A surrendered pawn stands
// still and makes no attack meanwhile (its dec's StandStill, which the game's agent obeys). A panicked
// pawn spreads the panic to those the near source names. The game's handler has no call that ends a
// state early, so Exit starts a state of no length (AshMind_Calm), which ends at once. Stand-in-only
// entry point: MentalStatesMod.Install(), as the game would load the mod.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;

namespace MentalStates
{
    public static class MentalStatesMod
    {
        private const string RegistryKey = "renrimex.native.capabilities";
        private const string Capability = "renrimex.mind/mental-state@1";
        private const float SpreadM = 5f;

        private static Dictionary<string, object> surface;
        private static Func<object, float, IEnumerable<object>> near;

        public static void Install()
        {
            if (surface != null) return;
            global::Dec.DecLoader.LoadXml("<Decs>"
                + "<MentalStateDec decName=\"AshMind_Surrendered\"><DurationSeconds>100000</DurationSeconds><StandStill>true</StandStill></MentalStateDec>"
                + "<MentalStateDec decName=\"AshMind_Panicked\"><DurationSeconds>3000</DurationSeconds></MentalStateDec>"
                + "<MentalStateDec decName=\"AshMind_Calm\"><DurationSeconds>0</DurationSeconds></MentalStateDec>"
                + "</Decs>", typeof(MentalStateDec).Assembly);
            surface = new Dictionary<string, object>
            {
                ["SetNearSource"] = (Action<Func<object, float, IEnumerable<object>>>)(f => near = f),
                ["TryEnter"] = (Func<object, string, string, object, bool>)TryEnter,
                ["Exit"] = (Func<object, string, bool>)Exit,
            };
            IDictionary reg;
            lock (AppDomain.CurrentDomain)
            {
                reg = AppDomain.CurrentDomain.GetData(RegistryKey) as IDictionary;
                if (reg == null) AppDomain.CurrentDomain.SetData(RegistryKey, reg = new Dictionary<string, object>());
            }
            lock (reg) reg[Capability] = (Func<object>)(() => surface);
            Console.WriteLine("[Mental States] installed: " + Capability);
        }

        private static bool TryEnter(object pawn, string state, string why, object source)
        {
            if (!(pawn is Agent a) || a.Health.IsDead || string.IsNullOrEmpty(state)) return false;
            MentalStateDec dec = global::Dec.Database<MentalStateDec>.Get("AshMind_" + state) ?? global::Dec.Database<MentalStateDec>.Get(state);
            if (dec == null || dec.DurationSeconds <= 0f) return false;
            if (a.Mental.InMentalState && a.Mental.State != dec) return false;
            a.Mental.StartMentalState(dec);
            Say(a, "enters " + state + " (" + why + ")");
            if (dec.DecName == "AshMind_Panicked" && near != null)
                foreach (Agent o in near(a, SpreadM).OfType<Agent>())
                {
                    if (o.IsDeadOrDowned || o.Mental.InMentalState) continue;
                    o.Mental.StartMentalState(dec);
                    Say(o, "panics too, near " + a.ShortNameOrLabel);
                }
            return true;
        }

        private static bool Exit(object pawn, string why)
        {
            if (!(pawn is Agent a) || !a.Mental.InMentalState) return false;
            string was = a.Mental.State.DecName;
            a.Mental.StartMentalState(global::Dec.Database<MentalStateDec>.Get("AshMind_Calm"));
            Say(a, "leaves " + was + " (" + why + ")");
            return true;
        }

        private static void Say(Agent a, string what) => Console.WriteLine("[Mental States] " + a.ShortNameOrLabel + " " + what);
    }
}
