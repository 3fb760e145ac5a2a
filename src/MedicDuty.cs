// Treat wounded is a duty toggle on soldiers: the player marks medics, and the first
// roster is picked by Medical skill (the rule is MedicDutyRules.FirstMedic).
//
// A medic whose sources call them a soldier stands down while another medic of the
// same squad is up, or while they have no squad or map.
//
// New slot for widget contributors: any mod may register
//     MedicDuty.AddSource(owner, Func<object, Dictionary<string, object>>)
// and the duty for an agent is the first non-null "role" that a source answers, then
// that soldier's own choice; contribute no "role" for agents you do not command.
//
// Dev hooks (plain text command files in the OS temp dir):
//     "draft", "<name>"         draft them            "select", "<name>"   select them
//     "on", "<name>"            medic them            "press"              press last button
//     "bloodloss", "<n>", "<f>"  set blood lost        "pin"                never re-guess
//     "shot", "<path>"          PNG of the game       anything else        log the state

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;

namespace AshCombatCore {
    /// <summary>
    /// Keeps the set of soldiers on medic duty and decides when a marked medic actually acts. Other
    /// mods answer "role" and "squad" through registered sources. On combines the player's marks
    /// with those answers, and StoodDown takes a "soldier"-role medic off duty while a "medic"-role
    /// squadmate is up. Install patches the action-button builder to add the toggle, and patches
    /// the save recorder to write and read the marked soldiers. FrameTick, run each frame, moves a
    /// save's medics into the set when a new world appears, or else picks a first roster once by
    /// Medical skill. Medics, _loaded and _chosen are shared state guarded by Gate.
    /// </summary>
    internal static class MedicDuty {
        internal static bool DevPinned = false;

        /// <summary>
        /// Command file polled each tick while it exists; it holds one command and is deleted after
        /// reading.
        /// </summary>
        private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.medicdev");
        /// <summary>
        /// Key under which the medic list is stored in the save's shared data; a save written under
        /// another key is not read back.
        /// </summary>
        private const string SaveKey = "renrimex.combatcore.medics";
        /// <summary>
        /// Guards Medics, _loaded and _chosen, and is held only around short reads and writes of
        /// them.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly HashSet<Human> Medics = new HashSet<Human>();
        /// <summary>
        /// Set by the save reader, possibly to null, and consumed then cleared by FrameTick when
        /// the next new world appears.
        /// </summary>
        private static System.Collections.IList _loaded = null;    // the save's medics, until the first tick picks them up
        /// <summary>
        /// True once the roster is decided, by the player, a save or ChooseFirst; while false,
        /// FrameTick keeps calling ChooseFirst and saving writes no list.
        /// </summary>
        private static bool _chosen = false;
        /// <summary>
        /// Weak, so remembering the last world does not keep it alive; it is only compared by
        /// identity to notice a world change.
        /// </summary>
        private static System.WeakReference _world = new System.WeakReference(null);

        // every mod's word about who heals
        private static readonly List<KeyValuePair<string, System.Func<object, Dictionary<string, object>>>> Sources =
            new List<KeyValuePair<string, System.Func<object, Dictionary<string, object>>>>();
        /// <summary>
        /// Registering again under the same owner replaces that owner's earlier source, so the
        /// latest registrations are asked in order; a null source is ignored.
        /// </summary>
        internal static void AddSource(string owner, System.Func<object, Dictionary<string, object>> source) {
            if (source == null) return;
            lock (Sources) {
                Sources.RemoveAll(kv => kv.Key == (owner ?? "unknown"));
                Sources.Add(new KeyValuePair<string, System.Func<object, Dictionary<string, object>>>(owner ?? "unknown", source));
            }
            CombatCoreMod.Log("medic source added: " + owner);
        }

        /// <summary>
        /// Asks each source in registration order and returns the first string under key; a null
        /// dictionary, a missing key or a non-string value passes to the next source, and a
        /// throwing source is logged and skipped; null means nobody answered.
        /// </summary>
        private static string Answer(Agent a, string key) {
            KeyValuePair<string, System.Func<object, Dictionary<string, object>>>[] sources;
            lock (Sources) {
                if (Sources.Count == 0) return null;
                // The snapshot lets sources run outside the lock, so registrations made meanwhile
                // do not alter the list being walked.
                sources = Sources.ToArray();
            }
            foreach (KeyValuePair<string, System.Func<object, Dictionary<string, object>>> kv in sources) {
                try {
                    Dictionary<string, object> d = kv.Value(a);
                    object o;
                    if (d != null && d.TryGetValue(key, out o) && o is string) return (string) o;
                } catch (System.Exception ex) { CombatCoreMod.Log("medic source " + kv.Key + " failed: " + ex.Message); }
            }
            return null;
        }

