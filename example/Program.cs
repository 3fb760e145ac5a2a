// The game's part of Combat Core's example: loads the mod folder as the game's mod loader does (the
// game's decs, the mod's Assemblies/*.dll, then its Decs/ through the dec loader, whose Bootstrap dec
// starts the mod), builds the world a scenario describes and runs its lines, printing the mod's log as
// it grows. With --loader the mod is first started through CombatCoreMod.StartFromLoader with a spec
// of delegates backed by this program's own frame hook, as a mod loader would. The scenario format is
// in README.md ("Example").
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Ascent.AI;
using Ascent.DevTools;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

/// <summary>
/// Runs the example: module-level state below ties the scenario's commands together, and is cleared
/// whenever a world is made or closed.
/// </summary>
static class Program
{
    /// <summary>
    /// All numbers in scenario words and printed output use the invariant culture, so "1.5" reads
    /// the same on any locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Deleted before the mod loads, so PrintLog's byte offset starts at zero against a fresh file.
    /// </summary>
    static readonly string LogFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.log");
    /// <summary>
    /// Scenario names for spawned agents, matched case-insensitively; cleared by "map" and "close"
    /// because the agents belong to the old world.
    /// </summary>
    static readonly Dictionary<string, Agent> agents = new Dictionary<string, Agent>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, AgentGroup> groups = new Dictionary<string, AgentGroup>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last status string Watch printed for each agent, so only changes are printed again.
    /// </summary>
    static readonly Dictionary<Agent, string> watched = new Dictionary<Agent, string>();
    /// <summary>
    /// Every temp file written by "switch" or "trigger" lines; the finally block in Main deletes
    /// them all.
    /// </summary>
    static readonly List<string> written = new List<string>();
    /// <summary>
    /// Stays null unless --loader was given, so the "save" and "load" commands skip it otherwise.
    /// </summary>
    static LoaderHost loader;
    /// <summary>
    /// One snapshot only: a second "save" replaces the first, and "load" can be repeated from the
    /// same one.
    /// </summary>
    static Dictionary<string, object> saved;
    /// <summary>
    /// Byte position in the log file up to which lines have already been printed.
    /// </summary>
    static long logAt;
    static bool watch;

