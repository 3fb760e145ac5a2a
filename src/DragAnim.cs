/*
 * Overlays looping drag poses on two agents by postfixing the rig renderer's per-frame update and
 * the rig node's attachment query. Begin registers one Pair under both agents; End only flags it
 * Out, so the clip fades before Finish drops it. On each renderer update the owner's Pair is
 * looked up and Advance moves its blend weight, phase and yaw once per process frame. Pose then
 * writes bone rotations and hips, and the render node's transform is set. The dragger's node
 * position is kept in DragPos so the body's update can place the body there, and DevTick rides on
 * the same update to drive the optional camera.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Godot;
using Ascent.Entities;

namespace AshCombatCore
{
    /// <summary>Drag animation: while one agent drags a downed body, both play a looping clip over the
    /// game's own pose (drag_cradle.ashanim for the dragger, drag_cradle_body.ashanim for the body),
    /// phased by the distance the dragger travels. The dragger's render node turns toward the point a
    /// metre back along his path, and the body is placed at the dragger's render node. The clip blends
    /// in over BlendS and out over LetGoS, and the game's own transform is put back when the drag ends.
    ///
    /// The temp file ashcombatcore.dragcam turns on a dev camera: it follows the dragger at the zoom
    /// (and optional yaw) the file names and saves a JPEG to the temp folder about 20 times a second,
    /// until a few seconds after the drag ends.</summary>
    static class DragAnim
    {
        /// <summary>
        /// Checked once, when the class is first used, so creating or deleting the marker file
        /// afterwards has no effect until the process restarts.
        /// </summary>
        static readonly bool Off =
            System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.nodraganim"));
        const float StrideM    = 1.0138f;  // metres the dragger travels per loop of the clip
        const float BlendS     = 0.6f;     // seconds to blend the clip in
        const float LetGoS     = 1f;       // seconds to blend it out
        const float TurnS      = 0.22f;    // time constant of the turn toward the trail
        const float TrailM     = 1f;       // how far back along the dragger's path the facing point lies
        static Clip _dragger, _body;
        /// <summary>
        /// The dragger and the body both map to the same Pair, so an agent can be in at most one
        /// drag at a time.
        /// </summary>
        static readonly Dictionary<Agent, Pair> By = new Dictionary<Agent, Pair>();
        /// <summary>
        /// Its count is the cheap gate both patches test before doing any reflection.
        /// </summary>
        static readonly List<Pair> Pairs = new List<Pair>();
        static bool _warned;
        /// <summary>
        /// If a field is absent the handle is null, and GetValue then throws inside Postfix, where
        /// the exception is caught and logged once.
        /// </summary>
        static readonly FieldInfo OwnerF  = typeof(EntityRenderer).GetField("Owner", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo SkeletonF = typeof(RigRenderer).GetField("Skeleton", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo RenderNodeF = typeof(RigRenderer).GetField("RenderNode", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Bone name to index, built the first time Pose sees a skeleton; cleared wholesale past 16
        /// entries so entries for skeletons no longer posed do not pile up.
        /// </summary>
        static readonly Dictionary<Skeleton3D, Dictionary<string, int>> Maps = new Dictionary<Skeleton3D, Dictionary<string, int>>();
        /// <summary>
        /// The dragger's render-node position from his latest update, read by the body's update and
        /// removed in Finish.
        /// </summary>
        static readonly Dictionary<Pair, Vector3> DragPos = new Dictionary<Pair, Vector3>();
        static readonly string CamFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.dragcam");
        static readonly string FrameDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore_frames");
        static float _zoom = -1;          // ashcombatcore.dragcam: no number is the default, 0.08
        static float _camYaw = -135f;     // default camera yaw; the file's second number overrides it
        /// <summary>
        /// The agent the dev camera follows; null means the camera is off.
        /// </summary>
        static Agent _camOn;
        /// <summary>
        /// _camUntil is a millisecond-tick deadline (ulong.MaxValue while watching without end),
        /// _lastShot is the tick of the last saved frame, and _devFrame keeps DevTick to one run
        /// per process frame.
        /// </summary>
        static ulong _camUntil, _lastShot, _devFrame;

        /// <summary>
        /// Any exception clears _dragger, which Begin checks, so a drag is never started after a
        /// failed install.
        /// </summary>
        internal static void Install()
        {
            if (Off) { CombatCoreMod.Log("drag animation OFF (ashcombatcore.nodraganim present)"); return; }
            try
            {
                // the clips sit in the Anim folder next to the DLL's folder, read as bytes
                string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "..", "Anim"));
                // Load gives null for a missing file or a bad header; the patches are then never
                // applied, so the game renders as before.
                _dragger = Load(System.IO.Path.Combine(root, "drag_cradle.ashanim"));
                _body    = Load(System.IO.Path.Combine(root, "drag_cradle_body.ashanim"));
                if (_dragger == null || _body == null) { CombatCoreMod.Log("drag animation: no clips in " + root + ": the game's own pose stays"); return; }
                // The returned string is only used in the log line below; the attachment patch
                // uses a separate Harmony id.
                string on = LoaderHarmony.Postfix(
                    typeof(RigRenderer).GetMethod("OnUpdate"),
                    typeof(DragAnim).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static),
                    new Harmony("renrimex.combatcore.draganim"), "renrimex.combatcore.draganim");
                LoaderHarmony.Postfix(AttachmentsMethod(),
                    typeof(DragAnim).GetMethod("Attachments", BindingFlags.NonPublic | BindingFlags.Static),
                    new Harmony("renrimex.combatcore.draganim.gun"), "renrimex.combatcore.draganim.gun");
                CombatCoreMod.Log($"drag animation on ({on}): {_dragger.Frames} frames, {_dragger.Bones.Length} bones");
            }
            catch (System.Exception ex) { _dragger = null; CombatCoreMod.Log("drag animation not installed: " + ex.Message); }
        }

        /// <summary>
        /// Public and non-public binding, so the method is found whatever its access; null if
        /// RigNode has no such method.
        /// </summary>
        static System.Reflection.MethodBase AttachmentsMethod()
        {
            // declared on RigNode itself
            return typeof(RigNode).GetMethod("GetCurrentAttachments", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>While a body is being dragged, the weapon it holds is shown stowed instead: on the
        /// right shoulder for a shoulder-holstered weapon, otherwise on the right hip.</summary>
        static void Attachments(RigNode __instance, ref AttachmentData __result)
        {
            // Exits at once for every rig node while nothing is being dragged.
            if (Pairs.Count == 0) return;
            try
            {
                Agent body = __instance.TrackedAgent;
                // By holds both agents of a pair, so this runs for the dragger as well as the
                // body.
                if (body == null || !By.ContainsKey(body)) return;
                Weapon w = __result.HeldWeapon;
                if (w == null) return;  // nothing held: nothing to fix
                // The weapon moves out of the hand slot into one stow slot; whatever that slot
                // held before is replaced.
                __result.HeldWeapon = null;
                if (w.WeaponDec.HolsterType == WeaponHolsterType.Shoulder)
                    __result.RightShoulderWeapon = w;
                else
                    __result.RightHipWeapon = w;
            }
            catch { }
        }

        /// <summary>
        /// Returns null if the file is absent or the tag or version doesn't match; a truncated file
        /// makes BinaryReader throw EndOfStreamException, which reaches Install's catch.
        /// </summary>
        static Clip Load(string path)
        {
            if (!File.Exists(path)) return null;
            using (var bits = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(bits.ReadBytes(8)) != "ASHANIM1" || bits.ReadInt32() != 1) return null;
                bits.ReadSingle();
                // After the tag and version, a float is read and discarded, then the frame count
                // and bone count; each bone name follows as a uint16 byte length plus UTF-8 bytes,
                // then one hips position per frame, then the rotations.
                int frames = bits.ReadInt32(), n = bits.ReadInt32();
                // Rot is frame-major: frame f, bone b sits at f * n + b, which is how Pose indexes
                // it.
                var c = new Clip { Frames = frames, Bones = new string[n], Hips = new Vector3[frames], Rot = new Quaternion[frames * n] };
                for (int b = 0; b < n; b++) c.Bones[b] = Encoding.UTF8.GetString(bits.ReadBytes(bits.ReadUInt16()));
                for (int f = 0; f < frames; f++) c.Hips[f] = new Vector3(bits.ReadSingle(), bits.ReadSingle(), bits.ReadSingle());
                // Quaternions are stored as x, y, z, w and normalised as read, so Slerp in Pose
                // always gets unit rotations.
                for (int i = 0; i < frames * n; i++) c.Rot[i] = new Quaternion(bits.ReadSingle(), bits.ReadSingle(), bits.ReadSingle(), bits.ReadSingle()).Normalized();
                return c;
            }
        }

        internal static void Begin(Agent dragger, Agent body)
        {
            if (Off || _dragger == null || dragger == null || body == null) return;
            // Beginning the same pair again while it fades cancels the fade and keeps its weight,
            // phase and trail.
            if (By.TryGetValue(dragger, out Pair p) && p.Dragger == dragger && p.Body == body) { p.Out = false; return; }
            // Any other overlap with an agent already in a drag is ignored, not merged.
            if (By.ContainsKey(dragger) || By.ContainsKey(body)) return;
            // Yaw starts at his own facing and Last at his position, so the first Advance sees no
            // step and no turn; Usec seeds the first dt.
            p = new Pair { Dragger = dragger, Body = body,
                           Yaw = dragger.Rotation.Y, Last = dragger.PositionWorld, Usec = Time.GetTicksUsec() };
            By[dragger] = p; By[body] = p; Pairs.Add(p);
        }

        /// <summary>
        /// Only the dragger ends a pair, with a fade over LetGoS; a call for an agent that is not a
        /// dragger but is the camera target holds the camera 3 s more.
        /// </summary>
        internal static void End(Agent dragger)
        { if (dragger != null && By.TryGetValue(dragger, out Pair p) && p.Dragger == dragger) p.Out = true;
          else if (dragger != null && dragger == _camOn) _camUntil = Time.GetTicksMsec() + 3000; }

        /// <summary>
        /// DevTick goes first so the camera keeps running even when no pair is active.
        /// </summary>
        static void Postfix(RigRenderer __instance)
        {
            DevTick();
            if (Pairs.Count == 0) return;
            try
            {
                if (!(OwnerF.GetValue(__instance) is Agent a) || !By.TryGetValue(a, out Pair pair)) return;
                // Runs once per process frame per pair, on whichever of the two renderers updates
                // first.
                Advance(pair);
                if (!By.ContainsKey(a)) return;    // Advance let the pair go: Finish put the game's transform back
                if (!(SkeletonF.GetValue(__instance) is Skeleton3D skel) || !(RenderNodeF.GetValue(__instance) is Node3D rn)) return;
                bool thisIsDragger = (a == pair.Dragger);
                // SmoothStep eases the linear weight: W 0.25 gives about 0.156, W 0.5 gives 0.5, W
                // 1 gives 1.
                float t = Mathf.SmoothStep(0f, 1f, pair.W);
                Pose(skel, thisIsDragger ? _dragger : _body, pair.Phase, t);
                var facing = new Basis(Vector3.Up, pair.Yaw);
                if (thisIsDragger)
                {
                    // The dragger keeps his own position and takes the pair's yaw at full
                    // strength, whatever the blend weight.
                    rn.GlobalTransform = new Transform3D(facing, rn.GlobalPosition);
                    DragPos[pair] = rn.GlobalPosition;
                }
                else
                {
                    // Before the dragger's renderer has run for this pair, his world position is
                    // used instead.
                    Vector3 behind = DragPos.TryGetValue(pair, out Vector3 d) ? d : pair.Dragger.PositionWorld;
                    var own = new Transform3D(Basis.FromEuler(a.Rotation), a.PositionWorld);
                    // Blends from the game's own transform toward the dragger's node position and
                    // the pair's yaw by the eased weight, so the body slides onto the dragger as
                    // the clip blends in and back as it fades.
                    rn.GlobalTransform = own.InterpolateWith(new Transform3D(facing, behind), t);
                }
            }
            catch (System.Exception ex) { if (!_warned) { _warned = true; CombatCoreMod.Log("drag animation: " + ex.GetType().Name + ": " + ex.Message); } }
        }

        static void Advance(Pair p)
        {
            ulong frame = Engine.GetProcessFrames();
            if (p.Frame == frame) return;    // second render of the same frame: same pose
            p.Frame = frame;
            ulong now = Time.GetTicksUsec();
            // Capped at 0.1 s so a hitch or a long gap can't jump the blend or the turn.
            float dt = Mathf.Min(0.1f, (now - p.Usec) / 1e6f);
            p.Usec = now;
            // At 60 fps dt is about 0.0167, so W rises by 0.0167 / 0.6 ≈ 0.028 per frame and
            // reaches 1 in 0.6 s; fading out takes 1 s.
            p.W = Mathf.MoveToward(p.W, p.Out ? 0f : 1f, dt / (p.Out ? LetGoS : BlendS));
            bool draggerAlive = p.Dragger != null && p.Dragger.IsSpawned;
            bool bodyAlive    = p.Body    != null && p.Body.IsSpawned;
            if (draggerAlive)
            {
                Vector3 dp = p.Dragger.PositionWorld;
                // Only ground travel in X and Z counts; climbing or falling doesn't advance the
                // clip.
                float ddx = dp.X - p.Last.X, ddz = dp.Z - p.Last.Z;
                float step = Mathf.Sqrt(ddx * ddx + ddz * ddz);
                // Walking 0.5 m moves the phase by 0.5 / 1.0138 ≈ 0.493, about half a loop; PosMod
                // keeps it in [0, 1).
                p.Last = dp;
                // the clip's phase follows the ground covered; a jump of a metre or more is a teleport
                if (step < 1f) p.Phase = Mathf.PosMod(p.Phase + step / StrideM, 1f);
                // the dragger turns toward the point behind him on his own path
                float want = p.Dragger.Rotation.Y;
                // While fading out, or once the body is gone, he turns back toward his own facing.
                if (!p.Out && bodyAlive)
                {
                    Vector3 behind = BehindOnTrail(p, dp);
                    // X plus Z distance to the facing point; under 5 cm it gives no stable
                    // direction, so his own facing is kept.
                    float travel = Mathf.Abs(dp.X - behind.X) + Mathf.Abs(dp.Z - behind.Z);
                    if (travel > 0.05f) want = Ascent.Engine.MathUtility.CalculateFacingTo(dp, behind);
                }
                // With dt 0.0167 the factor is 1 − e^(−0.0167/0.22) ≈ 0.073, closing about 7% of
                // the remaining angle per frame and about 63% in 0.22 s.
                p.Yaw = Mathf.LerpAngle(p.Yaw, want, 1f - Mathf.Exp(-dt / TurnS));
            }
            // A despawned agent ends the pair at once, without the fade.
            if ((p.Out && p.W <= 0f) || !draggerAlive || !bodyAlive) Finish(p);
        }

        /// <summary>The point TrailM back along the dragger's walked path (recorded each frame he has
        /// moved), or the body's position while the path is still shorter than that.</summary>
        static Vector3 BehindOnTrail(Pair p, Vector3 pos)
        {
            List<Vector3> t = p.Trail;
            // A point is added only after more than 5 cm of ground travel from the last one, so
            // standing still adds nothing.
            if (t.Count == 0 || new Vector2(t[t.Count - 1].X - pos.X, t[t.Count - 1].Z - pos.Z).Length() > 0.05f)
                t.Add(pos);
            float need = TrailM;
            // Walks segments from newest to oldest, taking each one's length off the distance
            // still needed.
            for (int i = t.Count - 1; i > 0; i--)
            {
                float seg = new Vector2(t[i].X - t[i - 1].X, t[i].Z - t[i - 1].Z).Length();
                if (seg >= need)
                {
                    // If the newest segment is 0.4 m and the one before is 1.0 m, need is 0.6
                    // there, so Lerp at 1 − 0.6 / 1.0 = 0.4 from t[i-1] puts the point 0.6 m back
                    // from t[i].
                    Vector3 behind = t[i - 1].Lerp(t[i], 1f - need / seg);
                    // Keeps t[i-1] onward, so the segment holding the point is still there on the
                    // next call.
                    t.RemoveRange(0, i - 1);       // older points are no longer needed
                    return behind;
                }
                need -= seg;
            }
            // Nothing is trimmed on this path, so the trail keeps growing until a full metre has
            // been walked.
            return p.Body.PositionWorld;           // path still too short
        }

        /// <summary>Ends a pair: both render nodes get the game's transform back and the pair is
        /// forgotten; the dev camera is held 3 s after the last pair ends.</summary>
        static void Finish(Pair p)
        {
            Restore(p.Dragger);
            Restore(p.Body);
            if (p.Dragger != null) By.Remove(p.Dragger);
            if (p.Body != null)    By.Remove(p.Body);
            // With both agents out of By and the pair out of Pairs, either agent can start a new
            // drag.
            Pairs.Remove(p);
            DragPos.Remove(p);
            if (Pairs.Count == 0) _camUntil = Time.GetTicksMsec() + 3000; // hold 3s after the last letting go
        }

        /// <summary>Puts the agent's own rotation and position back on its render node.</summary>
        static void Restore(Agent a)
        {
            try
            {
                // Skips agents without a rig renderer or whose render node is no longer a valid
                // object; any other failure is swallowed.
                if (!(a?.Renderer is RigRenderer ren) || !(RenderNodeF.GetValue(ren) is Node3D rn)
                    || !GodotObject.IsInstanceValid(rn)) return;
                // The same transform the body blends from in Postfix, so letting go lands on the
                // game's own placement.
                rn.GlobalTransform = new Transform3D(Basis.FromEuler(a.Rotation), a.PositionWorld);
            }
            catch { }
        }

        static void Pose(Skeleton3D skel, Clip c, float phase, float w)
        {
            // Zero weight leaves the game's pose untouched.
            if (w <= 0f) return;
            if (!Maps.TryGetValue(skel, out Dictionary<string, int> map))
            { if (Maps.Count > 16) Maps.Clear(); map = new Dictionary<string, int>();
              for (int i = 0; i < skel.GetBoneCount(); i++) map[skel.GetBoneName(i).ToString()] = i;
              Maps[skel] = map; }
            float at = phase * c.Frames;
            // With 40 frames and phase 0.99, at is 39.6, b is 39, next wraps to 0, and f 0.6
            // blends the last frame into the first.
            int b = (int)at % c.Frames, next = (b + 1) % c.Frames, n = c.Bones.Length;  // loops at 1
            float f = at - Mathf.Floor(at);
            for (int i = 0; i < n; i++)
            {
                // Clip bones missing from the skeleton are skipped, so only bones whose names
                // match are posed.
                if (!map.TryGetValue(c.Bones[i], out int bone)) continue;
                var q = c.Rot[b * n + i].Slerp(c.Rot[next * n + i], f);
                // At full weight the clip's rotation replaces the pose; below that, the game's
                // current rotation is slerped toward it by w.
                skel.SetBonePoseRotation(bone, w >= 1f ? q : skel.GetBonePoseRotation(bone).Slerp(q, w));
            }
            // Only the bone named DEF-Hips takes a translation from the clip; every other bone
            // takes rotation only.
            if (map.TryGetValue("DEF-Hips", out int hb))
            {
                Vector3 h = c.Hips[b].Lerp(c.Hips[next], f);
                skel.SetBonePosePosition(hb, w >= 1f ? h : skel.GetBonePosePosition(hb).Lerp(h, w));
            }
        }

        // ---- dev camera (ashcombatcore.dragcam holds a zoom; see header) ----
        internal static void Watch(Agent dragger, bool select = false)
        {
            // Without the camera file the camera is switched off, whatever the call.
            if (!DevFiles.Exists(CamFile)) { _camOn = null; return; }
            // a selecting call does not take the camera from another watched pawn that still has a medic
            if (select && _camOn != null && _camOn != dragger && CombatMedic.Has(_camOn)) return;
            try
            {
                // Space-separated numbers: zoom first, then yaw; an empty file gives zoom 0.08 and
                // keeps the earlier yaw, and a number that won't parse throws, is logged, and
                // leaves the camera target as it was.
                var bits = File.ReadAllText(CamFile).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                _zoom = bits.Length > 0 ? float.Parse(bits[0], System.Globalization.CultureInfo.InvariantCulture) : 0.08f;
                if (bits.Length > 1) _camYaw = float.Parse(bits[1], System.Globalization.CultureInfo.InvariantCulture);
                Directory.CreateDirectory(FrameDir);
                _camOn = dragger;
                // No deadline until End, Finish or WatchEnds sets one.
                _camUntil = ulong.MaxValue;
                if (select) { Ascent.UI.Selection.Clear(); Ascent.UI.Selection.Select(dragger); }
                CombatCoreMod.Log($"drag animation: camera on {dragger.ShortNameOrLabel}, zoom {_zoom}");
            }
            catch (System.Exception ex) { CombatCoreMod.Log("drag animation dev: " + ex.Message); }
        }
        /// <summary>Releases the camera 4 s from now unless others are still being watched.</summary>
        internal static void WatchEnds(bool others)
        { if (_camOn != null && !others) _camUntil = Time.GetTicksMsec() + 4000; }

        static void DevTick()
        {
            if (_camOn == null) return;
            ulong frame = Engine.GetProcessFrames();
            if (frame == _devFrame) return;          // once per frame
            _devFrame = frame;
            ulong now = Time.GetTicksMsec();
            // Past the deadline the camera is dropped and no more frames are saved.
            if (now > _camUntil) { _camOn = null; CombatCoreMod.Log("drag animation: camera released"); return; }
            try
            {
                // The override is applied again every frame while he is spawned; frames keep being
                // saved even if he isn't.
                if (_camOn.IsSpawned)
                    Ascent.Maps.CameraManager.OverridePositionAndRotation(_camOn.PositionWorld, new Vector3(0, _camYaw, 0), _zoom, true);
                // ~20fps: one JPEG every 50 ms
                if (now - _lastShot >= 50)
                {
                    // File names are the millisecond tick padded to 12 digits, so they sort in
                    // capture order; any failure, such as a failed save, drops the camera so it
                    // isn't retried every frame.
                    _lastShot = now;
                    var root = (Engine.GetMainLoop() as SceneTree)?.Root;
                    if (root == null) return;
                    root.GetTexture().GetImage().SaveJpg(
                        System.IO.Path.Combine(FrameDir, $"f{now:D12}.jpg"), 0.88f);
                }
            }
            catch (System.Exception ex) { _camOn = null; CombatCoreMod.Log("drag animation dev: " + ex.Message); }
        }

        sealed class Clip { public int Frames; public string[] Bones; public Vector3[] Hips; public Quaternion[] Rot; }
        /// <summary>
        /// Out means fading out; W is the linear blend weight in [0, 1]; Phase is the loop position
        /// in [0, 1); Yaw is the dragger's rendered yaw; Last is his position at the last Advance;
        /// Frame and Usec are the process frame and microsecond tick of that Advance.
        /// </summary>
        sealed class Pair
        {
            public Agent Dragger, Body;
            public bool Out, Started;
            public float W, Phase, Yaw;
            public Vector3 Last;
            public readonly List<Vector3> Trail = new List<Vector3>();
            public ulong Frame, Usec;
        }
    }
}