        private static Godot.Texture2D _icon = null;
        /// <summary>
        /// The most recently built toggle, kept only for the dev "press" command.
        /// </summary>
        private static Button _lastButton = null;
        // a soldier-role medic stands down while another medic of the same squad is up;
        // without a squad or a map they stand down too
        private static bool StoodDown(Agent a) {
            // Only agents a source calls "soldier" can stand down; no answer or any other role
            // keeps them on.
            if (Answer(a, "role") != "soldier") return false;
            string squad = Answer(a, "squad");
            Map m = a.Map;
            // With no squad answer or no map, a soldier-role medic stands down outright.
            if (squad == null || m == null) return true;
            // Looks for another living, undowned human of the same faction who is marked, answers
            // role "medic" and shares the squad; e.g. a soldier-role medic and a medic-role medic
            // both marked in squad "B": the first stands down until the second is dead, downed or
            // unmarked.
            foreach (Human h in m.GetSpawnedEntities<Human>()) {
                if (h == a || h.Faction != a.Faction || h.IsDeadOrDowned) continue;
                bool medic;
                // Gate is taken per check, not around the loop, so the sources below are called
                // without it.
                lock (Gate) medic = Medics.Contains(h);
                if (medic && Answer(h, "role") == "medic" && Answer(h, "squad") == squad) return true;
            }
            return false;
        }
        /// <summary>
        /// Two agents count as squadmates only when the first has a non-null squad answer equal to
        /// the second's; two agents with no answer are not squadmates.
        /// </summary>
        internal static bool SameSquad(Agent a, Agent b) {
            string x = Answer(a, "squad");
            return x != null && x == Answer(b, "squad");
        }

        // who is playing medic: the player's wish, unless stood down above
        internal static bool On(Agent a) {
            // Only Humans can be medics; any other agent is always off.
            Human h = a as Human;
            if (h == null) return false;
            // The lock covers only the membership test; StoodDown runs after it is released.
            lock (Gate) if (!Medics.Contains(h)) return false;
            return !StoodDown(a);
        }

        /// <summary>
        /// Any explicit choice, on or off, marks the roster as decided, so ChooseFirst will not add
        /// its own pick afterwards in this world.
        /// </summary>
        internal static void Set(Human h, bool on) {
            lock (Gate) {
                if (on) Medics.Add(h); else Medics.Remove(h);
                _chosen = true;
            }
            CombatCoreMod.Log("Treat wounded: " + h.ShortNameOrLabel + " " + (on ? "on" : "off"));
        }

        // ---- the command ----

