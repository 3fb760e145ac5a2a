// Stand-in for Godot's Mathf (GodotSharp): the scalar helpers the mod calls, with Godot's formulas,
// in float and double like Godot's own overloads.
using System;

namespace Godot
{
    public static class Mathf
    {
        public const float Pi = MathF.PI;
        public const float Tau = 2f * MathF.PI;
        public const float Epsilon = 1e-06f;

        public static float Abs(float s) => Math.Abs(s);

        public static float Min(float a, float b) => a < b ? a : b;

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static float Exp(float s) => MathF.Exp(s);
        public static float Floor(float s) => MathF.Floor(s);
        public static float DegToRad(float deg) => deg * (Pi / 180f);


        /// <summary>The shortest signed angle from <paramref name="from"/> to <paramref name="to"/>, in (-Pi, Pi].</summary>
        public static float AngleDifference(float from, float to)
        {
            float difference = (to - from) % Tau;
            return (2f * difference) % Tau - difference;
        }

        public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;

        public static float MoveToward(float from, float to, float delta) =>
            Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

        public static float SmoothStep(float from, float to, float weight)
        {
            if (IsEqualApprox(from, to)) return from;
            float x = Clamp((weight - from) / (to - from), 0f, 1f);
            return x * x * (3f - 2f * x);
        }

        /// <summary>Modulo whose result has the sign of <paramref name="b"/>.</summary>
        public static float PosMod(float a, float b)
        {
            float c = a % b;
            if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
            return c;
        }


        public static bool IsEqualApprox(float a, float b)
        {
            if (a == b) return true;
            float tolerance = Epsilon * Math.Abs(a);
            if (tolerance < Epsilon) tolerance = Epsilon;
            return Math.Abs(a - b) < tolerance;
        }
    }
}
