// Stand-in for Godot's rotation and transform structs (GodotSharp Quaternion, Basis, Transform3D,
// Aabb, EulerOrder): plain 3x3/quaternion maths with Godot's conventions (right-handed, Y up, the
// Euler order YXZ by default, Basis columns X/Y/Z).
using System;

namespace Godot
{
    /// <summary>
    /// This stub has only the YXZ order, at Godot's value of 2, and Basis.FromEuler ignores its
    /// order argument. Godot's EulerOrder has all six orders, and Godot's FromEuler builds the
    /// matrix in the order it is given.
    /// </summary>
    public enum EulerOrder { Yxz = 2 }

    public struct Quaternion : IEquatable<Quaternion>
    {
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        /// <summary>The rotation by <paramref name="angle"/> radians around the unit <paramref name="axis"/>.</summary>
        public Quaternion(Vector3 axis, float angle)
        {
            // The axis is not checked to be unit length here, unlike GodotSharp, whose debug
            // builds throw an ArgumentException for an axis that is not normalized.
            float s = MathF.Sin(angle * 0.5f);
            X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
        }


        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);

        public readonly float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
        public readonly float Length() => MathF.Sqrt(LengthSquared());
        public readonly Quaternion Normalized() { float l = Length(); return new Quaternion(X / l, Y / l, Z / l, W / l); }
        public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;

        /// <summary>Spherical interpolation along the shorter arc, as Godot's Slerp.</summary>
        public readonly Quaternion Slerp(Quaternion to, float weight)
        {
            // Neither quaternion is checked to be normalized here, unlike GodotSharp, whose debug
            // builds throw when this quaternion or the target is not normalized.
            float cosom = Dot(to);
            Quaternion to1 = to;
            if (cosom < 0) { cosom = -cosom; to1 = new Quaternion(-to.X, -to.Y, -to.Z, -to.W); }
            float scale0, scale1;
            if (1f - cosom > 1e-6f)
            {
                float omega = MathF.Acos(cosom), sinom = MathF.Sin(omega);
                scale0 = MathF.Sin((1f - weight) * omega) / sinom;
                scale1 = MathF.Sin(weight * omega) / sinom;
            }
            else { scale0 = 1f - weight; scale1 = weight; }
            return new Quaternion(scale0 * X + scale1 * to1.X, scale0 * Y + scale1 * to1.Y,
                scale0 * Z + scale1 * to1.Z, scale0 * W + scale1 * to1.W);
        }