    static int Main(string[] args)
    {
        string scenario = null, modDir = null;
        bool viaLoader = false;
        // Any word other than the two flags becomes the scenario, so the last such word wins; a
        // trailing "--mod" with nothing after it is also taken as the scenario.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--loader") viaLoader = true;
            else if (args[i] == "--mod" && i + 1 < args.Length) modDir = args[++i];
            else scenario = args[i];
        }
        // Exit codes: 2 for bad usage or no mod folder, 1 for a failed scenario line, 0 when every
        // line ran.
        if (scenario == null)
        {
            Console.WriteLine("usage: dotnet run --project example -- SCENARIO [--loader] [--mod DIR]");
            return 2;
        }
        modDir ??= FindModFolder();
        if (modDir == null) { Console.WriteLine("no mod folder (src/bin/mod) above " + AppContext.BaseDirectory + "; build src or give --mod DIR"); return 2; }
        // Keeps each line's 1-based number for error messages; lines that are blank or only a #
        // comment yield no words and are dropped.
        var lines = File.ReadAllLines(scenario).Select((text, i) => (n: i + 1, words: Words(text))).Where(l => l.words.Length > 0).ToList();
        int line = 0;
        try
        {
            // Deleting a missing file does not throw, so a first run is fine.
            File.Delete(LogFile);
            // Switches are read when the mod starts, so they are written before it loads.
            foreach (var l in lines.Where(l => l.words[0] == "switch")) { line = l.n; Console.WriteLine("> " + string.Join(" ", l.words)); WriteFile(l.words); }
            // Errors while loading are not blamed on the last switch line.
            line = 0;
            LoadMod(modDir, viaLoader);
            PrintLog();
            // Switch lines already ran before loading, so they are skipped here.
            foreach (var l in lines.Where(l => l.words[0] != "switch"))
            {
                line = l.n;
                Console.WriteLine("> " + string.Join(" ", l.words));
                Run(l.words);
                PrintLog();
            }
            return 0;
        }
        catch (Exception e)
        {
            // Calls made through reflection (StartFromLoader, DynamicInvoke in Call) wrap the
            // mod's exception, so the inner one is shown instead.
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            PrintLog();
            Console.WriteLine((line > 0 ? scenario + " line " + line + ": " : "") + e.Message);
            return 1;
        }
        finally
        {
            // Runs on failure too, so a switch or trigger file left behind cannot affect the next
            // run.
            foreach (string f in written) File.Delete(f);
        }
    }

    // ---- loading ----

    static string FindModFolder()
    {
        // Walks up from the program's output directory; the first ancestor holding src/bin/mod
        // with the core assembly wins.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string m = Path.Combine(d.FullName, "src", "bin", "mod");
            if (File.Exists(Path.Combine(m, "Assemblies", "AshCombatCore.dll"))) return m;
        }
        return null;
    }

    static void LoadMod(string dir, bool viaLoader)
    {
        // The game's own decs load before any mod assembly or dec.
        GameDecs.Load();
        // Sorting by ordinal name makes load order independent of how the file system lists the
        // folder.
        var assemblies = Directory.GetFiles(Path.Combine(dir, "Assemblies"), "*.dll").OrderBy(f => f, StringComparer.Ordinal)
            .Select(Assembly.LoadFrom).ToArray();
        Console.WriteLine("game: loaded " + string.Join(", ", assemblies.Select(a => a.GetName().Name)) + " from " + dir);
        // The mod assembly is the one that defines CombatCoreMod; loading fails if none does.
        Assembly mod = assemblies.FirstOrDefault(a => a.GetType("AshCombatCore.CombatCoreMod") != null)
            ?? throw new Exception("no AshCombatCore.CombatCoreMod in " + Path.Combine(dir, "Assemblies"));
        // With --loader, StartFromLoader receives the spec before the Decs folder is read, so the
        // loader route is set up ahead of the dec-driven start.
        if (viaLoader)
        {
            // The mod's SaveLoad type is passed so the RegisterSaveData delegate can be built with
            // the exact type the mod expects.
            loader = new LoaderHost(mod.GetType("RenriMex.NativeKit.SaveLoad"));
            Console.WriteLine("loader: StartFromLoader with a spec of " + loader.Spec.Count + " delegates");
            mod.GetType("AshCombatCore.CombatCoreMod").GetMethod("StartFromLoader").Invoke(null, new object[] { loader.Spec });
        }
        new global::Dec.DecLoader(m => Console.WriteLine("dec loader: " + m), assemblies).AddFolder(Path.Combine(dir, "Decs")).Finish();
    }

    // ---- the scenario's commands ----

    static void Run(string[] w)
    {
        // Null until a "map" line runs; commands that place things call Need to fail with a clear
        // message.
        Map map = World.Active?.ActiveMap;
        switch (w[0])
        {
            case "map":
                // Width and height come from the second and third words.
                World.Create(Int(w, 1), Int(w, 2));
                agents.Clear(); groups.Clear(); watched.Clear(); Selection.Clear();
                break;
            // wall X Z DIR [N] [DEC]: North and South walls run along X, West and East along Z;
            // "wall 2 3 north 3" sets walls on tiles (2,3), (3,3) and (4,3), with "WoodenWall" as
            // the default dec.
            case "wall":
            {
                Need(map);
                var d = Enum.Parse<Direction>(w[3], true);
                int n = w.Length > 4 ? Int(w, 4) : 1;
                for (int i = 0; i < n; i++)
                    map.SetWall(Int(w, 1) + (d == Direction.North || d == Direction.South ? i : 0),
                        Int(w, 2) + (d == Direction.West || d == Direction.East ? i : 0), d, w.Length > 5 ? w[5] : "WoodenWall");
                break;
            }
            case "door": Need(map); map.AddDoor(Int(w, 1), Int(w, 2), Enum.Parse<Direction>(w[3], true)); break;
            // relation A B VALUE sets how faction A stands toward faction B.
            case "relation": Need(map); World.Active.FactionManager.SetRelationship(Faction(w[1]), Faction(w[2]), (float)Num(w, 3)); break;
            case "group":
            {
                Need(map);
                // group NAME FACTION OBJECTIVE X1 Z1 X2 Z2: the area is one layer high, Y from 0
                // to 1.
                var area = new AabbI(new Vector3I(Int(w, 4), 0, Int(w, 5)), new Vector3I(Int(w, 6), 1, Int(w, 7)));
                Objective o = w[3] switch
                {
                    "guard" or "raid" => new Objective_GuardArea(area),
                    "visit" => new Objective_VisitBase(area, World.Active.Time.CurrentTime),
                    _ => throw new Exception("objective is guard, visit or raid"),
                };
                // A group given an existing name replaces the earlier one in the table.
                groups[w[1]] = map.AgentGroupManager.MakeGroup(Faction(w[2]), o);
                break;
            }
            case "leave":
            {
                // Only a group whose objective is a visit can be sent home; it leaves toward tile
                // X,Z.
                var v = Group(w[1]).Objective as Objective_VisitBase ?? throw new Exception(w[1] + " is not visiting");
                v.IsLeaving = true;
                v.LeavePoint = new Vector3I(Int(w, 2), 0, Int(w, 3));
                break;
            }
            case "agent": Spawn(map, w); break;
            case "item": Need(map); map.SpawnItem(w[1], Int(w, 2), new Vector3I(Int(w, 3), 0, Int(w, 4))); break;
            case "wound": Wound(Pawn(w[1]), w[2], Num(w, 3), w.Length > 4 ? w[4] : "Ballistic"); break;
            case "draft":
            {
                Agent a = Pawn(w[1]);
                // "draft NAME" drafts and "draft NAME off" undrafts; undrafting also drops any
                // ordered target.
                a.Combat.IsDrafted = w.Length < 3 || w[2] != "off";
                if (!a.Combat.IsDrafted) a.Combat.AttackTarget = null;
                // Has the agent choose its task now rather than on a later frame.
                a.RefreshActiveTask();
                break;
            }
            case "attack":
            {
                Agent a = Pawn(w[1]);
                // An attack order drafts the agent first.
                a.Combat.IsDrafted = true;
                a.Combat.AttackTarget = Pawn(w[2]);
                a.RefreshActiveTask();
                break;
            }
            case "move":
            {
                Agent a = Pawn(w[1]);
                // Clears the target and the task queue so the move is the only thing queued.
                a.Combat.AttackTarget = null;
                a.Tasks.Clear();
                a.Tasks.Add(new TaskMove(a, new Vector3I(Int(w, 2), 0, Int(w, 3)).ToWorldSpace(), moveExactTile: true));
                a.RefreshActiveTask();
                break;
            }
            case "overwatch": Pawn(w[1]).Combat.SetOverwatchTarget(new Vector3I(Int(w, 2), 0, Int(w, 3))); break;
            case "frames": Frames(Int(w, 1)); break;
            // Counts 60 frames per second, so "seconds 1.5" runs 90 frames.
            case "seconds": Frames((int)Math.Round(Num(w, 1) * 60)); break;
            case "watch": watch = w.Length < 2 || w[1] != "off"; break;
            case "state": State(w.Skip(1).ToArray()); break;
            case "dev":
            {
                string label = string.Join(" ", w.Skip(1));
                // "dev" with no label lists every dev menu entry instead of running one.
                if (label == "") { foreach (var e in DevMenu.Entries) Console.WriteLine("  " + e.Heading + " / " + e.Label); break; }
                if (!DevMenu.Run(label)) throw new Exception("no dev command '" + label + "'");
                break;
            }
            case "trigger":
                // The file's name comes from the second word and its content from the rest.
                WriteFile(w);
                Thread.Sleep(600);   // the mod polls for a missing file at most twice a second of real time
                break;
            case "call": Call(w); break;
            case "training": Training(w.Skip(1)); break;
            case "behaviour": Behaviour(w); break;
            // Installs the other mod from inside the running game.
            case "mentalstates": MentalStates.MentalStatesMod.Install(); break;
            case "alerts":
                foreach (AlertDec d in global::Dec.Database<AlertDec>.List)
                    Console.WriteLine("  " + d.DecName + (d.Displayed ? ": shown" : ": not shown"));
                break;
            case "click":
            {
                AlertDec d = global::Dec.Database<AlertDec>.Get(w[1]) ?? throw new Exception("no alert " + w[1]);
                // The click still runs; the line only tells the reader it is expected to do
                // nothing.
                if (!d.Displayed) Console.WriteLine("  " + w[1] + " is not shown; the click does nothing");
                d.Click();
                Console.WriteLine("  camera at " + P(CameraManager.Position));
                break;
            }
            case "buttons": Buttons(Pawn(w[1])); break;
            case "press":
            {
                string label = string.Join(" ", w.Skip(2));
                // press NAME LABEL matches a button by its text or node name, ignoring case, and
                // toggles it.
                Button b = Buttons(Pawn(w[1]), false).FirstOrDefault(x => string.Equals(x.Text, label, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.Name, label, StringComparison.OrdinalIgnoreCase)) ?? throw new Exception("no button " + label);
                if (!b.IsVisibleInTree()) throw new Exception("button " + label + " is hidden");
                b.ButtonPressed = !b.ButtonPressed;
                Console.WriteLine("  pressed " + b.Text + ": now " + (b.ButtonPressed ? "on" : "off"));
                break;
            }
            case "save":
                // The game's save data is taken first, then the loader's own kept strings.
                saved = SaveData.Save();
                loader?.Save();
                Console.WriteLine("  saved: " + string.Join(", ", saved.Select(kv => kv.Key + "=" + Show(kv.Value))));
                break;
            case "load":
                // Fails if no "save" has run yet.
                SaveData.Load(saved ?? throw new Exception("nothing saved"));
                loader?.Load();
                Console.WriteLine("  loaded");
                break;
            case "close":
                // One frame runs after closing so frame hooks, the loader's included, see the
                // world gone.
                World.Close();
                agents.Clear(); groups.Clear(); watched.Clear(); Selection.Clear();
                Frames(1);
                break;
            default: throw new Exception("unknown command '" + w[0] + "'");
        }
    }

    // agent NAME FACTION X Z [weapon=DEC] [rounds=N] [reserve=N] [medicine=N] [skill=N] [wound=PART:AMOUNT[:TYPE[:treated]]]...
