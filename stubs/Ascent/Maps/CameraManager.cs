// Stand-in for the game: the player's camera. Nothing is drawn here; it records where it was put
// (position, rotation as Euler angles, zoom), which a test or the example can read back.
using Godot;

namespace Ascent.Maps
{
    public static class CameraManager
    {
        public static Vector3 Position { get; private set; }
        public static Vector3 Rotation { get; private set; }
        public static float Zoom { get; private set; } = 1f;

        /// <summary>Moves the camera; a null rotation or zoom keeps the one it has. The camera cuts rather
        /// than glides here, so the last flag (instant) changes nothing.</summary>
        public static void OverridePositionAndRotation(Vector3 position, Vector3? rotation, float? zoom, bool instant)
        {
            Position = position;
            if (rotation.HasValue) Rotation = rotation.Value;
            if (zoom.HasValue) Zoom = zoom.Value;
        }
    }
}
