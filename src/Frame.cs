using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AshCombatCore
{
	/// <summary>Which side of the fight a pawn is on.</summary>
	public static class Sides
	{
		public static Side Classify(bool isPlayerFaction, Band bandTowardColony) =>
			isPlayerFaction ? Side.Colony :
				bandTowardColony == Band.Friendly ? Side.Ally :
				bandTowardColony == Band.Hostile ? Side.Hostile : Side.Neutral;

		/// <summary>"colony,ally" → Side bits. Unknown names ignored.</summary>
		public static Side Parse(IEnumerable<string> names)
		{
			Side s = Side.None;
			foreach (string n in names ?? Enumerable.Empty<string>())
				switch ((n ?? "").Trim().ToLowerInvariant())
				{
					case "colony": case "c": s |= Side.Colony; break;
					case "allies": case "ally": case "a": s |= Side.Ally; break;
					case "neutral": case "neutrals": case "n": s |= Side.Neutral; break;
					case "hostile": case "hostiles": case "h": s |= Side.Hostile; break;
					case "all": s |= Side.All; break;
				}
			return s;
		}
	}

	/// <summary>
	/// A pawn's training as answered by a provider: tier, discipline (0..1) and the
	/// values that ride along with them.
	/// </summary>
	public struct Training
	{
		public TrainingTier Tier;
		public double Discipline;
		public bool Pinned;

		public bool Shaken;

		/// <summary>Provenance, ride-along: which provider answered. Never branched on.</summary>
		public string Source;

		/// <summary>
		/// How break thresholds are scaled (1 = standard trooper). NaN = ask the
		/// tier: veteran 1.25, trained 1.1, recruit 1.0, otherwise 1.4.
		/// </summary>
		public double Resilience;

		public bool VeteranUnit;

		public bool Drilled;

		public bool FireAndCover;

		public bool Officer;

		/// <summary>Captaincy, 0–100.</summary>
		public int Captaincy;

		/// <summary>Rally bonus, 0–0.5.</summary>
		public double RallyBonus;

		/// <summary>Mood (NaN = unreported).</summary>
		public double Mood;

		public static Training Default => new Training
		{
			Tier = TrainingTier.Trained, Discipline = 0.5, Source = "default", Resilience = double.NaN,
			Mood = double.NaN, DecayMult = 1.0
		};

		public static double TierResilience(TrainingTier t) =>
			t == TrainingTier.Veteran ? 1.25 : t == TrainingTier.Trained ? 1.10 :
			t == TrainingTier.Recruit ? 1.00 : 1.40;

		/// <summary>Resilience with NaN/below-1 defaults filled in one place.</summary>
		public double EffectiveResilience =>
			!double.IsNaN(Resilience) && Resilience >= 1 ? Resilience : TierResilience(Tier);

		/// <summary>
		/// Readiness decay multiplier; 1 when unreported or not positive.
		/// </summary>
		public double DecayMult;

		public static bool TryFrom(
			IDictionary<string, object> answer, string source, out Training t)
		{
			t = Default;
			if (answer == null) return false;
			t.Source = source ?? "provider";

			if (answer.TryGetValue("tier", out object tv) && tv != null)
			{
				// Words, or a number 0..3.
				if (tv is string s && Enum.TryParse<TrainingTier>(s, true, out var byName))
					t.Tier = byName;
				else if (!(tv is string))
					try
					{
						int ti = Convert.ToInt32(tv);
						if (ti >= 0 && ti <= 3) t.Tier = (TrainingTier)ti;
					}
					catch { }
			}
			if (answer.TryGetValue("discipline", out object dv) && dv != null)
				try { t.Discipline = Math.Max(0, Math.Min(1, Convert.ToDouble(dv))); }
				catch { }
			if (answer.TryGetValue("pinned", out object pv) && pv is bool pb) t.Pinned = pb;
			if (answer.TryGetValue("shaken", out object kv) && kv is bool kb) t.Shaken = kb;
			t.Resilience = Dbl("resilience", double.NaN);
			t.Mood = Dbl("mood", double.NaN);
			t.DecayMult = Dbl("decayMult", 1.0);
			if (!(t.DecayMult > 0)) t.DecayMult = 1.0;
			t.VeteranUnit = BoolAns("veteranUnit");
			t.Drilled = BoolAns("drilled");
			t.FireAndCover = BoolAns("fireAndCover");
			t.Officer = BoolAns("officer");
			t.Captaincy = (int)Math.Max(0, Math.Min(100, Dbl("captaincy", 0)));
			t.RallyBonus = Math.Max(0, Math.Min(0.5, Dbl("rallyBonus", 0)));
			return true;

			double Dbl(string k, double dflt)
			{
				if (!answer.TryGetValue(k, out object o) || o == null) return dflt;
				try { return Convert.ToDouble(o); } catch { return dflt; }
			}
			bool BoolAns(string k) =>
				answer.TryGetValue(k, out object o) && o is bool b && b;
		}
	}

	/// <summary>One declared behaviour.</summary>
	public sealed class Behaviour
	{
		public string Id, Owner;
		public Anchor Anchor;
		/// <summary>Higher deals first. Ties by Id (ordinal) — registration order never decides.</summary>
		public int Priority;
		public Side Sides;
		public bool Enabled = true;
		public Func<object, object> Decide;
		/// <summary>Checked = evaluated; Fired = produced a task.</summary>
		public long Checked, Fired, Errors;
		public string LastError;
		/// <summary>Errors before self-disabling.</summary>
		public const int MaxErrors = 20;
	}

	/// <summary>
	/// The decision seat: decides in a named order, and says which behaviour decided.
	/// </summary>
	public sealed class Registry
	{
		readonly Dictionary<string, Behaviour> _byId =
			new Dictionary<string, Behaviour>(StringComparer.Ordinal);
		readonly Dictionary<Anchor, Behaviour[]> _ordered = new Dictionary<Anchor, Behaviour[]>();
		readonly object _gate = new object();
		/// <summary>Which behaviour produced each task we handed out. Weak keys: the table's
		/// entries do not keep an aborted task alive.</summary>
		readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Behaviour>
			_issued = new System.Runtime.CompilerServices.ConditionalWeakTable<object, Behaviour>();

		public IReadOnlyCollection<Behaviour> All
		{
			get { lock (_gate) return _byId.Values.ToList(); }
		}

		/// <summary>Null on success, reason otherwise.</summary>
		public string Register(Behaviour b)
		{
			if (b == null || string.IsNullOrWhiteSpace(b.Id)) return "a behaviour needs an id";
			if (b.Decide == null) return b.Id + ": no decide function";
			if (b.Sides == Side.None) return b.Id + ": no sides";
			lock (_gate)
			{
				// Re-register by the same owner replaces. A DIFFERENT owner under the
				// same id is refused.
				if (_byId.TryGetValue(b.Id, out var ex) &&
					!string.Equals(ex.Owner, b.Owner, StringComparison.Ordinal))
					return b.Id + ": already registered by " + ex.Owner;
				_byId[b.Id] = b;
				Reorder();
			}
			return null;
		}

		public bool Unregister(string id, string owner)
		{
			lock (_gate)
			{
				if (id == null || !_byId.TryGetValue(id, out var ex)) return false;
				if (owner != null && !string.Equals(ex.Owner, owner, StringComparison.Ordinal)) return false;
				_byId.Remove(id);
				Reorder();
				return true;
			}
		}

		public Behaviour Get(string id) { lock (_gate) return id != null && _byId.TryGetValue(id, out var b) ? b : null; }

		/// <summary>The ordered table for an anchor. Snapshot — callers may hold it.</summary>
		public Behaviour[] For(Anchor a)
		{
			lock (_gate) return _ordered.TryGetValue(a, out var o) ? o : Array.Empty<Behaviour>();
		}

		void Reorder()
		{
			_ordered.Clear();
			foreach (Anchor a in Enum.GetValues(typeof(Anchor)))
				_ordered[a] = _byId.Values
					.Where(b => b.Anchor == a)
					.OrderByDescending(b => b.Priority)
					.ThenBy(b => b.Id, StringComparer.Ordinal)
					.ToArray();
		}

		/// <summary>Time one consult, billed to the behaviour's id in Perf.</summary>
		private static object Timed(Behaviour b, object pawn)
		{
			long t0 = Stopwatch.GetTimestamp();
			try { return b.Decide(pawn); }
			finally { Perf.Add(b.Id, Stopwatch.GetTimestamp() - t0); }
		}

		/// <summary>The behaviour that produced the task, if we handed it out.
		/// Null for tasks we did not build.</summary>
		public Behaviour IssuedBy(object task) =>
			task != null && _issued.TryGetValue(task, out var b) ? b : null;

		/// <summary>
		/// Consult anchor's table for one side; first non-null wins. A decide that throws
		/// loses that behaviour a strike, never the pawn a decision — and if it keeps
		/// throwing it goes quiet.
		/// </summary>
		public object Dispatch(Anchor anchor, Side side, object pawn,
			out Behaviour chosen, Action<Behaviour, Exception> onError = null)
		{
			chosen = null;
			foreach (var b in For(anchor))
			{
				if (!b.Enabled || (b.Sides & side) == 0) continue;
				b.Checked++;
				object t;
				try { t = Timed(b, pawn); }
				catch (Exception ex)
				{
					b.Errors++;
					b.LastError = ex.GetType().Name + ": " + ex.Message;
					if (b.Errors >= Behaviour.MaxErrors) b.Enabled = false;
					onError?.Invoke(b, ex);
					continue;
				}
				if (t != null)
				{
					b.Fired++;
					chosen = b;
					try { _issued.AddOrUpdate(t, b); } catch { }
					return t;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// What one unit's people believe about the fight: the last known position of each
	/// enemy, keyed by whatever handle the caller reports by.
	///
	/// <para>NOT thread-safe, on purpose.</para>
	/// </summary>
	public sealed class UnitBoard
	{
		public readonly string UnitId;
		readonly Dictionary<object, Sighting> _sightings = new Dictionary<object, Sighting>();

		public UnitBoard(string unitId) { UnitId = unitId; }

		public sealed class Sighting
		{
			/// <summary>Whatever handle the caller keys reports by.</summary>
			public object Enemy;
			public double X, Y, Z;
			public double SeenAt;
			public object SeenBy;
			public bool Flank;
		}

		public IReadOnlyCollection<Sighting> Sightings => _sightings.Values;

		public void See(object enemy, double x, double y, double z, double now, object by, bool flank = false)
		{
			if (enemy == null) return;
			if (_sightings.TryGetValue(enemy, out var prev) && prev.SeenAt > now) return;
			_sightings[enemy] = new Sighting
			{ Enemy = enemy, X = x, Y = y, Z = z, SeenAt = now, SeenBy = by, Flank = flank };
		}

		/// <summary>The sightings flagged as flankers, newest first.</summary>
		public IEnumerable<Sighting> Flanks =>
			_sightings.Values.Where(s => s.Flank)
				.OrderByDescending(s => s.SeenAt);

		public bool TryLastKnown(object enemy, out Sighting s) => _sightings.TryGetValue(enemy ?? new object(), out s);

		/// <summary>Stop counting this one.</summary>
		public bool Drop(object enemy) => enemy != null && _sightings.Remove(enemy);

		public int Forget(double now, double maxAge)
		{
			var stale = _sightings.Where(kv => now - kv.Value.SeenAt > maxAge).Select(kv => kv.Key).ToList();
			foreach (var k in stale) _sightings.Remove(k);
			return stale.Count;
		}
	}

	/// <summary>
	/// Cost accounting: a running total of the ticks spent under each name, such as
	/// every behaviour's Decide. Read-and-reset by Report.
	/// </summary>
	public static class Perf
	{
		static readonly Dictionary<string, long> Ticks = new Dictionary<string, long>();

		public static void Add(string name, long ticks)
		{
			lock (Ticks)
				Ticks[name] = (Ticks.TryGetValue(name, out long cur) ? cur : 0) + ticks;
		}

		/// <summary>
		/// Wrap an action so its wall time is added under name.
		/// </summary>
		public static Action Timed(string name, Action a) => () =>
		{
			long t0 = Stopwatch.GetTimestamp();
			try { a(); }
			finally { Add(name, Stopwatch.GetTimestamp() - t0); }
		};

		static long _since = Stopwatch.GetTimestamp();

		/// <summary>"core cost: x ms/s [top 8 ...]" and reset; "core cost: -" when no
		/// time has elapsed.</summary>
		public static string Report()
		{
			long now = Stopwatch.GetTimestamp();
			double wall = (double)(now - _since) / Stopwatch.Frequency;
			KeyValuePair<string, long>[] snap;
			lock (Ticks)
			{
				snap = Ticks.ToArray();
				Ticks.Clear();
			}
			_since = now;
			if (wall <= 0) return "core cost: -";
			double total = snap.Sum(kv => kv.Value);
			double ToMs(long t) => t * 1000.0 / Stopwatch.Frequency / wall;
			return "core cost: " + (total * 1000.0 / Stopwatch.Frequency / wall).ToString("0.0")
				+ " ms/s [" + string.Join(", ", snap.OrderByDescending(kv => kv.Value).Take(8)
					.Select(kv => kv.Key + " " + ToMs(kv.Value).ToString("0.0"))) + "]";
		}
	}
}