//   [downed] [drafted] [group=G]
    static void Spawn(Map map, string[] w)
    {
        Need(map);
        // Options after the fifth word split at the first '=' only; a word without '=' maps to "",
        // so flags like "downed" work through Contains.
        var o = w.Skip(5).Select(x => x.Split('=', 2)).ToLookup(x => x[0], x => x.Length > 1 ? x[1] : "");
        // A repeated option takes its last value, while repeated wound options are all applied.
        int Opt(string k, int d) => o[k].Any() ? int.Parse(o[k].Last(), Inv) : d;
        Human h = map.SpawnHuman(w[1], Faction(w[2]), new Vector3I(Int(w, 3), 0, Int(w, 4)), o["weapon"].LastOrDefault(),
            Opt("rounds", -1), Opt("reserve", 0), Opt("medicine", 0), Opt("skill", 0));
        agents[w[1]] = h;
        foreach (string wound in o["wound"])
        {
            string[] p = wound.Split(':');
            Wound(h, p[0], double.Parse(p[1], Inv), p.Length > 2 ? p[2] : "Ballistic");
            // A fourth field "treated" treats the injury just added.
            if (p.Length > 3 && p[3] == "treated") h.Health.AllInjuries.Last().Treat(0.5f);
        }
        // "downed" wounds the legs 10 at a time, left and right in turn, stopping once the agent
        // is downed or after 12 hits.
        for (int i = 0; o.Contains("downed") && !h.Health.IsDowned && i < 12; i++)
            Wound(h, i % 2 == 0 ? "LeftLeg" : "RightLeg", 10, "Ballistic");
        if (o.Contains("drafted")) h.Combat.IsDrafted = true;
        if (o.Contains("group")) Group(o["group"].Last()).Add(h);
    }

    /// <summary>
    /// An unknown damage type throws before any damage is dealt.
    /// </summary>
    static void Wound(Agent a, string part, double amount, string type) =>
        a.Health.Damage(new DamageData { Amount = (float)amount, Type = global::Dec.Database<DamageTypeDec>.Get(type) ?? throw new Exception("no damage type " + type), HitPart = part });

    static void Frames(int n)
    {
        // The program drives Godot's main loop itself, one RunFrame per game frame.
        var tree = (SceneTree)Godot.Engine.GetMainLoop();
        for (int i = 0; i < n; i++)
        {
            tree.RunFrame();
            // Watch runs after every frame, so a change lasting a single frame still prints.
            if (watch) Watch();
        }
    }

    // Prints each agent whose task (or the core's job for it) changed this frame.
    static void Watch()
    {
        foreach (Agent a in agents.Values)
        {
            // The status combines the task type name with the core's job, so a job change alone
            // also prints.
            string now = a.Health.IsDead ? "dead" : (a.ActiveTask?.GetType().Name ?? "no task") + Job(a);
            // The first time an agent is seen it is always printed, since it has no entry yet.
            if (watched.TryGetValue(a, out string was) && was == now) continue;
            watched[a] = now;
            Console.WriteLine($"  {Clock()} {a.ShortNameOrLabel}: {now} {(a.ActiveTask == null ? "" : "'" + a.ActiveTask.InfoReadoutString + "'")}");
        }
    }

    static void State(string[] names)
    {
        Console.WriteLine("  " + Clock());
        // With no names given, every agent in the table is listed.
        foreach (Agent a in names.Length > 0 ? names.Select(Pawn) : agents.Values)
        {
            var hp = a.Health;
            Weapon gun = a.Inventory.PrimaryWeapon;
            // For a gun that uses ammo: rounds in the magazine, magazine size, and reserve rounds
            // stored in the inventory.
            string rounds = gun == null ? "unarmed" : gun.UsesAmmo
                ? $"{gun.WeaponDec.DecName} {gun.CurrentAmmo}/{gun.WeaponDec.MagazineSize} +{a.Inventory.GetStoredQuantity(gun.WeaponDec.Ammo)}" : gun.WeaponDec.DecName;
            // A living agent that is not spawned has no meaningful position, so it shows as off
            // the map.
            string at = a.IsSpawned || hp.IsDead ? "at " + P(a.PositionWorld) : "off the map";
            Console.WriteLine($"  {a.ShortNameOrLabel,-8} {a.Faction?.DecName,-8} {at}  {a.Posture.GetCurrentPosture().DecName,-9}"
                + $" task {(a.ActiveTask == null ? "none" : a.ActiveTask.GetType().Name + " '" + a.ActiveTask.InfoReadoutString + "'")}{Job(a)}");
            Console.WriteLine($"           health {hp.HealthRatio:P0}{(hp.IsDead ? " DEAD" : hp.IsDowned ? " DOWNED" : "")}, bleeding {hp.BleedRate:0.##}/h,"
                + $" blood lost {hp.BloodLoss:P0}, {rounds}{(a.Combat.IsDrafted ? ", drafted" : "")}"
                + $"{(a.Mental.InMentalState ? ", mental state " + a.Mental.State.DecName : "")}{(a.Group != null ? ", in a group" : "")}");
        }
    }

    /// <summary>
    /// Looks up the surface without requiring it, so nothing is added when the core is not
    /// published, has no CoreJobOf, or returns no job.
    /// </summary>
    static string Job(Agent a) => Surface(false)?.GetValueOrDefault("CoreJobOf") is Func<object, string> f && f(a) is string j ? " [core: " + j + "]" : "";

    // ---- as another mod: surface calls, a training source, a behaviour ----

    static Dictionary<string, object> Surface(bool must = true)
    {
        Func<object> f = null;
        // The registry is shared through AppDomain data and locked while read; it maps capability
        // keys to factories.
        if (AppDomain.CurrentDomain.GetData("renrimex.native.capabilities") is IDictionary reg)
            lock (reg) f = reg.Contains("renrimex.combat/core@1") ? reg["renrimex.combat/core@1"] as Func<object> : null;
        // The factory runs on every lookup; a result that is not a string-keyed dictionary counts
        // as not published.
        var s = f?.Invoke() as Dictionary<string, object>;
        if (s == null && must) throw new Exception("renrimex.combat/core@1 is not published");
        return s;
    }

    static void Call(string[] w)
    {
        // call NAME ARGS...: the member must be a delegate on the core's surface.
        var d = Surface().GetValueOrDefault(w[1]) as Delegate ?? throw new Exception("the surface has no " + w[1]);
        ParameterInfo[] ps = d.GetType().GetMethod("Invoke").GetParameters();
        // The argument count is checked against the delegate's Invoke signature, and the message
        // lists the expected parameters.
        if (w.Length - 2 != ps.Length)
            throw new Exception(w[1] + " takes " + ps.Length + ": " + string.Join(", ", ps.Select(p => p.ParameterType.Name + " " + p.Name)));
        object[] args = ps.Select((p, i) => Arg(w[i + 2], p.ParameterType, w[1])).ToArray();
        object answer = d.DynamicInvoke(args);
        // A void delegate prints "done"; otherwise its answer is formatted by Show.
        Console.WriteLine("  " + w[1] + (d.GetType().GetMethod("Invoke").ReturnType == typeof(void) ? " done" : " → " + Show(answer)));
    }

    // A word of the scenario as a value of the parameter's type.
    static object Arg(string s, Type t, string member)
    {
        // The word "null" passes null for any parameter type.
        if (s == "null") return null;
        if (t == typeof(string)) return s;
        if (t == typeof(bool)) return bool.Parse(s);
        // A double array is written as comma-separated numbers, such as "0.5,1,2".
        if (t == typeof(double[])) return s.Split(',').Select(x => double.Parse(x, Inv)).ToArray();
        if (t.IsPrimitive) return Convert.ChangeType(s, t, Inv);
        // For object parameters, "a+b" becomes a list of agents; a single name is looked up as an
        // agent, then as a group, and throws if neither exists.
        if (t == typeof(object)) return s.Contains('+') ? s.Split('+').Select(Pawn).Cast<object>().ToList()
            : (object)agents.GetValueOrDefault(s) ?? (object)groups.GetValueOrDefault(s) ?? Pawn(s);
        // The word "print" builds a delegate of the parameter's type that prints whatever it is
        // called with and returns null.
        if (typeof(Delegate).IsAssignableFrom(t) && s == "print")
            return Make(t, a => { Console.WriteLine($"  {Clock()} {member} heard: {string.Join(", ", a.Select(Show))}"); return null; });
        if (typeof(Delegate).IsAssignableFrom(t))
        {
            // NAME=ANSWER;...: a source answering those pawns, each in the delegate's return type (a spec as k:v,k:v).
            Type r = t.GetMethod("Invoke").ReturnType;
            // Each answer is converted to the delegate's return type with ',' turned into ';' and
            // ':' into '=', so "Bob=tier:Elite,rank:2" answers Bob with {tier="Elite", rank="2"}.
            var answers = s.Split(';').Select(x => x.Split('=', 2)).ToDictionary(x => x[0],
                x => x.Length < 2 ? null : Arg(x[1].Replace(',', ';').Replace(':', '='), r, member), StringComparer.OrdinalIgnoreCase);
            // Pawns with no listed answer, and first arguments that are not agents, get null.
            return Make(t, a => a[0] is Agent p ? answers.GetValueOrDefault(p.ShortNameOrLabel) : null);
        }
        // Dictionary values stay strings; a key with no '=' gets "".
        if (t == typeof(Dictionary<string, object>))
            return s.Split(';').Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => (object)(x.Length > 1 ? x[1] : ""));
        throw new Exception("cannot read '" + s + "' as " + t.Name);
    }

    // training NAME=TIER ...: a source that answers those pawns' tiers, as a mod would add one.
    static void Training(IEnumerable<string> pairs)
    {
        // A name listed twice throws, because ToDictionary rejects duplicate keys.
        var tiers = pairs.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
        var add = (Action<string, Func<object, Dictionary<string, object>>>)Surface()["AddTrainingSource"];
        // The source is added under the owner "example" and answers null for any pawn not listed.
        add("example", p => p is Agent a && tiers.TryGetValue(a.ShortNameOrLabel, out string t) ? new Dictionary<string, object> { ["tier"] = t } : null);
    }

    // behaviour ID ANCHOR PRIORITY SIDES X,Z|throw: another mod's behaviour through Register; it sends each pawn
    // of those sides it is asked about to tile X,Z (nothing once there), or throws on every call.
    static void Behaviour(string[] w)
    {
        // The sixth word is "throw" or a tile given as X,Z.
        int[] at = w[5] == "throw" ? null : w[5].Split(',').Select(x => int.Parse(x, Inv)).ToArray();
        Func<object, object> decide = p =>
        {
            if (at == null) throw new InvalidOperationException("the example's behaviour throws on purpose");
            var tile = new Vector3I(at[0], 0, at[1]);
            // Returns a fresh move each time it is asked, until the pawn stands on the tile.
            return p is Agent a && a.PositionWorld.ToMapSpace() != tile ? new TaskMove(a, tile.ToWorldSpace(), moveExactTile: true) : null;
        };
        var spec = new Dictionary<string, object>
        {
            ["id"] = w[1], ["owner"] = "example", ["anchor"] = w[2], ["priority"] = Int(w, 3), ["sides"] = w[4], ["decide"] = decide,
        };
        var register = (Func<Dictionary<string, object>, string>)Surface()["Register"];
        // Register answers null on success, or a message saying why the spec was refused.
        Console.WriteLine("  Register → " + (register(spec) ?? "registered"));
    }

    // ---- the player's UI ----

    // Selects the human; the game's frame builds its action buttons, which are listed.
    static List<Button> Buttons(Agent a, bool print = true)
    {
        // Selecting a new agent costs one frame so the game can build its bar; an agent already
        // selected costs none.
        if (!Selection.Selected.Contains(a)) { Selection.Clear(); Selection.Select(a); Frames(1); }
        // A bar queued for deletion belongs to an earlier selection and is passed over.
        var bar = GameRoot.MainNode.GetChildren().FirstOrDefault(n => n.Name == "ActionBar" && !n.IsQueuedForDeletion());
        var list = new List<Button>();
        // Collects buttons depth-first at every level under the bar.
        void Collect(Node n) { foreach (Node c in n.GetChildren()) { if (c is Button b) list.Add(b); Collect(c); } }
        if (bar != null) Collect(bar);
        if (print)
            foreach (Button b in list)
                Console.WriteLine($"  button {b.Text}: {(b.ButtonPressed ? "on" : "off")}{(b.Icon == null ? ", no icon" : "")}{(b.IsVisibleInTree() ? "" : " (hidden)")}");
        return list;
    }

    // ---- helpers ----

    static void WriteFile(string[] w)
    {
        // The temp file name ends with the second word and holds the remaining words.
        string f = Path.Combine(Path.GetTempPath(), "ashcombatcore." + w[1]);
        File.WriteAllText(f, string.Join(" ", w.Skip(2)));
        written.Add(f);
    }

    // Prints what the mod's log gained since last time, without the clock stamps.
    static void PrintLog()
    {
        if (!File.Exists(LogFile)) return;
        // The share flags let the mod keep writing to, or deleting, the log while it is read here.
        using var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than the saved offset has been replaced, so reading restarts from its
        // beginning.
        if (s.Length < logAt) logAt = 0;
        s.Position = logAt;
        string text = new StreamReader(s).ReadToEnd();
        // Only complete lines are printed; a partly written last line stays for the next call.
        int end = text.LastIndexOf('\n') + 1;
        // The offset counts bytes while the text counts characters, so it advances by the UTF-8
        // size of what was consumed.
        logAt += System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, end));
        foreach (string l in text.Substring(0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Console.WriteLine("  log: " + Regex.Replace(l.TrimEnd('\r'), @"^\d\d:\d\d:\d\d  ", ""));
    }

    static string[] Words(string line)
    {
        // The '#' cut happens before quotes are parsed, so a '#' inside quotes also ends the line.
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        // A quoted run becomes one word without its quotes; other words split on whitespace.
        return Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
    }

    /// <summary>
    /// Game time in seconds divided by the game's time scale, printed to two decimals.
    /// </summary>
    static string Clock() => "t=" + ((World.Active?.Time.CurrentTime.TotalSeconds ?? 0) / GameRoot.TimeScale).ToString("0.00", Inv) + "s";

    static string P(Godot.Vector3 v) => string.Format(Inv, "{0:0.0},{1:0.0},{2:0.0}", v.X, v.Y, v.Z);

    /// <summary>
    /// Case order matters: strings and dictionaries are enumerable, so they must match before
    /// IEnumerable; a list holding 1.5 and "a" prints as [1.5, "a"].
    /// </summary>
    static string Show(object o) => o switch
    {
        null => "null",
        string s => "\"" + s + "\"",
        Entity e => e.ShortNameOrLabel,
        IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => k + "=" + Show(d[k]))) + "}",
        IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Show)) + "]",
        double or float => ((IFormattable)o).ToString("0.###", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => o.ToString(),
    };

    static int Int(string[] w, int i) => int.Parse(Word(w, i), Inv);
    static double Num(string[] w, int i) => double.Parse(Word(w, i), Inv);
    /// <summary>
    /// A missing word throws with the command's name rather than an index error.
    /// </summary>
    static string Word(string[] w, int i) => i < w.Length ? w[i] : throw new Exception(w[0] + ": too few words");
    static void Need(Map map) { if (map == null) throw new Exception("no world yet: start with 'map W H'"); }
    static FactionDec Faction(string n) => global::Dec.Database<FactionDec>.Get(n) ?? throw new Exception("no faction " + n);
    static AgentGroup Group(string n) => groups.GetValueOrDefault(n) ?? throw new Exception("no group " + n);
    static Agent Pawn(string n) => agents.GetValueOrDefault(n) ?? throw new Exception("no agent " + n);

    /// <summary>A delegate of the type whose call hands its arguments to `body`.</summary>
    internal static Delegate Make(Type type, Func<object[], object> body)
    {
        // Builds, at run time, a delegate of a type known only then: parameters are boxed into an
        // object array, body runs, and its result is converted to the return type or discarded for
        // void.
        MethodInfo invoke = type.GetMethod("Invoke");
        var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        Expression call = Expression.Invoke(Expression.Constant(body),
            Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
        call = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
        return Expression.Lambda(type, call, ps).Compile();
    }
}