        public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public readonly bool Equals(Quaternion o) => this == o;
        public override readonly bool Equals(object obj) => obj is Quaternion q && this == q;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
    }

    /// <summary>A 3x3 matrix kept as rows; X, Y and Z are its columns (the transformed axes).</summary>
    public struct Basis : IEquatable<Basis>
    {
        public Vector3 Row0, Row1, Row2;

        public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
        {
            Row0 = new Vector3(column0.X, column1.X, column2.X);
            Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
            Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
        }

        Basis(float xx, float xy, float xz, float yx, float yy, float yz, float zx, float zy, float zz)
        {
            Row0 = new Vector3(xx, xy, xz); Row1 = new Vector3(yx, yy, yz); Row2 = new Vector3(zx, zy, zz);
        }

        /// <summary>The rotation by <paramref name="angle"/> radians around the unit <paramref name="axis"/>.</summary>
        public Basis(Vector3 axis, float angle)
        {
            float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
            float x = axis.X, y = axis.Y, z = axis.Z;
            Row0 = new Vector3(x * x + c * (1f - x * x), x * y * t - z * s, x * z * t + y * s);
            Row1 = new Vector3(x * y * t + z * s, y * y + c * (1f - y * y), y * z * t - x * s);
            Row2 = new Vector3(x * z * t - y * s, y * z * t + x * s, z * z + c * (1f - z * z));
        }

        public Basis(Quaternion q)
        {
            float s = 2f / q.LengthSquared();
            float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
            float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
            float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
            float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
            Row0 = new Vector3(1f - (yy + zz), xy - wz, xz + wy);
            Row1 = new Vector3(xy + wz, 1f - (xx + zz), yz - wx);
            Row2 = new Vector3(xz - wy, yz + wx, 1f - (xx + yy));
        }

        public static Basis Identity => new Basis(1, 0, 0, 0, 1, 0, 0, 0, 1);

        public readonly Vector3 X => Column(0);
        public readonly Vector3 Y => Column(1);
        public readonly Vector3 Z => Column(2);

        readonly float M(int r, int c) => r == 0 ? Row0[c] : r == 1 ? Row1[c] : Row2[c];
        readonly Vector3 Column(int c) => new Vector3(Row0[c], Row1[c], Row2[c]);

        public readonly Vector3 Scale
        {
            get
            {
                float sign = MathF.Sign(Determinant());
                // A singular basis (determinant 0) gives its positive column lengths here. Godot
                // takes the sign of 0 as 0, so its Scale for such a basis is the zero vector.
                if (sign == 0) sign = 1;
                return new Vector3(Column(0).Length(), Column(1).Length(), Column(2).Length()) * sign;
            }
        }

        /// <summary>Rotation from Euler angles (radians), in the order YXZ (the matrix product left to right).</summary>
        public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
        {
            float c = MathF.Cos(euler.X), s = MathF.Sin(euler.X);
            var x = new Basis(1, 0, 0, 0, c, -s, 0, s, c);
            c = MathF.Cos(euler.Y); s = MathF.Sin(euler.Y);
            var y = new Basis(c, 0, s, 0, 1, 0, -s, 0, c);
            c = MathF.Cos(euler.Z); s = MathF.Sin(euler.Z);
            var z = new Basis(c, -s, 0, s, c, 0, 0, 0, 1);
            return y * (x * z);
        }

        public static Basis FromScale(Vector3 scale) => new Basis(scale.X, 0, 0, 0, scale.Y, 0, 0, 0, scale.Z);

        public readonly float Determinant() =>
            M(0, 0) * (M(1, 1) * M(2, 2) - M(2, 1) * M(1, 2))
            - M(1, 0) * (M(0, 1) * M(2, 2) - M(2, 1) * M(0, 2))
            + M(2, 0) * (M(0, 1) * M(1, 2) - M(1, 1) * M(0, 2));

        public readonly Basis Inverse()
        {
            float co0 = M(1, 1) * M(2, 2) - M(1, 2) * M(2, 1);
            float co1 = M(1, 2) * M(2, 0) - M(1, 0) * M(2, 2);
            float co2 = M(1, 0) * M(2, 1) - M(1, 1) * M(2, 0);
            float det = M(0, 0) * co0 + M(0, 1) * co1 + M(0, 2) * co2;
            if (det == 0) throw new InvalidOperationException("Basis is not invertible");
            float s = 1f / det;
            return new Basis(
                co0 * s, (M(0, 2) * M(2, 1) - M(0, 1) * M(2, 2)) * s, (M(0, 1) * M(1, 2) - M(0, 2) * M(1, 1)) * s,
                co1 * s, (M(0, 0) * M(2, 2) - M(0, 2) * M(2, 0)) * s, (M(0, 2) * M(1, 0) - M(0, 0) * M(1, 2)) * s,
                co2 * s, (M(0, 1) * M(2, 0) - M(0, 0) * M(2, 1)) * s, (M(0, 0) * M(1, 1) - M(0, 1) * M(1, 0)) * s);
        }

        /// <summary>Gram-Schmidt on the columns.</summary>
        public readonly Basis Orthonormalized()
        {
            Vector3 x = Column(0), y = Column(1), z = Column(2);
            x = x.Normalized();
            y = (y - x * x.Dot(y)).Normalized();
            z = (z - x * x.Dot(z) - y * y.Dot(z)).Normalized();
            return new Basis(x, y, z);
        }

        /// <summary>The quaternion of an orthonormal basis.</summary>
        public readonly Quaternion GetQuaternion()
        {
            float trace = M(0, 0) + M(1, 1) + M(2, 2);
            var t = new float[4];
            if (trace > 0)
            {
                float s = MathF.Sqrt(trace + 1f);
                t[3] = s * 0.5f; s = 0.5f / s;
                t[0] = (M(2, 1) - M(1, 2)) * s;
                t[1] = (M(0, 2) - M(2, 0)) * s;
                t[2] = (M(1, 0) - M(0, 1)) * s;
            }
            else
            {
                int i = M(0, 0) < M(1, 1) ? (M(1, 1) < M(2, 2) ? 2 : 1) : (M(0, 0) < M(2, 2) ? 2 : 0);
                int j = (i + 1) % 3, k = (i + 2) % 3;
                float s = MathF.Sqrt(M(i, i) - M(j, j) - M(k, k) + 1f);
                t[i] = s * 0.5f; s = 0.5f / s;
                t[3] = (M(k, j) - M(j, k)) * s;
                t[j] = (M(j, i) + M(i, j)) * s;
                t[k] = (M(k, i) + M(i, k)) * s;
            }
            return new Quaternion(t[0], t[1], t[2], t[3]);
        }

        /// <summary>The rotation part, scale and any reflection taken out.</summary>
        public readonly Quaternion GetRotationQuaternion()
        {
            Basis b = Orthonormalized();
            if (b.Determinant() < 0) b = b * FromScale(new Vector3(-1, -1, -1));
            return b.GetQuaternion();
        }


        public static Basis operator *(Basis a, Basis b) => new Basis(a * b.Column(0), a * b.Column(1), a * b.Column(2));
        public static Vector3 operator *(Basis b, Vector3 v) => new Vector3(b.Row0.Dot(v), b.Row1.Dot(v), b.Row2.Dot(v));
        public static bool operator ==(Basis a, Basis b) => a.Row0 == b.Row0 && a.Row1 == b.Row1 && a.Row2 == b.Row2;
        public static bool operator !=(Basis a, Basis b) => !(a == b);
        public readonly bool Equals(Basis o) => this == o;
        public override readonly bool Equals(object obj) => obj is Basis b && this == b;
        public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
        public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
    }

    public struct Transform3D : IEquatable<Transform3D>
    {
        public Basis Basis;
        public Vector3 Origin;

        public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

        public static Transform3D Identity => new Transform3D(Basis.Identity, Vector3.Zero);

        public readonly Transform3D AffineInverse()
        {
            Basis inv = Basis.Inverse();
            return new Transform3D(inv, inv * -Origin);
        }

        /// <summary>Rotation slerped, scale and origin lerped, as Godot's InterpolateWith.</summary>
        public readonly Transform3D InterpolateWith(Transform3D to, float weight)
        {
            Quaternion rot = Basis.GetRotationQuaternion().Slerp(to.Basis.GetRotationQuaternion(), weight).Normalized();
            Vector3 scale = Basis.Scale.Lerp(to.Basis.Scale, weight);
            Basis r = new Basis(rot);
            return new Transform3D(new Basis(r.X * scale.X, r.Y * scale.Y, r.Z * scale.Z), Origin.Lerp(to.Origin, weight));
        }

        public static Transform3D operator *(Transform3D a, Transform3D b) => new Transform3D(a.Basis * b.Basis, a * b.Origin);
        public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
        public static bool operator ==(Transform3D a, Transform3D b) => a.Basis == b.Basis && a.Origin == b.Origin;
        public static bool operator !=(Transform3D a, Transform3D b) => !(a == b);
        public readonly bool Equals(Transform3D o) => this == o;
        public override readonly bool Equals(object obj) => obj is Transform3D t && this == t;
        public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
        public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
    }

    /// <summary>An axis-aligned box: Position is its least corner, Size its extent.</summary>
    public struct Aabb : IEquatable<Aabb>
    {
        public Vector3 Position, Size;

        public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

        public readonly Vector3 End => Position + Size;

        public static bool operator ==(Aabb a, Aabb b) => a.Position == b.Position && a.Size == b.Size;
        public static bool operator !=(Aabb a, Aabb b) => !(a == b);
        public readonly bool Equals(Aabb o) => this == o;
        public override readonly bool Equals(object obj) => obj is Aabb b && this == b;
        public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
        public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
    }
}