        internal static void Install() {
            try {
                // The icon is looked for in a Textures folder one level above the assembly's
                // folder; without it the toggle is built with a null icon and a warning is logged.
                string dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", "Textures"));
                string file = Path.Combine(dir, "TreatWounded.png");
                if (File.Exists(file)) _icon = ImageTexture.CreateFromImage(Image.LoadFromFile(file));
                else CombatCoreMod.Log("⚠ Treat wounded: no icon at " + file);
                Harmony harmony = new Harmony("renrimex.combatcore.medicduty");
                // done is the result of the button patch, reported in the log line once both
                // patches are placed.
                string done = LoaderHarmony.Postfix(
                    typeof(Human).GetMethod("MakeActionButtons", new System.Type[] { typeof(Node) }),
                    typeof(MedicDuty).GetMethod("ButtonPostfix", BindingFlags.Static | BindingFlags.NonPublic),
                    harmony, "renrimex.combatcore.medicduty");
                // the choice is the game's to keep: a medic who is still this soldier
                // after the save is still the medic, unless the player broke it off
                LoaderHarmony.Postfix(
                    typeof(SaveData).GetMethod("Record", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
                    typeof(MedicDuty).GetMethod("RecordPostfix", BindingFlags.Static | BindingFlags.NonPublic),
                    harmony, "renrimex.combatcore.medicduty.save");
                CombatCoreMod.Log("Treat wounded on (" + done + ")");
            } catch (System.Exception ex) {
                CombatCoreMod.Log("⚠ Treat wounded failed to install: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after the game builds a human's action buttons and adds the medic toggle to the
        /// same parent; the toggle reads through On and writes through Set, so a stood-down medic
        /// shows as off while still marked.
        /// </summary>
        private static void ButtonPostfix(Human __instance, Node parent) {
            try {
                Human h = __instance;
                Button b = WidgetMaker.MakeToggleActionButton(
                    "TreatWounded", _icon, parent, delegate(bool on) { Set(h, on); },
                    null, Key.None, () => On(h));
                _lastButton = b;
                // The predicate captures h, so it reflects the soldier's state at each evaluation:
                // drafted, orderable, player faction and not stood down.
                WidgetMaker.AddVisibilityControl(b, () =>
                    h.Combat != null && h.Combat.IsDrafted && h.CanAcceptOrders
                    && h.Faction == FactionDecOf.Player && !StoodDown(h));
                TooltipAction tip = new TooltipAction();
                tip.Name = "Tooltip";
                tip.Header = "Treat wounded";
                tip.Description = "This soldier is a medic: they go to wounded friends nearby without being told, worst wounds first. " +
                    "Off, they leave the wounded to others, unless a friend is bleeding and nobody else can go.";
                b.AddChild(tip);
            } catch (System.Exception ex) {
                CombatCoreMod.Log("Treat wounded: button failed: " + ex.Message);
            }
        }

        // a new save names its medics, and every save (old ones included) picks its
        // medics up: Medics is static and outlives the game, and the tick's "first
        // boot of a world" restart does not cover a second save in the same session
        private static void RecordPostfix(Recorder recorder) {
            try {
                // Only save-file recording is handled; every other recorder purpose passes through
                // untouched.
                if (recorder == null || recorder.Intent != Recorder.Purpose.Save) return;
                if (recorder.Mode == Recorder.Direction.Write) {
                    List<Human> chosen;
                    lock (Gate) {
                        // Nothing is written until the roster is decided.
                        if (!_chosen) return;
                        // Destroyed or unspawned medics are dropped so the save names only
                        // soldiers on a map.
                        chosen = Medics.Where(h => h != null && !h.IsDestroyed && h.Map != null).ToList();
                    }
                    recorder.Shared().Record(ref chosen, SaveKey);
                } else {
                    List<Human> saved = null;
                    recorder.Shared().Record(ref saved, SaveKey);
                    // The list is only stashed here; FrameTick applies it when the loaded world
                    // becomes active.
                    lock (Gate) _loaded = saved;
                }
            } catch (System.Exception ex) {
                CombatCoreMod.Log("Treat wounded: save data failed: " + ex.Message);
            }
        }

        // ---- the watch ----

        internal static void FrameTick() {
            try {
                World w = World.Active;
                if (w == null) return;
                // Identity comparison: any different world object counts as new, whether loaded or
                // restarted.
                if (w != _world.Target) {        // a new world: a new save, or a restart
                    _world = new System.WeakReference(w);
                    lock (Gate) {
                        // A new world starts undecided, unless a save brought a list, whose medics
                        // are added and which skips the first-roster pick.
                        _chosen = false;
                        if (_loaded != null) {
                            foreach (Human h in _loaded) if (h != null) Medics.Add(h);
                            _chosen = true;
                            CombatCoreMod.Log("Treat wounded: " + Medics.Count + " medic(s) from the save: " + string.Join(", ", Medics.Select(m => m.ShortNameOrLabel).ToArray()));
                        }
                        // Cleared so the same list is never applied to a later world.
                        _loaded = null;
                    }
                }
                // Retried every tick until a map with colonists exists, since ChooseFirst leaves
                // _chosen false when it finds none.
                if (!_chosen) ChooseFirst(w);
                if (DevFiles.Exists(DevFile)) Dev(w);
            } catch (System.Exception ex) {
                CombatCoreMod.Log("Treat wounded tick failed: " + ex.Message);
            }
        }

        // the first roster: the best doctor among the colonists goes, and with him
        // every colonist whom a source names a medic
        private static void ChooseFirst(World w) {
            // Prefers the home map and falls back to the active one.
            Map map = w.HomeMap ?? w.ActiveMap;
            if (map == null) return;
            List<Human> colonists = Colonists(map);
            if (colonists.Count == 0) return;
            // med runs parallel to colonists, so the index FirstMedic returns picks the colonist
            // at that position.
            int[] med = colonists.Select(MedicalLevel).ToArray();
            Human first = colonists[MedicDutyRules.FirstMedic(med)];
            // Colonists that a source already calls "medic" are marked alongside the first pick.
            List<Human> more = colonists.Where(h => Answer(h, "role") == "medic").ToList();
            lock (Gate) {
                Medics.Add(first);
                foreach (Human h in more) Medics.Add(h);
                _chosen = true;
            }
            CombatCoreMod.Log("Treat wounded: first medic " + first.ShortNameOrLabel + " (Medical "
                + MedicalLevel(first) + ", the best of " + colonists.Count + ")"
                + (more.Count > 0 ? "; squad medics " + string.Join(", ", more.Select(h => h.ShortNameOrLabel).ToArray()) : ""));
        }

        private static List<Human> Colonists(Map map) {
            return map.GetSpawnedEntities<Human>()
                .Where(h => h.Faction == FactionDecOf.Player && h.Group == null && !h.IsDeadOrDowned).ToList();
        }

        private static int MedicalLevel(Human h) {
            // A human without skills, or a failing lookup, counts as level 0.
            try { return h.Skills?.GetLevel(SkillDecOf.Medical) ?? 0; } catch { return 0; }
        }

        // ---- dev harness: drive it from outside the game so the round trip can be
        //      watched -----------

        private static void Dev(World w) {
            string cmd = "";
            // Deleted right after reading, so each command runs once; a failed read leaves cmd
            // empty, and nothing happens.
            try { cmd = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch {}
            string[] words = cmd.Split(new char[] {' '}, System.StringSplitOptions.RemoveEmptyEntries);
            Map map = w.ActiveMap;
            if (map == null || words.Length == 0) return;
            // The second word names the target, matched case-insensitively against short names
            // with the first match winning; with no match, a targeted command falls through to the
            // state log at the end.
            Human target = words.Length > 1
                ? map.GetSpawnedEntities<Human>().FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, words[1], System.StringComparison.OrdinalIgnoreCase))
                : null;
            if (words[0] == "draft" && target != null) {
                target.Combat.IsDrafted = true;
                CombatCoreMod.Log("Treat wounded (dev): " + target.ShortNameOrLabel + " drafted");
            } else if (words[0] == "on" && target != null) {
                Set(target, true);
            } else if (words[0] == "pin") {
                DevPinned = true;
            } else if (words[0] == "bloodloss" && target != null && words.Length > 2
                       && float.TryParse(words[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float bl)) {
                // dev stress: an artery needs a fight nobody reproduces on demand
                FieldInfo bleed = typeof(ComplexHealthTracker).GetField("curBloodLoss", BindingFlags.Instance | BindingFlags.NonPublic);
                // The private blood-loss field is set by reflection and clamped to 0–0.99, so
                // "bloodloss <name> 1.5" stores 0.99; without a complex health tracker or the
                // field, nothing is set.
                ComplexHealthTracker ht = target.Health as ComplexHealthTracker;
                if (ht != null && bleed != null) {
                    bleed.SetValue(ht, System.Math.Clamp(bl, 0f, 0.99f));
                    CombatCoreMod.Log("Treat wounded (dev): " + target.ShortNameOrLabel
                        + " blood lost " + ht.BloodLoss.ToString("P0") + ", bleeding " + ht.BleedRate.ToString("0.00"));
                }
            } else if (words[0] == "select" && target != null) {
                Selection.Clear();
                Selection.Select(target);
            } else if (words[0] == "press") {
                // where the game (or another mod) has gone with the button: shown,
                // and pressed for a logged round trip
                Button b = GodotObject.IsInstanceValid(_lastButton) ? _lastButton : null;
                // The button is toggled only if it still exists and is visible in the tree; the
                // log says none, hidden or visible, and the pressed state.
                bool shown = b != null && b.IsVisibleInTree();
                if (shown) b.ButtonPressed = !b.ButtonPressed;
                CombatCoreMod.Log("Treat wounded (dev): button " + (b == null ? "none" : (shown ? "visible" : "hidden"))
                    + ", pressed " + (b?.ButtonPressed));
            } else if (words[0] == "shot" && words.Length > 1) {
                ((SceneTree) Godot.Engine.GetMainLoop()).Root.GetTexture().GetImage().SavePng(words[1]);
            } else {
                // Any other command logs the marked medics, the chosen flag and each colonist's
                // squad/role answers, with "-" for no answer.
                lock (Gate) CombatCoreMod.Log("Treat wounded (dev): medics [" + string.Join(", ", Medics.Select(m => m.ShortNameOrLabel).ToArray())
                    + "] chosen " + _chosen + "; colonists [" + string.Join(", ", Colonists(map).Select(
                        c => c.ShortNameOrLabel + " " + (Answer(c, "squad") ?? "-") + "/" + (Answer(c, "role") ?? "-")).ToArray()) + "]");
            }
        }
    }
}
