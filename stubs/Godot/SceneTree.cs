// Stand-in for Godot's object and scene tree core (GodotSharp GodotObject, Node, Node3D, MainLoop,
// SceneTree, Viewport, Window, Engine, Time, GD, ProjectSettings, Error). No engine runs
// here: the SceneTree is the main loop, and one RunFrame() call is one frame of fixed length, so the
// frame count and the tick clock advance by the frame, never by the wall clock (runs repeat exactly).
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
    public enum Error { Ok = 0, FileCantWrite = 13 }

    public class GodotObject
    {
        internal bool freed;

        /// <summary>False for null and for an object already freed.</summary>
        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.freed;

        public virtual void Free() { freed = true; }
    }

    public class RefCounted : GodotObject { }

    public class Resource : RefCounted { }

    public class Node : GodotObject
    {
        public string Name { get; set; }
        Node parent;
        readonly List<Node> children = new List<Node>();
        SceneTree tree;
        bool queued;

        public Node() { Name = GetType().Name; }

        public virtual void _Process(double delta) { }

        public void AddChild(Node node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (node.parent != null) throw new InvalidOperationException($"{node.Name} already has a parent ({node.parent.Name})");
            if (!IsInstanceValid(node)) throw new ObjectDisposedException(node.Name);
            node.parent = this;
            children.Add(node);
            if (tree != null) node.SetTree(tree);
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node.parent != this) throw new InvalidOperationException("not a child of " + Name);
            if (tree != null) node.SetTree(null);
            children.Remove(node);
            node.parent = null;
        }

        public Collections.Array<Node> GetChildren() => new Collections.Array<Node>(children);
        public Node GetParent() => parent;
        public SceneTree GetTree() => tree;
        public bool IsInsideTree() => tree != null;

        /// <summary>The viewport this node is in (a viewport is its own), or null outside the tree.</summary>
        public Viewport GetViewport()
        {
            if (tree == null) return null;
            for (Node n = this; n != null; n = n.parent) if (n is Viewport v) return v;
            return null;
        }

        /// <summary>Frees the node at the end of the current frame (or of the next one to run).</summary>
        public void QueueFree()
        {
            if (queued || freed) return;
            queued = true;
            ((SceneTree)Engine.GetMainLoop()).deleteQueue.Add(this);
        }

        public bool IsQueuedForDeletion() => queued;

        /// <summary>Takes the node out of its parent and frees it and all its children now.</summary>
        public override void Free()
        {
            if (freed) return;
            parent?.RemoveChild(this);
            foreach (Node c in children.ToArray()) c.Free();
            base.Free();
        }

        // the node and all under it enter the tree (or leave it, with null)
        internal void SetTree(SceneTree t)
        {
            tree = t;
            foreach (Node c in children) c.SetTree(t);
        }

        internal void Collect(List<Node> into)
        {
            into.Add(this);
            foreach (Node c in children) c.Collect(into);
        }
    }

    public class Node3D : Node
    {
        /// <summary>The transform relative to the parent Node3D.</summary>
        public Transform3D Transform { get; set; } = Transform3D.Identity;

        public Vector3 Position
        {
            get => Transform.Origin;
            set => Transform = new Transform3D(Transform.Basis, value);
        }

        Transform3D ParentGlobal => GetParent() is Node3D p ? p.GlobalTransform : Transform3D.Identity;

        public Transform3D GlobalTransform
        {
            get => ParentGlobal * Transform;
            set => Transform = ParentGlobal.AffineInverse() * value;
        }

        public Vector3 GlobalPosition => GlobalTransform.Origin;

        /// <summary>The 3D world of this node's viewport; null outside the tree, as in Godot.</summary>
        public World3D GetWorld3D() => GetViewport()?.World3D;
    }

    public class MainLoop : GodotObject { }

    public class SceneTree : MainLoop
    {
        /// <summary>Stand-in only: the fixed length of one frame, in seconds.</summary>
        public const double FrameSeconds = 1.0 / 60;

        internal ulong frames;
        internal readonly List<Node> deleteQueue = new List<Node>();

        public Window Root { get; }

        /// <summary>Godot's process_frame signal: raised at the start of each frame, before the nodes' _Process.</summary>
        public event Action ProcessFrame;

        public SceneTree()
        {
            Root = new Window { Name = "root", World3D = new World3D() };
            Root.SetTree(this);
        }

        /// <summary>
        /// Stand-in only: runs one frame. Advances the process-frame count and the tick clock by
        /// FrameSeconds, raises ProcessFrame, runs _Process(FrameSeconds) on every node in the tree
        /// (depth first from Root), then frees the nodes queued for deletion. An exception from a
        /// handler or a node is reported on stderr and the frame goes on, as in the engine.
        /// </summary>
        public void RunFrame()
        {
            frames++;
            Action handlers = ProcessFrame;
            if (handlers != null)
                foreach (Action h in handlers.GetInvocationList())
                {
                    try { h(); }
                    catch (Exception ex) { GD.PushError("process_frame handler: " + ex); }
                }
            var nodes = new List<Node>();
            Root.Collect(nodes);
            foreach (Node n in nodes)
            {
                if (n.freed || n.GetTree() != this) continue;   // freed or taken out earlier this frame
                try { n._Process(FrameSeconds); }
                catch (Exception ex) { GD.PushError(n.Name + "._Process: " + ex); }
            }
            Node[] dead = deleteQueue.ToArray();
            deleteQueue.Clear();
            foreach (Node n in dead) n.Free();
        }
    }

    public abstract class Viewport : Node
    {
        /// <summary>This viewport's 3D world.</summary>
        public World3D World3D { get; set; }

        internal abstract Vector2I PixelSize { get; }

        /// <summary>What the viewport shows; with no renderer here, an image of its size in the clear colour.</summary>
        public ViewportTexture GetTexture() => new ViewportTexture(this);
    }

    public class Window : Viewport
    {
        public Vector2I Size { get; } = new Vector2I(1152, 648);
        internal override Vector2I PixelSize => Size;
    }

    public static class Engine
    {
        static SceneTree tree;

        /// <summary>The one SceneTree, made on first use.</summary>
        public static MainLoop GetMainLoop() => tree ??= new SceneTree();

        public static ulong GetProcessFrames() => tree?.frames ?? 0;
    }

    /// <summary>The tick clock is the frame clock: frames run so far times SceneTree.FrameSeconds.</summary>
    public static class Time
    {
        public static ulong GetTicksUsec() => Engine.GetProcessFrames() * 1_000_000UL / 60;
        public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
    }

    public static class ProjectSettings
    {
        /// <summary>Stand-in only: the folder that res:// names (the game's own files); the program's folder.</summary>
        public static string ResourceRoot { get; } = AppContext.BaseDirectory;

        /// <summary>Stand-in only: the folder that user:// names; a folder in the temp folder.</summary>
        public static string UserRoot { get; } = Path.Combine(Path.GetTempPath(), "godot-user");

        /// <summary>res:// and user:// paths to file-system paths; other paths as given.</summary>
        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("res://")) return Path.Combine(ResourceRoot, path.Substring(6));
            if (path.StartsWith("user://")) return Path.Combine(UserRoot, path.Substring(7));
            return path;
        }
    }

    public static class GD
    {
        /// <summary>
        /// Loads a resource from a res://, user:// or file path; null (and an error printed) when
        /// the file is missing or cannot be read. The stand-in loads textures (PNG) only.
        /// </summary>
        public static T Load<T>(string path) where T : class
        {
            if (!typeof(T).IsAssignableFrom(typeof(ImageTexture)))
                throw new NotSupportedException("stand-in: GD.Load loads textures only, not " + typeof(T).Name);
            string file = ProjectSettings.GlobalizePath(path);
            if (!File.Exists(file)) { PushError("Resource file not found: " + path); return null; }
            Image img = Image.LoadFromFile(file);
            return img == null ? null : ImageTexture.CreateFromImage(img) as T;
        }

        public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    }
}
