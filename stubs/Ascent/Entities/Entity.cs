// Stand-in for the game: a thing on a map (an agent, an item, a wall, a round in flight): made from
// its dec, spawned on a map at a position and rotation, moved, despawned (carried, gone off the map)
// or destroyed for good.
using System.Collections.Generic;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities
{
    /// <summary>The data an entity is made from.</summary>
    public class EntityDec : global::Dec.Dec
    {
        public string Label;

        public virtual Entity MakeEntity() => new Entity { Dec = this };
    }

    public partial class Entity : GodotObject
    {
        private readonly List<object> components = new List<object>();

        public EntityDec Dec { get; internal set; }

        /// <summary>A given name (agents have one), else the dec's label, else the dec's name.</summary>
        public string Name { get; set; }

        public string ShortNameOrLabel => Name ?? Dec?.Label ?? Dec?.DecName ?? GetType().Name;

        public Map Map { get; private set; }
        public Vector3 PositionWorld { get; private set; }

        /// <summary>Euler angles in radians; Y is the yaw (0 faces north, -Z).</summary>
        public Vector3 Rotation { get; set; }

        public bool IsSpawned { get; private set; }
        public bool IsDestroyed { get; private set; }

        public void Spawn(Map map, Vector3 position, bool fresh) => Spawn(map, position, Rotation, fresh);

        public void Spawn(Map map, Vector3 position, Vector3 rotation, bool fresh = true)
        {
            if (IsSpawned) Despawn();
            Map = map;
            PositionWorld = position;
            Rotation = rotation;
            IsSpawned = true;
            map.Register(this);
            OnSpawned();
        }

        /// <summary>Takes the entity off its map (carried, left the map); it may be spawned again.</summary>
        public void Despawn()
        {
            if (!IsSpawned) return;
            OnDespawning();
            Map.Unregister(this);
            IsSpawned = false;
            Map = null;
        }

        public void Destroy()
        {
            Despawn();
            IsDestroyed = true;
        }

        public void MoveTo(Vector3 position) => PositionWorld = position;

        /// <summary>Turns the entity to these Euler angles.</summary>
        public void Rotate(Vector3 rotation) => Rotation = rotation;

        /// <summary>The body's health; agents have one, other things none.</summary>
        public ComplexHealthTracker Health { get; protected set; }

        protected virtual void OnSpawned() { }

        protected virtual void OnDespawning() { }

        internal void AddComponent(object component) => components.Add(component);

        public bool TryGetComponent<T>(out T component) where T : class
        {
            foreach (object c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }
}
