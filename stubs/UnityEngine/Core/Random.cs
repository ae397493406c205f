// Stand-in for the Unity engine (module Core): Random, an xorshift128 generator seeded from the clock, written from the project's callers.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }
        /// <summary>
        /// Unlike Unity's Random, there is no InitState or state property, so the sequence can't be
        /// reseeded or saved.
        /// </summary>
        static State s = Seed(Environment.TickCount);

        static State Seed(int seed)
        {
            var st = new State { s0 = (uint)seed };
            st.s1 = st.s0 * 1812433253u + 1u; st.s2 = st.s1 * 1812433253u + 1u; st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }
        static uint Next()
        {
            uint t = s.s0 ^ (s.s0 << 11);
            s.s0 = s.s1; s.s1 = s.s2; s.s2 = s.s3;
            s.s3 = s.s3 ^ (s.s3 >> 19) ^ t ^ (t >> 8);
            return s.s3;
        }
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive < minInclusive) (minInclusive, maxExclusive) = (maxExclusive + 1, minInclusive + 1);
            return (int)(minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
        }
        /// <summary>
        /// This is private here, while Unity's Random.onUnitSphere is public.
        /// </summary>
        static Vector3 onUnitSphere { get { float z = Range(-1f, 1f), t = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z); return new Vector3(r * Mathf.Cos(t), r * Mathf.Sin(t), z); } }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
    }
}
