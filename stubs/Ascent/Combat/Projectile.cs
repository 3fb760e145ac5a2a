// Stand-in for the game: a round in flight. Launched from the muzzle toward the aim point, turned by
// the shot's spread, it flies a straight line each frame. A wall in the line (the physics world's
// colliders) stops it; an agent whose body the line passes within a body's half-width is hit and
// takes the round's damage; everyone else it passes by the distance of that line, frame by frame.
using System.Linq;
using Ascent.Engine;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities
{
    /// <summary>A kind of round: the damage it does and how fast it flies.</summary>
    public class ProjectileDec : EntityDec
    {
        public float Damage = 10f;
        /// <summary>Metres per second.</summary>
        public float Speed = 90f;

        public override Entity MakeEntity() => new Projectile { Dec = this };
    }

    public class Projectile : Entity
    {
        private const float BodyRadius = 0.3f;  // half the width of a body
        private Vector3 velocity;
        private float left;                     // metres it may still fly

        /// <summary>What fired it: the weapon (whose wielder is the shooter).</summary>
        public object Launcher;

        public ProjectileDec ProjectileDec => Dec as ProjectileDec;

        /// <summary>Sends the round from where it was spawned toward the aim point, turned by the spread (degrees
        /// across and up).</summary>
        public void LaunchAt(Vector3 aim, Vector2 spread, Weapon launcher)
        {
            Launcher = launcher;
            Vector3 dir = (aim - PositionWorld).Normalized();
            Vector3 across = dir.Cross(Vector3.Up);
            if (across.LengthSquared() < 1e-6f) across = new Vector3(1, 0, 0);
            dir = dir.Rotated(Vector3.Up, Mathf.DegToRad(spread.X)).Rotated(across.Normalized(), Mathf.DegToRad(spread.Y));
            velocity = dir * (ProjectileDec?.Speed ?? 90f);
            left = (launcher?.WeaponDec.Range ?? 60f) * 1.5f;
        }

        /// <summary>One frame of flight: on, into a wall, or into a body.</summary>
        internal void Fly(float dt)
        {
            Vector3 from = PositionWorld;
            Vector3 to = from + velocity * dt;
            var hit = GameRoot.MainNode.GetWorld3D().DirectSpaceState.IntersectRay(PhysicsRayQueryParameters3D.Create(from, to));
            bool wall = hit.ContainsKey("position");
            if (wall) to = hit["position"].AsVector3();
            Agent shooter = (Launcher as Weapon)?.Wielder;
            Agent struck = null;
            float best = float.MaxValue;
            foreach (Agent a in Map.GetSpawnedEntities<Agent>())
            {
                if (a == shooter || a.Health.IsDead) continue;
                Vector3 feet = a.PositionWorld;
                Vector3 head = feet + new Vector3(0, Height(a), 0);
                float along = Along(from, to, feet, head, out float gap);
                if (gap <= BodyRadius && along < best) { best = along; struck = a; }
            }
            if (struck != null)
            {
                Hurt(struck, shooter, ProjectileDec?.Damage ?? 10f, "Ballistic", (Launcher as Weapon)?.WeaponDec.DecName);
                Despawn();
                return;
            }
            if (wall) { Despawn(); return; }
            left -= from.DistanceTo(to);
            if (left <= 0f) { Despawn(); return; }
            MoveTo(to);
        }

        /// <summary>Damage to an agent from an attacker; the victim's group learns who it was.</summary>
        internal static void Hurt(Agent victim, Agent by, float amount, string type, string label)
        {
            (victim.Health as ComplexHealthTracker)?.Damage(new DamageData
            {
                Amount = amount,
                Penetration = 0f,
                Type = global::Dec.Database<DamageTypeDec>.Get(type),
                Shooter = by,
                ReportLabel = label,
            });
            if (by != null) victim.Group?.Notice(by);
        }

        // How tall the body stands in its posture: a fallen body is low.
        private static float Height(Agent a)
        {
            if (a.IsDeadOrDowned) return 0.3f;
            PostureType p = a.Posture?.GetCurrentPosture();
            return p == PostureTypeOf.Prone ? 0.4f : p == PostureTypeOf.Crouching ? 1.1f : 1.8f;
        }

        // The closest approach of segment p0-p1 to segment q0-q1: how far along p it happens (0..1),
        // and the gap then.
        private static float Along(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out float gap)
        {
            Vector3 d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            float a = d1.Dot(d1), e = d2.Dot(d2), f = d2.Dot(r);
            float s, t;
            if (a < 1e-9f) { s = 0f; t = e < 1e-9f ? 0f : Mathf.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = d1.Dot(r);
                if (e < 1e-9f) { t = 0f; s = Mathf.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = d1.Dot(d2), den = a * e - b * b;
                    s = den > 1e-9f ? Mathf.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            gap = (p0 + d1 * s).DistanceTo(q0 + d2 * t);
            return s;
        }
    }
}
