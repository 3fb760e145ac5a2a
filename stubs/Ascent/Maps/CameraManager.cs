// Stand-in for the game: the player's camera. Nothing is drawn here; it records where it was put,
// which a test or the example can read back.
using Godot;

namespace Ascent.Maps
{
    public static class CameraManager
    {
        public static Vector3 Position { get; private set; }

        /// <summary>Moves the camera. Nothing reads the way it faces or its zoom here, and it cuts rather
        /// than glides, so the rotation, zoom and instant flag change nothing.</summary>
        public static void OverridePositionAndRotation(Vector3 position, Vector3? rotation, float? zoom, bool instant)
        {
            Position = position;
        }
    }
}