/// <summary>A mod loader's host for the mod, behind the spec of delegates StartFromLoader takes: its
/// own hook on the engine's frame runs the passes, raises WorldClosed, and keeps save data.</summary>
sealed class LoaderHost
{
    /// <summary>
    /// Each pass runs on frames where the frame count divides by its period.
    /// </summary>
    readonly List<(int every, Action run)> passes = new List<(int, Action)>();
    readonly Dictionary<string, List<Action<object>>> handlers = new Dictionary<string, List<Action<object>>>();
    /// <summary>
    /// For each key, the mod's save function, its load delegate, and the string kept at the last
    /// Save.
    /// </summary>
    readonly Dictionary<string, (Func<string> save, Delegate load, string kept)> saves = new Dictionary<string, (Func<string>, Delegate, string)>();
    /// <summary>
    /// A failure message already printed is not printed again.
    /// </summary>
    readonly HashSet<string> failed = new HashSet<string>();
    readonly Type saveLoad;
    long frame;
    bool hadWorld;

    public LoaderHost(Type saveLoad)
    {
        this.saveLoad = saveLoad;
        ((SceneTree)Godot.Engine.GetMainLoop()).ProcessFrame += Frame;
        // Action<string, int, Func<string>, Action<SaveLoad>> is built through reflection because
        // SaveLoad lives in the mod assembly.
        Type registerSave = typeof(Action<,,,>).MakeGenericType(typeof(string), typeof(int), typeof(Func<string>), typeof(Action<>).MakeGenericType(saveLoad));
        Spec = new Dictionary<string, object>
        {
            ["Route"] = "mod loader",
            ["OnGameTick"] = (Action<Action>)(run => passes.Add((1, run))),
            ["ScheduleEvery"] = (Action<int, Action>)((n, run) => passes.Add((Math.Max(1, n), run))),
            ["AddDevCommand"] = (Action<string, string, Action>)DevMenu.Add,
            ["TryQuery"] = (Func<string, string, int, object>)Query,
            ["Subscribe"] = (Action<string, Action<object>>)((e, h) => { if (!handlers.ContainsKey(e)) handlers[e] = new List<Action<object>>(); handlers[e].Add(h); }),
            ["Emit"] = (Action<string, object>)Emit,
            ["RegisterSaveData"] = Program.Make(registerSave, a => { saves[(string)a[0]] = ((Func<string>)a[2], (Delegate)a[3], null); return null; }),
        };
    }

