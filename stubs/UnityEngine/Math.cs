// Stand-in for Unity's math types (Vector3, Quaternion, Mathf, Random, Bounds, Color): the members
// the plugin calls, with Unity's conventions (left-handed, Euler in z-x-y order, degrees).
using System;
using System.Globalization;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public void Normalize() => this = normalized;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        private const float Deg2Rad = MathF.PI / 180f;
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotates z degrees about z, then x about x, then y about y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            From(Num.Quaternion.CreateFromYawPitchRoll(y * Deg2Rad, x * Deg2Rad, z * Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (f.sqrMagnitude < 1e-6f || r.sqrMagnitude < 1e-6f)
                return identity;
            Vector3 u = Vector3.Cross(f, r);
            var basis = new Num.Matrix4x4(r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f);
            return From(Num.Quaternion.CreateFromRotationMatrix(basis));
        }

        public static Quaternion Inverse(Quaternion q) => From(Num.Quaternion.Inverse(q.ToNumerics()));

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward;
                Vector3 r = this * Vector3.right;
                Vector3 u = this * Vector3.up;
                float ex = MathF.Asin(Math.Clamp(-f.y, -1f, 1f));
                float ey = MathF.Atan2(f.x, f.z);
                float ez = MathF.Atan2(r.y, u.y);
                return new Vector3(Wrap(ex / Deg2Rad), Wrap(ey / Deg2Rad), Wrap(ez / Deg2Rad));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.ToNumerics() * b.ToNumerics());

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Num.Vector3 r = Num.Vector3.Transform(new Num.Vector3(v.x, v.y, v.z), q.ToNumerics());
            return new Vector3(r.X, r.Y, r.Z);
        }

        private static float Wrap(float degrees) => degrees < 0f ? degrees + 360f : degrees;

        private Num.Quaternion ToNumerics() => new Num.Quaternion(x, y, z, w);

        private static Quaternion From(Num.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        /// <summary>
        /// A critically damped spring toward target, its speed capped at maxSpeed, that never
        /// overshoots; the decay is the usual polynomial fit of exp(-omega * dt).
        /// </summary>
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float k = omega * deltaTime;
            float decay = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
            float maxChange = maxSpeed * smoothTime;
            float change = Clamp(current - target, -maxChange, maxChange);
            float goal = current - change;
            float push = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * push) * decay;
            float result = goal + (change + push) * decay;
            if (target - current > 0f == result > target)
            {
                result = target;
                currentVelocity = 0f;
            }
            return result;
        }

        /// <summary>SmoothDamp toward the target angle along the shorter way round.</summary>
        public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            float delta = (target - current) % 360f;
            if (delta > 180f)
                delta -= 360f;
            else if (delta <= -180f)
                delta += 360f;
            return SmoothDamp(current, current + delta, ref currentVelocity, smoothTime, maxSpeed, deltaTime);
        }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// When maxExclusive is below minInclusive this returns minInclusive, unlike Unity, which
        /// swaps the two bounds and draws from the range between them.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : Rng.Next(minInclusive, maxExclusive);

        /// <summary>
        /// System.Random.NextDouble stays below 1, so maxInclusive itself never comes out here,
        /// though Unity's float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        public void Encapsulate(Bounds other)
        {
            Vector3 lo = min, hi = max, olo = other.min, ohi = other.max;
            lo = new Vector3(Math.Min(lo.x, olo.x), Math.Min(lo.y, olo.y), Math.Min(lo.z, olo.z));
            hi = new Vector3(Math.Max(hi.x, ohi.x), Math.Max(hi.y, ohi.y), Math.Max(hi.z, ohi.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }
    }
}
