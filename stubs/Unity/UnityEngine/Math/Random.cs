// Stand-in for Unity's Random (UnityEngine): only the members this project calls.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new System.Random(0);

        public static void InitState(int seed) => s_Rng = new System.Random(seed);

        // 0..1, both ends included.
        public static float value => (float)(s_Rng.Next(0, 16777217) / 16777216.0);

        // min..max, both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // min..max-1; min when max <= min.
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);

        // Uniformly distributed rotation.
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = Range(0f, 2f * Mathf.PI), u3 = Range(0f, 2f * Mathf.PI);
                float a = System.MathF.Sqrt(1f - u1), b = System.MathF.Sqrt(u1);
                return new Quaternion(a * System.MathF.Sin(u2), a * System.MathF.Cos(u2), b * System.MathF.Sin(u3), b * System.MathF.Cos(u3));
            }
        }
    }
}
