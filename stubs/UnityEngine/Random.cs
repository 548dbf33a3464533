// Part of the Unity engine stand-in: Random, a seeded xorshift128 generator. It starts from a fixed seed (0), so a run
// repeats exactly; InitState(seed) or assigning Random.state changes it.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State s_state = Seed(0);

        public static State state
        {
            get => s_state;
            set => s_state = value;
        }

        public static void InitState(int seed) => s_state = Seed(seed);

        private static State Seed(int seed)
        {
            // Spread the seed over the four words (splitmix32 steps), so nearby seeds give unrelated sequences.
            uint x = unchecked((uint)seed);
            State s;
            s.s0 = Mix(ref x);
            s.s1 = Mix(ref x);
            s.s2 = Mix(ref x);
            s.s3 = Mix(ref x);
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0) s.s3 = 1;
            return s;
        }

        private static uint Mix(ref uint x)
        {
            unchecked
            {
                uint z = x += 0x9E3779B9u;
                z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
                z = (z ^ (z >> 13)) * 0xC2B2AE35u;
                return z ^ (z >> 16);
            }
        }

        private static uint NextUInt()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [min, max) (max excluded); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive < minInclusive) (minInclusive, maxExclusive) = (maxExclusive + 1, minInclusive + 1);
            long span = (long)maxExclusive - minInclusive;
            return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                float r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, Mathf.PI * 2f);
                float r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));

        public static Color ColorHSV() => Color.HSVToRGB(value, value, value, true);
    }
}
