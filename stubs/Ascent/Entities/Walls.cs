// Stand-in for the game: walls stand on the edges between tiles: a horizontal wall on a tile's north
// edge, a vertical one on its west edge. A door is a wall attachment: it stands in its wall, lets
// walkers through and stays shut to the eye. Each spawned wall is a box collider in the physics
// world of the game's root node, for the engine's ray queries.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Godot;

namespace Ascent.Entities
{
    public class WallDec : EntityDec
    {
        /// <summary>Height in metres: a full wall 3, low cover (sandbags) 1.</summary>
        public float Height = 3f;

        public override Entity MakeEntity() => new Wall { Dec = this };
    }

    public class DoorDec : EntityDec
    {
        public override Entity MakeEntity() => new Door { Dec = this };
    }

    public class Wall : Entity
    {
        private const float Thickness = 0.1f;

        public enum WallOrientation
        {
            Horizontal,
            Vertical,
            West = Vertical,
        }

        private readonly List<WallAttachment> attachments = new List<WallAttachment>();
        private Rid collider;

        public WallDec WallDec => Dec as WallDec;

        public WallOrientation Orientation { get; set; }

        /// <summary>The tile whose edge the wall stands on, and which edge.</summary>
        public Vector3I Tile => PositionWorld.ToMapSpace();
        public Direction Edge => Orientation == WallOrientation.Horizontal ? Direction.North : Direction.West;

        public bool HasDoor => attachments.Any(a => a is Door);

        public void AttachAttachment(WallAttachment a)
        {
            if (!attachments.Contains(a)) attachments.Add(a);
            a.ParentWall = this;
            Map?.WallsChanged();
        }

        internal void Detach(WallAttachment a)
        {
            if (attachments.Remove(a)) Map?.WallsChanged();
        }

        protected override void OnSpawned()
        {
            Map.AddWall(this);
            Vector3 corner = Tile.ToWorldSpace() - new Vector3(0.5f, 0f, 0.5f);
            var box = Orientation == WallOrientation.Horizontal
                ? new Aabb(corner - new Vector3(0f, 0f, Thickness / 2), new Vector3(1f, WallDec.Height, Thickness))
                : new Aabb(corner - new Vector3(Thickness / 2, 0f, 0f), new Vector3(Thickness, WallDec.Height, 1f));
            collider = GameRoot.MainNode.GetWorld3D().AddBox(box, this);
        }

        protected override void OnDespawning()
        {
            Map.RemoveWall(this);
            GameRoot.MainNode.GetWorld3D()?.RemoveBox(collider);
            foreach (WallAttachment a in attachments.ToList()) a.Despawn();
        }
    }

    public class WallAttachment : Entity
    {
        public Wall ParentWall { get; set; }

        protected override void OnDespawning() => ParentWall?.Detach(this);
    }

    public class Door : WallAttachment
    {
        public Wall.WallOrientation Orientation => ParentWall.Orientation;
    }
}
