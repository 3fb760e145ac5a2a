// Stand-in for the game: the sums of treating wounds. The worst untreated wound goes first (bleeding
// before not, bigger before smaller); a wound takes work in proportion to its size, done faster by a
// medic with a better work speed; the treatment's quality comes from the medicine (none: bare-handed)
// and the medic's own treatment quality.
using System.Linq;

namespace Ascent.Entities
{
    internal static class Medicine
    {
        internal static Injury WorstUntreated(Agent p)
            => (p?.Health as ComplexHealthTracker)?.AllInjuries.Where(i => !i.IsTreated)
                .OrderByDescending(i => i.BleedRate > 0f).ThenByDescending(i => i.Amount).FirstOrDefault();

        internal static bool Bleeding(Agent p) => (p?.Health as ComplexHealthTracker)?.BleedRate > 0f;

        /// <summary>Seconds of work a wound takes at work speed 1.</summary>
        internal static float WorkFor(Injury w) => 1f + w.Amount / 5f;

        internal static float WorkSpeed(Agent medic) => System.Math.Max(0.1f, medic.Stats.GetValue(StatDecOf.GlobalWorkSpeed));

        internal static float Quality(Agent medic, Item medicine)
            => System.Math.Clamp((medicine?.ItemDec.TreatmentQuality ?? 0.3f) * System.Math.Max(0.1f, medic.Stats.GetValue(StatDecOf.TreatmentQuality)), 0f, 1f);

        /// <summary>The medicine for one wound, out of the medic's inventory: the best stack, whole when it
        /// holds no more than needed, else the needed quantity split off. Null when there is none.</summary>
        internal static Item Carve(Agent medic, int need)
        {
            Item stack = medic.Inventory?.StoredItems.Where(i => i.IsMedicine && i.StackCount > 0)
                .OrderByDescending(i => i.ItemDec.TreatmentQuality).ThenByDescending(i => i.StackCount).FirstOrDefault();
            if (stack == null || need <= 0) return null;
            if (stack.StackCount > need) return stack.TakeQuantity(need);
            return medic.Inventory.TryDropItem(stack, true, null) ? stack : null;
        }
    }
}
