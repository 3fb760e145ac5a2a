// Stand-in for Godot's vector structs (GodotSharp Vector2, Vector2I, Vector3, Vector3I): plain maths,
// float-based for Vector2/Vector3 and int-based for the I kinds, as in Godot.
using System;
using System.Globalization;

namespace Godot
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3(0, 0, 0);
        public static Vector3 One => new Vector3(1, 1, 1);
        public static Vector3 Up => new Vector3(0, 1, 0);
        public static Vector3 Back => new Vector3(0, 0, 1);

        /// <summary>
        /// Read-only here: Godot's Vector3 indexer also has a setter, so v[i] = x compiles against
        /// Godot but not against this stub.
        /// </summary>
        public readonly float this[int i] => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(i));

        public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
        public readonly float Length() => MathF.Sqrt(LengthSquared());

        public readonly Vector3 Normalized()
        {
            float l = Length();
            return l == 0 ? Zero : new Vector3(X / l, Y / l, Z / l);
        }

        public readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
        public readonly Vector3 Cross(Vector3 b) => new Vector3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public readonly float DistanceTo(Vector3 b) => (b - this).Length();
        public readonly float DistanceSquaredTo(Vector3 b) => (b - this).LengthSquared();
        public readonly Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;

        public readonly Vector3 MoveToward(Vector3 to, float delta)
        {
            Vector3 d = to - this;
            float len = d.Length();
            // This stub returns the target only when the distance is within delta or exactly zero.
            // Godot also returns it when the distance is below Mathf.Epsilon.
            return len <= delta || len == 0 ? to : this + d / len * delta;
        }

        /// <summary>Rotated around a unit axis by an angle in radians (right-handed).</summary>
        public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;



        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public readonly bool Equals(Vector3 o) => this == o;
        public override readonly bool Equals(object obj) => obj is Vector3 v && this == v;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override readonly string ToString() =>
            "(" + X.ToString(CultureInfo.InvariantCulture) + ", " + Y.ToString(CultureInfo.InvariantCulture) + ", " + Z.ToString(CultureInfo.InvariantCulture) + ")";

    }

    public struct Vector3I : IEquatable<Vector3I>
    {
        public int X, Y, Z;

        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

        public static Vector3I Zero => new Vector3I(0, 0, 0);

        public readonly int LengthSquared() => X * X + Y * Y + Z * Z;
        public readonly int DistanceSquaredTo(Vector3I b) => (b - this).LengthSquared();

        public static Vector3I operator +(Vector3I a, Vector3I b) => new Vector3I(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3I operator -(Vector3I a, Vector3I b) => new Vector3I(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3I operator *(Vector3I a, int s) => new Vector3I(a.X * s, a.Y * s, a.Z * s);
        public static Vector3I operator /(Vector3I a, int s) => new Vector3I(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);

        public readonly bool Equals(Vector3I o) => this == o;
        public override readonly bool Equals(object obj) => obj is Vector3I v && this == v;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override readonly string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }


        public readonly float LengthSquared() => X * X + Y * Y;
        public readonly float Length() => MathF.Sqrt(LengthSquared());

        /// <summary>
        /// Addition is the only arithmetic operator this stub gives Vector2. Godot's Vector2 also
        /// has subtraction, negation, multiplication and division.
        /// </summary>
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public readonly bool Equals(Vector2 o) => this == o;
        public override readonly bool Equals(object obj) => obj is Vector2 v && this == v;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() =>
            "(" + X.ToString(CultureInfo.InvariantCulture) + ", " + Y.ToString(CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X, Y;

        public Vector2I(int x, int y) { X = x; Y = y; }
        public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
        public readonly bool Equals(Vector2I o) => this == o;
        public override readonly bool Equals(object obj) => obj is Vector2I v && this == v;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() => "(" + X + ", " + Y + ")";
    }
}
