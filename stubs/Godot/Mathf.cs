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
        public static double Abs(double s) => Math.Abs(s);
        public static int Abs(int s) => Math.Abs(s);

        public static float Min(float a, float b) => a < b ? a : b;
        public static double Min(double a, double b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static double Max(double a, double b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static double Sqrt(double s) => Math.Sqrt(s);
        public static float Exp(float s) => MathF.Exp(s);
        public static double Exp(double s) => Math.Exp(s);
        public static float Floor(float s) => MathF.Floor(s);
        public static double Floor(double s) => Math.Floor(s);
        public static float Ceil(float s) => MathF.Ceiling(s);
        public static double Ceil(double s) => Math.Ceiling(s);
        public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
        public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
        public static float Sign(float s) => Math.Sign(s);
        public static int Sign(int s) => Math.Sign(s);
        public static float Sin(float s) => MathF.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float DegToRad(float deg) => deg * (Pi / 180f);

        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;

        /// <summary>The shortest signed angle from <paramref name="from"/> to <paramref name="to"/>, in (-Pi, Pi].</summary>
        public static float AngleDifference(float from, float to)
        {
            float difference = (to - from) % Tau;
            return (2f * difference) % Tau - difference;
        }

        public static double AngleDifference(double from, double to)
        {
            double difference = (to - from) % (2 * Math.PI);
            return (2 * difference) % (2 * Math.PI) - difference;
        }

        public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;
        public static double LerpAngle(double from, double to, double weight) => from + AngleDifference(from, to) * weight;

        public static float MoveToward(float from, float to, float delta) =>
            Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
        public static double MoveToward(double from, double to, double delta) =>
            Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

        public static float SmoothStep(float from, float to, float weight)
        {
            if (IsEqualApprox(from, to)) return from;
            float x = Clamp((weight - from) / (to - from), 0f, 1f);
            return x * x * (3f - 2f * x);
        }

        public static double SmoothStep(double from, double to, double weight)
        {
            if (from == to) return from;
            double x = Clamp((weight - from) / (to - from), 0.0, 1.0);
            return x * x * (3.0 - 2.0 * x);
        }

        /// <summary>Modulo whose result has the sign of <paramref name="b"/>.</summary>
        public static float PosMod(float a, float b)
        {
            float c = a % b;
            if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
            return c;
        }

        public static double PosMod(double a, double b)
        {
            double c = a % b;
            if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
            return c;
        }

        public static int PosMod(int a, int b)
        {
            int c = a % b;
            if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
            return c;
        }

        public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;

        public static bool IsEqualApprox(float a, float b)
        {
            if (a == b) return true;
            float tolerance = Epsilon * Math.Abs(a);
            if (tolerance < Epsilon) tolerance = Epsilon;
            return Math.Abs(a - b) < tolerance;
        }
    }
}
