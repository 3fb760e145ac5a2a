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
        public static Vector3 Down => new Vector3(0, -1, 0);
        public static Vector3 Left => new Vector3(-1, 0, 0);
        public static Vector3 Back => new Vector3(0, 0, 1);

        public float this[int i]
        {
            readonly get => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(i));
            set { if (i == 0) X = value; else if (i == 1) Y = value; else if (i == 2) Z = value; else throw new ArgumentOutOfRangeException(nameof(i)); }
        }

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
            return len <= delta || len == 0 ? to : this + d / len * delta;
        }

        /// <summary>Rotated around a unit axis by an angle in radians (right-handed).</summary>
        public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

        public readonly Vector3 Abs() => new Vector3(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));
        public readonly Vector3 Sign() => new Vector3(MathF.Sign(X), MathF.Sign(Y), MathF.Sign(Z));
        public readonly Vector3 Floor() => new Vector3(MathF.Floor(X), MathF.Floor(Y), MathF.Floor(Z));
        // Godot rounds halves away from zero
        public readonly Vector3 Round() => new Vector3(MathF.Round(X, MidpointRounding.AwayFromZero),
            MathF.Round(Y, MidpointRounding.AwayFromZero), MathF.Round(Z, MidpointRounding.AwayFromZero));
        public readonly Vector3 Clamp(Vector3 min, Vector3 max) =>
            new Vector3(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y), Math.Clamp(Z, min.Z, max.Z));

        public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);
        public readonly bool IsEqualApprox(Vector3 b) => Mathf.IsEqualApprox(X, b.X) && Mathf.IsEqualApprox(Y, b.Y) && Mathf.IsEqualApprox(Z, b.Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(Vector3 a, Vector3 b) => new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static Vector3 operator /(Vector3 a, Vector3 b) => new Vector3(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public readonly bool Equals(Vector3 o) => this == o;
        public override readonly bool Equals(object obj) => obj is Vector3 v && this == v;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override readonly string ToString() =>
            "(" + X.ToString(CultureInfo.InvariantCulture) + ", " + Y.ToString(CultureInfo.InvariantCulture) + ", " + Z.ToString(CultureInfo.InvariantCulture) + ")";
        public readonly string ToString(string format) =>
            "(" + X.ToString(format, CultureInfo.InvariantCulture) + ", " + Y.ToString(format, CultureInfo.InvariantCulture) + ", " + Z.ToString(format, CultureInfo.InvariantCulture) + ")";

        public static implicit operator Vector3(Vector3I v) => new Vector3(v.X, v.Y, v.Z);
        /// <summary>Truncates toward zero, as Godot's explicit conversion does.</summary>
        public static explicit operator Vector3I(Vector3 v) => new Vector3I((int)v.X, (int)v.Y, (int)v.Z);
    }

    public struct Vector3I : IEquatable<Vector3I>
    {
        public int X, Y, Z;

        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

        public static Vector3I Zero => new Vector3I(0, 0, 0);
        public static Vector3I One => new Vector3I(1, 1, 1);
        public static Vector3I Up => new Vector3I(0, 1, 0);
        public static Vector3I Down => new Vector3I(0, -1, 0);
        public static Vector3I Left => new Vector3I(-1, 0, 0);
        public static Vector3I Back => new Vector3I(0, 0, 1);

        public int this[int i]
        {
            readonly get => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(i));
            set { if (i == 0) X = value; else if (i == 1) Y = value; else if (i == 2) Z = value; else throw new ArgumentOutOfRangeException(nameof(i)); }
        }

        public readonly int LengthSquared() => X * X + Y * Y + Z * Z;
        public readonly float Length() => MathF.Sqrt(LengthSquared());
        public readonly float DistanceTo(Vector3I b) => (b - this).Length();
        public readonly int DistanceSquaredTo(Vector3I b) => (b - this).LengthSquared();
        public readonly Vector3I Abs() => new Vector3I(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));
        public readonly Vector3I Sign() => new Vector3I(Math.Sign(X), Math.Sign(Y), Math.Sign(Z));
        public readonly Vector3I Clamp(Vector3I min, Vector3I max) =>
            new Vector3I(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y), Math.Clamp(Z, min.Z, max.Z));

        public static Vector3I operator +(Vector3I a, Vector3I b) => new Vector3I(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3I operator -(Vector3I a, Vector3I b) => new Vector3I(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3I operator -(Vector3I a) => new Vector3I(-a.X, -a.Y, -a.Z);
        public static Vector3I operator *(Vector3I a, int s) => new Vector3I(a.X * s, a.Y * s, a.Z * s);
        public static Vector3I operator *(int s, Vector3I a) => new Vector3I(a.X * s, a.Y * s, a.Z * s);
        public static Vector3I operator *(Vector3I a, Vector3I b) => new Vector3I(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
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

        public static Vector2 Zero => new Vector2(0, 0);
        public static Vector2 One => new Vector2(1, 1);

        public readonly float LengthSquared() => X * X + Y * Y;
        public readonly float Length() => MathF.Sqrt(LengthSquared());
        public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? Zero : new Vector2(X / l, Y / l); }
        public readonly float Dot(Vector2 b) => X * b.X + Y * b.Y;
        public readonly float DistanceTo(Vector2 b) => (b - this).Length();
        public readonly float DistanceSquaredTo(Vector2 b) => (b - this).LengthSquared();
        public readonly float Angle() => MathF.Atan2(Y, X);
        public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator *(float s, Vector2 a) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.X / s, a.Y / s);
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
