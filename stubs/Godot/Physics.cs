// Stand-in for Godot's physics ray query (GodotSharp Rid, World3D, PhysicsDirectSpaceState3D,
// PhysicsRayQueryParameters3D). There is no physics server: the colliders are the boxes that the
// game stand-in registers on the World3D (AddBox/RemoveBox, stand-in only), and IntersectRay tests
// the segment against them.
using System.Collections.Generic;

namespace Godot
{
    /// <summary>A handle to a server-side object; 0 is the invalid one.</summary>
    public readonly struct Rid : System.IEquatable<Rid>
    {
        static ulong last;

        public ulong Id { get; }

        public Rid(ulong id) { Id = id; }

        internal static Rid Next() => new Rid(++last);

        public static bool operator ==(Rid a, Rid b) => a.Id == b.Id;
        public static bool operator !=(Rid a, Rid b) => a.Id != b.Id;
        public bool Equals(Rid o) => Id == o.Id;
        public override bool Equals(object obj) => obj is Rid r && r.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => "RID(" + Id + ")";
    }

    public class World3D : Resource
    {
        internal sealed class Box { public Rid Rid; public Aabb Aabb; public GodotObject Collider; public uint Layer; }

        internal readonly List<Box> boxes = new List<Box>();

        public PhysicsDirectSpaceState3D DirectSpaceState { get; }

        public World3D() { DirectSpaceState = new PhysicsDirectSpaceState3D(this); }

        /// <summary>Stand-in only: registers a solid box (a wall, a body) on the given collision layer bits.</summary>
        public Rid AddBox(Aabb box, GodotObject collider, uint layer = 1)
        {
            var b = new Box { Rid = Rid.Next(), Aabb = box, Collider = collider, Layer = layer };
            boxes.Add(b);
            return b.Rid;
        }

        /// <summary>Stand-in only: takes a registered box out again.</summary>
        public void RemoveBox(Rid rid) => boxes.RemoveAll(b => b.Rid == rid);
    }

    public class PhysicsRayQueryParameters3D : RefCounted
    {
        public Vector3 From { get; set; }
        public Vector3 To { get; set; }
        public uint CollisionMask { get; set; } = uint.MaxValue;
        public Collections.Array<Rid> Exclude { get; set; } = new Collections.Array<Rid>();
        public bool CollideWithAreas { get; set; }

        public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue,
            Collections.Array<Rid> exclude = null) =>
            new PhysicsRayQueryParameters3D { From = from, To = to, CollisionMask = collisionMask,
                Exclude = exclude ?? new Collections.Array<Rid>() };
    }

    public class PhysicsDirectSpaceState3D : GodotObject
    {
        readonly World3D world;

        internal PhysicsDirectSpaceState3D(World3D world) { this.world = world; }

        /// <summary>
        /// The nearest registered box the segment From..To enters, skipping excluded Rids and boxes
        /// off the mask: "position" and "collider"; empty when nothing is hit. A segment starting
        /// inside a box does not hit it.
        /// </summary>
        public Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D query)
        {
            var result = new Collections.Dictionary();
            World3D.Box best = null;
            float bestT = float.MaxValue;
            foreach (World3D.Box b in world.boxes)
            {
                if ((b.Layer & query.CollisionMask) == 0 || query.Exclude.Contains(b.Rid)) continue;
                float? t = Entry(b.Aabb, query.From, query.To);
                if (t == null || t == 0f || t >= bestT) continue;
                best = b; bestT = t.Value;
            }
            if (best == null) return result;
            result["position"] = query.From.Lerp(query.To, bestT);
            result["collider"] = best.Collider;
            return result;
        }

        // slab test: the fraction (0..1) of the way where the segment enters the box, 0 when it
        // starts inside, null when it misses
        static float? Entry(Aabb box, Vector3 from, Vector3 to)
        {
            float tmin = 0f, tmax = 1f;
            Vector3 d = to - from, lo = box.Position, hi = box.End;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0)
                {
                    if (from[i] < lo[i] || from[i] > hi[i]) return null;
                    continue;
                }
                float t1 = (lo[i] - from[i]) / d[i], t2 = (hi[i] - from[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return null;
            }
            return tmin;
        }
    }
}
