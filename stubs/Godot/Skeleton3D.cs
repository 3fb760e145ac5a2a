// Stand-in for Godot's Skeleton3D (GodotSharp): named bones with parents, rests and poses
// (position, rotation, scale) that are set and read back; a bone's global pose is its pose composed
// with its parents' poses, in the skeleton's space.
using System.Collections.Generic;

namespace Godot
{
    public class Skeleton3D : Node3D
    {
        sealed class Bone
        {
            public string Name;
            public int Parent = -1;
            public Transform3D Rest = Transform3D.Identity;
            public Vector3 Position, Scale = Vector3.One;
            public Quaternion Rotation = Quaternion.Identity;
        }

        readonly List<Bone> bones = new List<Bone>();

        /// <summary>Adds a bone at rest (identity) with no parent; returns its index.</summary>
        public int AddBone(string name)
        {
            bones.Add(new Bone { Name = name });
            return bones.Count - 1;
        }

        public int FindBone(string name) => bones.FindIndex(b => b.Name == name);
        public int GetBoneCount() => bones.Count;
        public string GetBoneName(int boneIdx) => bones[boneIdx].Name;
        public void SetBoneParent(int boneIdx, int parentIdx) => bones[boneIdx].Parent = parentIdx;

        public Transform3D GetBoneRest(int boneIdx) => bones[boneIdx].Rest;

        /// <summary>Sets the rest and, as a fresh bone's pose, the pose to it.</summary>
        public void SetBoneRest(int boneIdx, Transform3D rest)
        {
            Bone b = bones[boneIdx];
            b.Rest = rest;
            b.Position = rest.Origin;
            b.Rotation = rest.Basis.GetRotationQuaternion();
            b.Scale = rest.Basis.Scale;
        }

        public Vector3 GetBonePosePosition(int boneIdx) => bones[boneIdx].Position;
        public void SetBonePosePosition(int boneIdx, Vector3 position) => bones[boneIdx].Position = position;
        public Quaternion GetBonePoseRotation(int boneIdx) => bones[boneIdx].Rotation;
        public void SetBonePoseRotation(int boneIdx, Quaternion rotation) => bones[boneIdx].Rotation = rotation;

        /// <summary>The bone's pose relative to its parent bone.</summary>
        public Transform3D GetBonePose(int boneIdx)
        {
            Bone b = bones[boneIdx];
            Basis r = new Basis(b.Rotation);
            return new Transform3D(new Basis(r.X * b.Scale.X, r.Y * b.Scale.Y, r.Z * b.Scale.Z), b.Position);
        }

        /// <summary>The bone's pose in the skeleton's space (its parents' poses applied).</summary>
        public Transform3D GetBoneGlobalPose(int boneIdx)
        {
            Transform3D t = GetBonePose(boneIdx);
            for (int p = bones[boneIdx].Parent; p >= 0; p = bones[p].Parent) t = GetBonePose(p) * t;
            return t;
        }
    }
}