    public Dictionary<string, object> Spec { get; }

    static object Query(string owner, string name, int version)
    {
        Func<object> f = null;
        if (AppDomain.CurrentDomain.GetData("renrimex.native.capabilities") is IDictionary reg)
            lock (reg) f = reg[owner + "/" + name + "@" + version] as Func<object>;
        // Null when there is no registry or no factory under the key.
        return f?.Invoke();
    }

    void Emit(string e, object data)
    {
        // The handler list is copied so a handler may subscribe during Emit; each handler's
        // exception is caught so the rest still run.
        foreach (var h in handlers.GetValueOrDefault(e)?.ToArray() ?? Array.Empty<Action<object>>())
            try { h(data); } catch (Exception ex) { Console.WriteLine("loader: " + e + " handler failed: " + ex.Message); }
    }

    void Frame()
    {
        frame++;
        bool hasWorld = World.Active != null;
        // WorldClosed fires once, on the first frame with no world after one with a world.
        if (hadWorld && !hasWorld) Emit("WorldClosed", null);
        hadWorld = hasWorld;
        // Passes are copied so a pass may add passes while they run.
        foreach (var (every, run) in passes.ToArray())
        {
            // A pass with period 5 runs on frames 5, 10, 15 and so on.
            if (frame % every != 0) continue;
            try { run(); }
            catch (Exception ex) { if (failed.Add(ex.Message)) Console.WriteLine("loader: a pass failed: " + ex.Message); }
        }
    }

    public void Save()
    {
        foreach (string k in saves.Keys.ToList())
        {
            // Calls each save function and keeps its string; the printed length is blank if it
            // returned null.
            saves[k] = (saves[k].save, saves[k].load, saves[k].save());
            Console.WriteLine("  loader: kept save data " + k + " (" + saves[k].kept?.Length + " chars)");
        }
    }

    public void Load()
    {
        // Each load delegate gets a new SaveLoad built with its parameterless constructor.
        foreach (var kv in saves) kv.Value.load.DynamicInvoke(Activator.CreateInstance(saveLoad));
    }
}
